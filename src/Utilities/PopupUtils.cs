/*
 * Shows modal OK message boxes with a warning, error or information icon under a shared default
 * title. It may be called from any thread: Show displays the box directly when there is no WPF
 * application or the caller already owns the dispatcher. Otherwise it marshals the call onto the
 * dispatcher's thread.
 */
using System.Windows;
using System.Windows.Threading;

namespace LanriLor.Utilities
{
    public static class PopupUtils
    {
        private const string DefaultTitle = "Ellarix Tools";

        public static void ShowWarning(string message, string title = DefaultTitle)
        {
            Show(message, title, MessageBoxImage.Warning);
        }

        public static void ShowError(string message, string title = DefaultTitle)
        {
            Show(message, title, MessageBoxImage.Error);
        }

        public static void ShowInfo(string message, string title = DefaultTitle)
        {
            Show(message, title, MessageBoxImage.Information);
        }

        private static void Show(string message, string title, MessageBoxImage image)
        {
            // A blank message shows nothing; a blank title falls back to DefaultTitle, and both
            // are trimmed before display.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                MessageBox.Show(message.Trim(), string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim(), MessageBoxButton.OK, image);
                return;
            }

            // Invoke is synchronous, so the calling thread waits until the box is dismissed.
            dispatcher.Invoke(() => MessageBox.Show(message.Trim(), string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim(), MessageBoxButton.OK, image), DispatcherPriority.Normal);
        }
    }
}
