/*
 * Top-level view model for one Rhino document. It creates the shared DataProvider with an empty
 * special-cargo collection, and a NavigationService whose callback sets CurrentContent. The cargo
 * list, settings, lashing report, status bar and menu view models are built on those shared
 * pieces. The constructor ends by navigating to the cargo list view.
 */
using System.Collections.ObjectModel;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.Services;
using LanriLor.UI.Views;
using Rhino;

namespace LanriLor.UI.ViewModels
{
    public class MainViewModel : ModelBase
    {
        private object? _currentContent;

        public object? CurrentContent
        {
            get => _currentContent;
            set => SetProperty(ref _currentContent, value);
        }

        private NavigationService Navigation { get; }
        public MenuBarViewModel Menu { get; }
        public StatusBarViewModel Status { get; }
        public CargoListViewModel CargoListViewModel { get; }
        public SettingViewModel SettingViewModel { get; }
        public LashingReportViewModel LashingReportViewModel { get; }

        private DataProvider DataProvider { get; }

        public MainViewModel(RhinoDoc rhinoDoc)
        {
            DataProvider = new DataProvider(rhinoDoc, new ObservableCollection<SpecialCargo>());
            // Navigation needs only the setter callback, so it can be created before the view
            // models that receive it. CurrentContent raises PropertyChanged, so a bound host can
            // swap views.
            Navigation = new NavigationService(view => CurrentContent = view);

            CargoListViewModel = new CargoListViewModel(rhinoDoc, DataProvider, Navigation);
            SettingViewModel = new SettingViewModel(rhinoDoc, DataProvider);
            LashingReportViewModel = new LashingReportViewModel(rhinoDoc);

            Status = new StatusBarViewModel(rhinoDoc, DataProvider);
            // Menu is created after the three page view models because it takes them as the
            // targets it navigates to.
            Menu = new MenuBarViewModel(Navigation, CargoListViewModel, SettingViewModel, LashingReportViewModel);

            Navigation.Navigate<CargoListView, CargoListViewModel>(CargoListViewModel);
        }
    }
}
