// Stand-in for the CAD program: loads LanriLor.dll as the host does, creates its plug-in and calls
// its load, registers its commands, opens the document file named on the command line, runs each
// typed command name, answers the commands' prompts from the following lines, and saves the
// document when input ends; then closes it and shuts the plug-in down.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            RhinoApp.CommandLineOut = Console.Out;
            RhinoApp.CommandLineIn = Console.ReadLine;

            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanriLor.dll"));
            var types = LoadableTypes(plugin).Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
            if (plugIn.Load(out var loadError) != LoadReturnCode.Success)
                Console.WriteLine($"Plug-in failed to load: {loadError}");
            foreach (var command in types.Where(t => t.IsSubclassOf(typeof(Command))))
            {
                try
                {
                    Activator.CreateInstance(command);
                }
                catch (TypeLoadException ex)
                {
                    // A command class holding a WPF type cannot be loaded on a machine without WPF.
                    Console.WriteLine($"Command class {command.Name} cannot be loaded here: {ex.Message}");
                }
            }

            string path = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
            var doc = path != null && File.Exists(path) ? RhinoDoc.OpenFile(path) : RhinoDoc.Create(null);
            Console.WriteLine($"Document {doc.Name} open; type a command name.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("Command: " + line.Trim());
                try
                {
                    RhinoApp.RunScript(line, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Command {line.Trim()} failed: {ex.GetType().Name}: {ex.Message}");
                }
                // Timers started by the command (debounced behaviours) fire before the idle run.
                Thread.Sleep(300);
                RhinoApp.RunIdle();
            }

            if (path != null)
            {
                doc.SaveAs(path);
                Console.WriteLine($"Saved {path}");
            }
            doc.Dispose();
            plugIn.Shutdown();
            return 0;
        }

        /// <summary>Types whose WPF bases this machine lacks are left out, as a host without WPF would.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
