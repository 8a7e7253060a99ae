/*
 * Loads the window's XAML and sets the given view model as its DataContext.
 */
using System.Windows;
using LanriLor.UI.ViewModels;

namespace LanriLor.UI.Views;

public partial class ImportCargoView : Window
{
    public ImportCargoView(ImportCargoViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
