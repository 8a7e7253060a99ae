/*
 * Loads the control's XAML content; the code adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanriLor.UI.Views;

public partial class CreateCargoView : UserControl
{
    public CreateCargoView()
    {
        InitializeComponent();
    }
}
