/*
 * Checks plug-in loading and the per-document view model cleanup. Load captures command-line
 * output around LanriLorPlugIn.Load so tests can assert on its messages. The first test removes
 * and then writes the toolbar file beside the assembly and checks that the log files grow, and the
 * second registers disposable markers for two documents.
 */
using LanriLor.UI.Services;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace LanriLor.Tests
{
    public class PlugInTests
    {
        private sealed class Disposable : IDisposable
        {
            public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        private static string Load()
        {
            var output = new StringWriter();
            // Output is redirected only while Load runs and is restored in finally, so a failed
            // assertion does not leave later tests writing into this buffer.
            RhinoApp.CommandLineOut = output;
            try
            {
                Assert.Equal(LoadReturnCode.Success, new LanriLorPlugIn().Load(out _));
            }
            finally
            {
                RhinoApp.CommandLineOut = Console.Out;
            }
            return output.ToString();
        }

        [Fact]
        public void LoadStartsTheLogAndOpensTheToolbarBesideTheAssemblyOrWarns()
        {
            var rui = Path.Combine(Path.GetDirectoryName(typeof(LanriLorPlugIn).Assembly.Location), "LoadPlanner.rui");
            // Deleting the file forces the missing-toolbar path; File.Delete does nothing if the
            // file is already gone.
            File.Delete(rui);
            Assert.Contains("Rui not found", Load());
            Assert.Null(RhinoApp.ToolbarFiles.FindByPath(rui));

            var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanriLor", "Logs");
            long LogLength() => Directory.GetFiles(logs, "log-*.txt").Sum(f => new FileInfo(f).Length);
            // Measured after the first load, so any growth checked below comes from the second
            // load.
            long before = LogLength();

            File.WriteAllText(rui, "<RhinoUI/>");
            Assert.Contains("Loaded " + typeof(LanriLorPlugIn).Assembly.Location, Load());
            Assert.NotNull(RhinoApp.ToolbarFiles.FindByPath(rui));
            Assert.True(LogLength() > before);
        }

        [Fact]
        public void ClosingADocumentDisposesOnlyItsViewModels()
        {
            Load();
            var closed = RhinoDoc.Create(null);
            var open = RhinoDoc.Create(null);
            Disposable closedViewModel = new Disposable(), openViewModel = new Disposable();
            DocumentViewModelStore.Register(closed, closedViewModel);
            DocumentViewModelStore.Register(open, openViewModel);

            closed.Dispose();
            Assert.True(closedViewModel.Disposed);
            Assert.False(openViewModel.Disposed);
        }
    }
}
