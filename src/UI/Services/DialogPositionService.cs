using System;
using System.Drawing;
using System.Windows.Forms;
using Screen = System.Windows.Forms.Screen;
using WpfWindow = System.Windows.Window;

namespace LanriLor.UI.Services
{
    /// <summary>
    /// Robustes Positionieren von WPF-Dialogen auf dem gewählten Bildschirm.
    /// - Screen.FromPoint statt alter DeviceCaps
    /// - nutzt echte Fenstermaße (Actual*) vor dem Zentrieren
    /// </summary>
    public static class DialogPositionService
    {
        /// <summary>
        /// Placement is deferred to Loaded, when the real size is known. Manual startup stops WPF
        /// from moving the window afterwards.
        /// </summary>
        public static void Prepare(WpfWindow dialog, Constants.DialogPlacement placement = Constants.DialogPlacement.CenterOnMouseScreen, System.Drawing.Point? screenPoint = null, bool clampToWorkingArea = true)
        {
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));

            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

            System.Windows.RoutedEventHandler loaded = null;
            loaded = (s, e) =>
            {
                // Unsubscribes first, so the window is placed only on its first load.
                dialog.Loaded -= loaded;

                var work = GetWorkingArea(placement, screenPoint);
                CenterInWorkingArea(dialog, work, clampToWorkingArea);
            };

            dialog.Loaded += loaded;
        }

        private static Rectangle GetWorkingArea(Constants.DialogPlacement placement, Point? screenPoint)
        {
            switch (placement)
            {
                case Constants.DialogPlacement.CenterOnScreenOfPoint:
                    // With no point given, falls back to the cursor position, the same as
                    // CenterOnMouseScreen.
                    return Screen.FromPoint(screenPoint ?? Cursor.Position).WorkingArea;

                case Constants.DialogPlacement.CenterOnPrimaryScreen:
                    return Screen.PrimaryScreen.WorkingArea;

                case Constants.DialogPlacement.CenterOnMouseScreen:
                default:
                    return Screen.FromPoint(Cursor.Position).WorkingArea;
            }
        }

        private static void CenterInWorkingArea(WpfWindow dialog, Rectangle screenWork, bool clamp)
        {
            // sicherstellen, dass Größe final ist
            dialog.UpdateLayout();

            // The working area is in screen pixels, and Left and Top are WPF units, so it is
            // converted with the window's device transform (pixels divided by 1.5 at 150 percent).
            var toWpf = System.Windows.PresentationSource.FromVisual(dialog)?.CompositionTarget?.TransformFromDevice
                        ?? System.Windows.Media.Matrix.Identity;
            var work = System.Windows.Rect.Transform(
                new System.Windows.Rect(screenWork.Left, screenWork.Top, screenWork.Width, screenWork.Height), toWpf);

            // erst ActualWidth verwenden, Fallback auf Width
            double w = dialog.ActualWidth > 1 ? dialog.ActualWidth : dialog.Width;
            // ActualHeight of 1 or less counts as no real layout yet, and the set Height is used
            // instead.
            double h = dialog.ActualHeight > 1 ? dialog.ActualHeight : dialog.Height;

            // sehr selten: ActualSize kommt 0, dann letzter Fallback
            if (double.IsNaN(w) || w <= 1) w = 400;
            // Height is NaN when not set, so 300 is used, and 400 for width.
            if (double.IsNaN(h) || h <= 1) h = 300;

            // nicht größer als der Monitorarbeitsbereich
            w = Math.Min(w, work.Width);
            // Sizes are capped to the working area. For example, a 2000 wide dialog on a 1920
            // screen is centred as if it were 1920 wide.
            h = Math.Min(h, work.Height);

            // Both the working area and the size are in WPF units here.
            double left = work.Left + (work.Width - w) / 2.0;
            double top = work.Top + (work.Height - h) / 2.0;

            if (clamp)
            {
                // Keeps the top-left corner inside the working area, even after rounding.
                left = Math.Max(work.Left, Math.Min(left, work.Right - w));
                top = Math.Max(work.Top, Math.Min(top, work.Bottom - h));
            }

            dialog.Left = left;
            dialog.Top = top;
        }
    }
}
