/*
 * Settings page view model with one command that opens the cargo configuration window as a modal
 * dialog. Each use creates a fresh CargoConfigurationViewModel over the stored document and the
 * shared DataProvider. The window is centred on the screen that holds the mouse, and the call
 * blocks in ShowDialog until the window closes.
 */
using System.Windows.Input;
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.UI.Services;
using LanriLor.UI.Views;
using Eto.Forms;
using Rhino;

namespace LanriLor.UI.ViewModels
{
    public class SettingViewModel : ModelBase
    {
        private readonly RhinoDoc _doc;
        private readonly DataProvider _dataProvider;

        public ICommand CargoConfigurationCommand { get; }

        public SettingViewModel(  RhinoDoc doc,   DataProvider dataProvider)
        {
            _doc = doc;
            _dataProvider = dataProvider;
            
            CargoConfigurationCommand = new RelayCommand(OpenCargoConfigWindow);

        }

        private void OpenCargoConfigWindow()
        {
            var vm = new CargoConfigurationViewModel(_doc,_dataProvider);

            var window = new CargoConfigurationView
            {
                DataContext = vm
            };

            // Positioning is prepared before ShowDialog, which is the call that makes the window
            // appear.
            DialogPositionService.Prepare(
                window,
                DialogPlacement.CenterOnMouseScreen);

            window.ShowDialog();

        }
    }
}
