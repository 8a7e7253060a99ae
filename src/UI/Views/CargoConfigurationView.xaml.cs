using System.Windows;

namespace LanriLor.UI.Views
{
    /// <summary>
    /// Interaction logic for CargoConfigurationView.xaml
    /// </summary>
    public partial class CargoConfigurationView : Window
    {
        /// <summary>
        /// Builds the cargo configuration window from its XAML.
        /// </summary>
        public CargoConfigurationView()
        {
            InitializeComponent();
        }
    }
}
