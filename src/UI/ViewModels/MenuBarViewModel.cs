/*
 * Exposes menu commands that navigate to the home, settings, cargo list and lashing report views.
 * Each lambda captures the constructor parameters, so every navigation reuses the same page view
 * model instances. The home view is opened without a view model.
 */
using System.Windows.Input;
using LanriLor.Models;
using LanriLor.UI.Services;
using LanriLor.UI.Views;
using Eto.Forms;

namespace LanriLor.UI.ViewModels
{
    public class MenuBarViewModel(NavigationService nav, CargoListViewModel cargoListViewModel, SettingViewModel settingViewModel, LashingReportViewModel lashingReportViewModel) : ModelBase
    {
        public ICommand ShowHomeCommand { get; } = new RelayCommand(() => nav.Navigate<HomeView>());
        public ICommand ShowSettingsCommand { get; } = new RelayCommand(() => nav.Navigate<SettingsView, SettingViewModel>(settingViewModel));
        public ICommand ShowCargoList { get; } = new RelayCommand(() => nav.Navigate<CargoListView, CargoListViewModel>(cargoListViewModel));
        public ICommand ShowLashingCommand { get; } = new RelayCommand(() => nav.Navigate<LashingReportView, LashingReportViewModel>(lashingReportViewModel));
    }
}
