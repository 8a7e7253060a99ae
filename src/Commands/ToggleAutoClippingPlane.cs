/*
 * Asks whether clicking in the Side view should trigger auto clipping and stores the answer on the
 * shared MouseListener instance. Only when that is enabled does a second prompt ask about also
 * clipping the Perspective view. Each prompt receives the listener's current value.
 */
using Rhino;
using Rhino.Commands;
using LanriLor.Behavior;
using LanriLor.Utilities;

namespace LanriLor.Commands
{
    public class ToggleAutoClippingPlane : Command
    {
        public ToggleAutoClippingPlane()
        {
            Instance = this;
        }

        public static ToggleAutoClippingPlane Instance { get; private set; }

        public override string EnglishName => "br_ToggleClippingPlane";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Prompt for Toggle Auto Clipping
            bool autoClipping = CommandUtils.AskToggle<bool>(
                "Enable auto clipping when clicking in the Side view?",
                MouseListener.Instance.Enabled, true, false, true);
            MouseListener.Instance.Enabled = autoClipping;

            if (autoClipping)
            {
                // sub-prompt: also clip 3D?
                bool clipping3D = CommandUtils.AskToggle<bool>(
                    "Also enable Perspective View clipping?",
                    MouseListener.Instance.EnableClippingOn3DView, true, false, true);
                MouseListener.Instance.EnableClippingOn3DView = clipping3D;
            }

            // When auto clipping is turned off, the 3D flag keeps its previous value, so the log
            // can show 3D clipping as true while auto clipping is false.
            Logger.Info(
                $"Auto clipping: {MouseListener.Instance.Enabled}; " +
                $"3D clipping: {MouseListener.Instance.EnableClippingOn3DView}");

            return Result.Success;
        }
    }
}
