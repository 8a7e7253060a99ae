/*
 * Loads the control's XAML content; the code adds no behavior.
 */
using System.Windows.Controls;

namespace LanriLor.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
