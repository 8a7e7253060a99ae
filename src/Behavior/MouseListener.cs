/*
 * Reacts to left mouse releases in the viewport named Side when nothing is selected. It takes the
 * Z of the click's frustum line as a height and clips the Top view there, and also the Perspective
 * view when that is switched on. It then moves construction planes and unloaded cargo to a deck
 * picked from that height, and redraws. A single shared instance holds the Perspective switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Constants;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace LanriLor.Behavior;

public class MouseListener : MouseCallback
{
    /// <summary>
    /// Lazy builds the one listener on first use of Instance, with thread-safe creation by default.
    /// </summary>
    private static readonly Lazy<MouseListener> _instance = new(() => new MouseListener());

    public static MouseListener Instance => _instance.Value;

    /// <summary>
    /// Read on every qualifying click. When true, the Perspective view is clipped at the same
    /// height as the Top view.
    /// </summary>
    public bool EnableClippingOn3DView = false;

    protected override void OnMouseUp(MouseCallbackEventArgs eventArg)
    {
        if (eventArg.MouseButton != MouseButton.Left)
            return;

        var view = eventArg.View;
        if (view == null)
            return;

        // The viewport name is compared to "Side" without regard to case.
        if (!General.SideView.Equals(view.ActiveViewport.Name, StringComparison.OrdinalIgnoreCase))
            return;

        var doc = view.Document;
        if (doc == null)
            return;

        // Optional: ignore click if user selected geometry before the current click
        if (doc.Objects.GetSelectedObjects(true, true).Any())
            return;

        // Get the underlying frustum line for the current screen point (build the screen line)
        if (!view.ActiveViewport.GetFrustumLine(eventArg.ViewportPoint.X, eventArg.ViewportPoint.Y, out var line))
            return;

        // Take the height from the start point of the frustum line
        var height = line.From.Z;

        // The clipping planes use the raw click height, while the deck snapping below may choose a
        // different height.
        ClippingPlaneMaker.ClipTopView(doc, height);

        if (EnableClippingOn3DView) ClippingPlaneMaker.Clip3DView(doc, height);
        
        UpdateConstructionPlaneAndUnloadedCargo(doc, height);

        doc.Views.Redraw();
    }

    private static void UpdateConstructionPlaneAndUnloadedCargo(RhinoDoc doc, double height)
    {
        if (doc == null)
            return;

        var deckHeights = CargoUtilities.GetDeckHeights(doc).ToList();
        // With no deck heights in the document, the target is 0.
        var targetDeck = deckHeights.Count > 0 ? GetClosestDeckHeight(deckHeights, height) : 0;

        Logger.Info($"Target deck selected {targetDeck}", true);

        // A target of 0 means no deck was picked. It also matches a deck stored at exactly 0, and
        // in both cases construction planes and cargo stay as they are.
        if (targetDeck == 0)
            return;

        DocumentUtils.UpdateConstructionPlane(doc, General.Top, targetDeck);
        DocumentUtils.UpdateConstructionPlane(doc, General.SideView, targetDeck);

        CargoUtilities.MoveUnloadCargo(doc, targetDeck);
    }

    /// <summary>
    /// Delegates to CargoUtilities.LowerThan with its flag set to true. A null result becomes 0,
    /// which the caller treats as no deck.
    /// </summary>
    private static double GetClosestDeckHeight(IReadOnlyList<double> deckHeights, double height)
    {
        var closestDeck = CargoUtilities.LowerThan(deckHeights, height, true);
        return closestDeck ?? 0;
    }
}
