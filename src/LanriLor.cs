/*
 * Rhino plug-in entry point that loads at startup. It registers a dockable panel, opens a toolbar
 * file stored next to the assembly, and ties per-document view model cleanup to Rhino's
 * document-close event. OnLoad subscribes to that event and starts logging before anything else.
 * OnShutdown undoes both and disposes the gravity helper only if it was ever created. Panel and
 * toolbar errors are logged, and the load still reports success.
 */
using LanriLor.Behavior;
using LanriLor.Constants;
using LanriLor.Clients;
using LanriLor.Models.Cargo;
using LanriLor.UI.Pannels;
using LanriLor.UI.Services;
using LanriLor.Utilities;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Commands;
using LanriLor.Properties;
using LanriLor.Workflows.Lashing;
using LanriLor.Workflows.Lashing.Steps;
using LanriLor.Workflows;
using Serilog;
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Icon = System.Drawing.Icon;

namespace LanriLor
{
    public class LanriLorPlugIn : PlugIn
    {
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        public LanriLorPlugIn()
        {
            // Set when Rhino constructs the plug-in, so static callers can reach it through
            // Instance before OnLoad runs.
            Instance = this;
        }

        public static LanriLorPlugIn Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Paired with the unsubscribe in OnShutdown, so the handler does not stay attached
            // after the plug-in shuts down.
            RhinoDoc.CloseDocument += OnDocumentClose;

            LoggerService.Init();
            Logger.Info("Loaded " + typeof(LanriLorPlugIn).Assembly.Location);

            // An exception from the panel or toolbar only gets logged; OnLoad falls through to
            // return Success either way.
            try
            {
                Icon myPanelIcon = Resources.ellarix_32x32;
                Panels.RegisterPanel(this, typeof(DockPanelHost), "Ellarix Panel", myPanelIcon);
                TryLoadToolbar();
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading panel/toolbar!", ex);
            }

            return LoadReturnCode.Success;
        }
        private void TryLoadToolbar()
        {
            // Toolbar neben dem Assembly ablegen
            string pluginDir = System.IO.Path.GetDirectoryName(typeof(LanriLorPlugIn).Assembly.Location);
            if (pluginDir == null)
            {
                Logger.Error("Toolbar directory return null!");
                return;
            }

            string ruiPath = System.IO.Path.Combine(pluginDir, "LoadPlanner.rui");

            if (!System.IO.File.Exists(ruiPath))
            {
                Logger.Warn("Rui not found: " + ruiPath);
                return;
            }

            // Looking the file up by path first keeps an already open toolbar file from being
            // opened a second time.
            ToolbarFile file = RhinoApp.ToolbarFiles.FindByPath(ruiPath);

            if (file == null)
            {
                file = RhinoApp.ToolbarFiles.Open(ruiPath);

                if (file == null)
                {
                    Logger.Warn("Failed to open toolbar: " + ruiPath);
                    return;
                }
                // Logged only when the file was opened here; finding an already open file logs
                // nothing.
                Logger.Info("Toolbar found: " + file.Path, false);
            }
        }
        protected override void OnShutdown()
        {
            RhinoDoc.CloseDocument -= OnDocumentClose;

            LoggerService.Shutdown();

            // Checking IsValueCreated avoids building the lazy instance just to dispose it.
            if (AutoGravity.Instance.IsValueCreated)
            {
                AutoGravity.Instance.Value.Dispose();
            }

            base.OnShutdown();
        }

        //Will get triggert when a Document gets closed
        public void OnDocumentClose(object sender, DocumentEventArgs e)
        {
            // Drops the view models kept for the closing document.
            DocumentViewModelStore.DisposeDocument(e.Document);
        }
    }
}
