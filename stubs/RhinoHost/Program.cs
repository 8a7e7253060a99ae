// Stand-in for the CAD program: loads LanriLor.dll as the host does, registers its commands, opens
// the document file named on the command line, runs each typed command name, answers the
// commands' prompts from the following lines, and saves the document when input ends.
using System.Reflection;
using Rhino;
using Rhino.Commands;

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
            foreach (var command in types.Where(t => t.IsSubclassOf(typeof(Command))))
                Activator.CreateInstance(command);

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
