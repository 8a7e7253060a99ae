namespace LanriLor.UI.Pannels;

using System;
using Rhino;
using RhinoWindows.Controls;
using System.Windows;
using System.Runtime.InteropServices;
using LanriLor.Utilities;


[Guid("B0F0E4B9-8C9A-4D1B-B7B0-6B6B1E9C2E3F")]
public class DockPanelHost : WpfElementHost
{
    private Views.MainView _view;

    /// <summary>
    /// The host creates the panel from its type; the view gets its DataContext on the first idle.
    /// </summary>
    public DockPanelHost() : base(CreateView(out var view), null)
    {
        _view = view;
        RhinoApp.Idle += OnFirstIdle;
    }

    /// <summary>
    /// Runs once, then unsubscribes. With no active document, the view keeps no DataContext.
    /// </summary>
    private void OnFirstIdle(object sender, EventArgs e)
    {
        RhinoApp.Idle -= OnFirstIdle;

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        _view.DataContext = new ViewModels.MainViewModel(doc);
    }

    /// <summary>
    /// Hands back the same view through both the return value and the out parameter, so the host
    /// can keep a typed reference to it.
    /// </summary>
    private static FrameworkElement CreateView(out Views.MainView view)
    {
        view = new Views.MainView();
        return view;
    }
}
