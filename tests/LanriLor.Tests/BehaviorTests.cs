/*
 * Drives the plug-in's behaviours the way the host does. Commands run through RhinoApp.RunScript,
 * with prompt answers queued beforehand by Answer. Settle then waits and runs idle work, so
 * debounced actions have happened before the asserts. Auto gravity, the clipping-plane toggle and
 * the mouse listener are checked through their Instance singletons. The listener is switched off
 * again in a finally block, so later tests don't receive its clicks.
 */
using LanriLor.Behavior;
using LanriLor.Commands;
using LanriLor.Commands.Distribution;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    public class BehaviorTests
    {
        /// <summary>
        /// Creating the command objects once, as the host program does, lets RunScript find them by
        /// their command names.
        /// </summary>
        static BehaviorTests()
        {
            new ToggleAutoGravity(); new ToggleAutoClippingPlane(); new CargoUp(); new Rotate90();
        }

        /// <summary>What the host does between commands: lets the debounce settle, then runs idle work.</summary>
        private static void Settle()
        {
            // 400 ms is more than the 300 ms the host program waits, so every pending timer has
            // fired before idle work runs.
            Thread.Sleep(400);
            RhinoApp.RunIdle();
        }

        [Fact]
        public void AutoGravityDropsTranslatedBlocksOnceTheMoveSettles()
        {
            var doc = Deck(Block("C1", 0, 0, 0) + "," + Block("C2", 5000, 0, 5000), deckHeights: "500,3000");
            Assert.True(RhinoApp.RunScript("br_ToggleGravity", false));
            // Switching gravity on records 500, the lower of the two deck heights, as the floor
            // for this document.
            Assert.Equal(500, AutoGravity.Instance.Value.DocFloors[doc.RuntimeSerialNumber]);

            Answer("C1");
            RhinoApp.RunScript("br_CargoUp", false);
            Settle();
            // The raised block settles 0.1 above the 500 floor.
            Assert.Equal(500.1, doc.Box("C1").Min.Z, 6);

            // A rotation is no pure translation, so nothing drops.
            Answer("C2");
            // Rotate90 sets C2 turning in place at its 5000 height.
            RhinoApp.RunScript("br_Rotate90", false);
            Settle();
            Assert.Equal(5000, doc.Box("C2").Min.Z, 6);

            // With gravity switched off again, the block stays at 3000, where CargoUp leaves it.
            Assert.True(RhinoApp.RunScript("br_ToggleGravity", false));
            Answer("C1");
            RhinoApp.RunScript("br_CargoUp", false);
            Settle();
            Assert.Equal(3000, doc.Box("C1").Min.Z, 6);
        }

        [Fact]
        public void ToggleClippingPlaneAsksForPerspectiveOnlyWhenSwitchedOn()
        {
            Deck("");
            Answer("ON", "OFF");
            Assert.True(RhinoApp.RunScript("br_ToggleClippingPlane", false));
            Assert.True(MouseListener.Instance.Enabled);
            Assert.False(MouseListener.Instance.EnableClippingOn3DView);

            MouseListener.Instance.EnableClippingOn3DView = true;
            // Switching off does not ask about perspective, so only the first OFF is read and the
            // perspective setting stays true.
            Answer("OFF", "OFF");
            Assert.True(RhinoApp.RunScript("br_ToggleClippingPlane", false));
            Assert.False(MouseListener.Instance.Enabled);
            Assert.True(MouseListener.Instance.EnableClippingOn3DView);
            MouseListener.Instance.EnableClippingOn3DView = false;

            // A prompt that is not ended by the toggle itself: toggled, then Enter keeps the toggled state.
            Answer("State", "");
            Assert.Equal("on", CommandUtils.AskToggle("Switch?", false, "on", "off", immediate: false));
        }

        [Fact]
        public void ClickInTheSideViewReplacesTheClipAndMovesConstructionPlanesToTheDeckBelow()
        {
            var doc = Deck("", deckHeights: "0,3000,6000");
            var side = doc.Views.Find("Side", true);
            MouseListener.Instance.Enabled = true;
            try
            {
                // A click in the Top view adds no clip; only the side view reacts.
                MouseCallback.RaiseMouseUp(new MouseCallbackEventArgs(doc.Views.Find("Top", true), MouseButton.Left, new System.Drawing.Point(0, -4000)));
                Assert.Empty(doc.Objects);

                MouseCallback.RaiseMouseUp(new MouseCallbackEventArgs(side, MouseButton.Left, new System.Drawing.Point(0, -4000)));
                MouseCallback.RaiseMouseUp(new MouseCallbackEventArgs(side, MouseButton.Left, new System.Drawing.Point(0, -6500)));
            }
            finally
            {
                // The listener is global state, so it is switched off even when an assert inside
                // fails.
                MouseListener.Instance.Enabled = false;
            }

            var clip = Assert.Single(doc.Objects);
            Assert.Equal("TopViewCP", clip.Attributes.GetUserString("CpCrossSession"));
            Assert.Equal(6500, clip.Geometry.GetBoundingBox(true).Min.Z);
            Assert.Equal(6000, doc.Views.Find("Top", true).ActiveViewport.GetConstructionPlane().Plane.OriginZ);
            Assert.Equal(6000, side.ActiveViewport.GetConstructionPlane().Plane.OriginZ);
        }
    }
}
