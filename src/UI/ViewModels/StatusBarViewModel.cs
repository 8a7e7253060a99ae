/*
 * Status bar view model that shows the document name, a free status text and cargo counters read
 * live from the shared DataProvider. It subscribes to the provider's CountersChanged event and
 * re-raises PropertyChanged for the three counter properties. Dispose removes that subscription,
 * so the provider no longer holds a reference to this object.
 */
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.Services;

namespace LanriLor.UI.ViewModels
{
    public class StatusBarViewModel : ModelBase, IDisposable
    {
        private readonly DataProvider _dataProvider;

        private string _documentName;

        public string DocumentName
        {
            get => _documentName;
            private set => SetProperty(ref _documentName, value);
        }

        private string _statusText = "Ready";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// The counters have no fields; each read asks the provider. Bindings therefore refresh
        /// only when OnCountersChanged announces a change.
        /// </summary>
        public int TotalCargo => _dataProvider.Total;

        public int LoadedCargo => _dataProvider.Loaded;

        public int UnloadedCargo => _dataProvider.Unloaded;

        public StatusBarViewModel(Rhino.RhinoDoc rhinoDoc, DataProvider dataProvider)
        {
            // A missing provider fails at once, while a null document only gives an empty document
            // name.
            _dataProvider = dataProvider
                            ?? throw new ArgumentNullException(nameof(dataProvider));

            DocumentName = rhinoDoc?.Name ?? string.Empty;

            _dataProvider.CountersChanged += OnCountersChanged;

            // Registered per document, so it is disposed when the document closes.
            DocumentViewModelStore.Register(rhinoDoc, this);
        }

        private void OnCountersChanged()
        {
            OnPropertyChanged(nameof(TotalCargo));
            OnPropertyChanged(nameof(LoadedCargo));
            OnPropertyChanged(nameof(UnloadedCargo));
        }

        public void Dispose()
        {
            _dataProvider.CountersChanged -= OnCountersChanged;
        }
    }
}
