/*
 * Loads the dialog's XAML and binds it to the given view model; the caller closes it through that
 * view model.
 */
using System.Windows;
using LanriLor.UI.ViewModels;

namespace LanriLor.UI.Views;

public partial class MultiSelectDialog : Window
{
    public MultiSelectDialog(MultiSelectDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
