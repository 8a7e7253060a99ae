/*
 * Loads the control's XAML content; the code adds no behavior, despite its unused imports.
 */
using System.Windows;
using System.Windows.Controls;
using LanriLor.Models;
using LanriLor.UI.ViewModels;

namespace LanriLor.UI.Views;

public partial class LashingReportView : UserControl
{
    public LashingReportView()
    {
        InitializeComponent();
    }
}
