/*
 * Toggles the docked panel hosted by DockPanelHost: it closes the panel when visible, opens it
 * otherwise, and always reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using LanriLor.UI.Pannels;
using System;

namespace LanriLor.Commands
{
    public class ShowEllarixPanel : Command
    {
        public override string EnglishName => "br_ShowEllarixPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Type panelType = typeof(DockPanelHost);

            if (Panels.IsPanelVisible(panelType))
                Panels.ClosePanel(panelType);
            else
                Panels.OpenPanel(panelType);

            return Result.Success;
        }
    }
}
