/*
 * Backs a cargo list screen for one Rhino document, showing the provider's cargos either as a flat
 * list or as groups through WPF collection views that filter through CargoFilter and sort by
 * CurrentSort. Cargos are rebuilt from matching block instances on the first Rhino idle and on
 * every refresh. Filter changes re-sort and refresh whichever view is active, with search text
 * debounced by 300 ms. The import dialog and the cargo editor both trigger a refresh when they
 * complete, and that refresh also pushes the visible cargo order into the document layout.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.Services;
using LanriLor.UI.Views;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using ClosedXML.Excel;
using Eto.Forms;
using Rhino;
using RelayCommand = Eto.Forms.RelayCommand;

namespace LanriLor.UI.ViewModels;

public class CargoListViewModel : ModelBase, IDisposable
{
    private readonly RhinoDoc _rhinoDoc;
    private readonly NavigationService _navService;
    private readonly DataProvider _dataProvider;

    /// <summary>
    /// Both selections feed CanUpdateCargo, so their setters re-query UpdateDefinitionCommand so
    /// the bound control can enable or disable.
    /// </summary>
    private SpecialCargo _selectedCargo;
    private SpecialCargoGroup _selectedGroup;

    /// <summary>
    /// Set to true in the constructor without raising a change, so the grouped view is the starting
    /// mode.
    /// </summary>
    private bool _isGroupView;

    private bool _isLoading;

    /// <summary>
    /// Holds 0 or 1 and is set through Interlocked.Exchange in RequestRedraw, so a burst of redraw
    /// requests made before the UI thread runs collapses into one redraw.
    /// </summary>
    private int _redrawPending;
    /// <summary>
    /// These are the provider's collections, not copies. The views built from them are their WPF
    /// default views, so any binding that uses the same default view shares this filter and sort.
    /// </summary>
    private ObservableCollection<SpecialCargo> Cargos => _dataProvider.Cargos;
    private ObservableCollection<SpecialCargoGroup> CargoGroups => _dataProvider.CargoGroups;
    public ObservableCollection<string> AllPortOfLoading => _dataProvider.PortOfLoading;
    public ObservableCollection<string> AllPortOfDestination => _dataProvider.PortOfDes;
    public ObservableCollection<string> AllPortOfReference => _dataProvider.PortRef;
    public ObservableCollection<string> AllStackable => _dataProvider.AllCargoStackable;
    public ObservableCollection<string> AllDeckOption => _dataProvider.AllCargoDeckOption;

    public ICollectionView CargosView { get; }
    public ICollectionView CargoGroupsView { get; }
    /// <summary>
    /// Each label is computed on every read. OnFilterPropertyChanged raises the matching label
    /// change when its filter list is replaced.
    /// </summary>
    public string PolFilterLabel => FormatLabel(CargoFilter.SelectedPols);
    public string PodFilterLabel => FormatLabel(CargoFilter.SelectedPods);
    public string RefFilterLabel => FormatLabel(CargoFilter.SelectedPortRef, true);
    public string StackableLabel => FormatLabel(CargoFilter.SelectedStackable);
    public string DeckOptionLabel => FormatLabel(CargoFilter.SelectedDeckOption);
    public CargoFilter CargoFilter { get; } = new CargoFilter();

    public SortState CurrentSort
    {
        get => _currentSort;
        private set => SetProperty(ref _currentSort, value);
    }

    public IEnumerable<NumericOperator> NumericOperators =>
        Enum.GetValues(typeof(NumericOperator)).Cast<NumericOperator>();

    public SpecialCargo SelectedCargo
    {
        get => _selectedCargo;
        set
        {
            SetProperty(ref _selectedCargo, value);
            (UpdateDefinitionCommand as Eto.Forms.RelayCommand)?.UpdateCanExecute();
        }
    }

    public SpecialCargoGroup SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            SetProperty(ref _selectedGroup, value);
            (UpdateDefinitionCommand as Eto.Forms.RelayCommand)?.UpdateCanExecute();
        }
    }

    public bool IsGroupView
    {
        get => _isGroupView;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-setting the same mode
            // keeps the selection and skips the re-sort.
            if (!SetProperty(ref _isGroupView, value)) return;

            // Both selections are cleared because a selection made in one mode does not belong to
            // the other. ApplySorting and RefreshActiveView then act only on the newly active
            // view.
            SelectedCargo = null;
            SelectedGroup = null;

            ApplySorting();
            RefreshActiveView();

            (UpdateDefinitionCommand as Eto.Forms.RelayCommand)?.UpdateCanExecute();
        }
    }


    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public ICommand RefreshCargoDataCommand { get; }
    public ICommand ClearFilterCommand { get; }

    public ICommand ImportCommand { get; }
    public ICommand CreateCargoCommand { get; }
    public ICommand UpdateDefinitionCommand { get; }

    // For Search Box
    private readonly DispatcherTimer _searchDebounceTimer =
        new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

    private SortState _currentSort;
    /// <summary>
    /// Kept in a field so Dispose can detach the exact delegate that was attached.
    /// </summary>
    public PropertyChangedEventHandler FilterChangedHandler;

    public CargoListViewModel(RhinoDoc doc, DataProvider dataProvider, NavigationService nav)
    {
        _rhinoDoc = doc;
        _navService = nav;
        _dataProvider = dataProvider;
        _isGroupView = true;

        // The returned task is discarded by the command. Passing true makes this path, unlike the
        // first load, apply the document layout after reloading.
        RefreshCargoDataCommand = new RelayCommand(() => LoadCargosAsync(_rhinoDoc, true));
        ClearFilterCommand = new RelayCommand(() => CargoFilter.Reset());
        ImportCommand = new RelayCommand(OpenImportDialog);
        CreateCargoCommand = new RelayCommand(OpenCreateCargoView);
        UpdateDefinitionCommand = new RelayCommand(OpenUpdateCargoView, CanUpdateCargo);

        // The first load waits for Rhino's idle event. The handler detaches itself, so it runs
        // once.
        RhinoApp.Idle += LoadCargoOnFirstIdle;

        CargosView = CollectionViewSource.GetDefaultView(Cargos);
        CargosView.Filter = FilterCargoPredicate;

        CargoGroupsView = CollectionViewSource.GetDefaultView(CargoGroups);
        CargoGroupsView.Filter = FilterGroupPredicate;

        FilterChangedHandler = OnFilterPropertyChanged;
        CargoFilter.PropertyChanged += FilterChangedHandler;

        _searchDebounceTimer.Tick += OnSearchDebounceTick;

        DocumentViewModelStore.Register(_rhinoDoc, this);
    }

    private void OpenCreateCargoView()
    {
        OpenCargoEditor(false);
    }

    private void OpenUpdateCargoView()
    {
        OpenCargoEditor(true);
    }

    private void OpenImportDialog()
    {
        var importViewModel = new ImportCargoViewModel(_rhinoDoc);
        var importDialog = new ImportCargoView(importViewModel);

        // Set only from the RequestClose callback. The refresh below needs both a true dialog
        // result and a completed import, so closing the window another way leaves the data as it
        // is.
        var completed = false;

        void OnImportCompleted(bool imported)
        {
            completed = imported;
            importViewModel.RequestClose -= OnImportCompleted;
            importDialog.DialogResult = imported;
            importDialog.Close();
        }

        importViewModel.RequestClose += OnImportCompleted;
        // Also detaches on Closed, so a dialog closed without RequestClose does not keep the
        // handler attached.
        importDialog.Closed += (_, _) => importViewModel.RequestClose -= OnImportCompleted;

        DialogPositionService.Prepare(importDialog, DialogPlacement.CenterOnMouseScreen);

        var result = importDialog.ShowDialog();

        if (result == true && completed)
            RefreshCargoDataCommand.Execute(null);
    }

    private void OpenCargoEditor(bool isUpdateMode)
    {
        // Update mode aborts without a template. Create mode proceeds even when the list is empty
        // and the template is null, passing false as the fourth argument in that case.
        var template = isUpdateMode ? ResolveUpdateTemplate() : ResolveCreateTemplate();
        if (isUpdateMode && template == null)
            return;

        var editorViewModel = new CreateCargoViewModel(
            _rhinoDoc,
            _dataProvider,
            template,
            template != null,
            isUpdateMode
        );

        AttachCloseHandler(editorViewModel);
        _navService.Navigate<CreateCargoView, CreateCargoViewModel>(editorViewModel);
    }

    private SpecialCargo ResolveCreateTemplate()
    {
        // Create prefers the selected group's head in group view, then the selected cargo, then
        // the first loaded cargo.
        if (IsGroupView && SelectedGroup?.Head != null)
            return SelectedGroup.Head;

        return SelectedCargo ?? Cargos.FirstOrDefault();
    }

    private SpecialCargo ResolveUpdateTemplate()
    {
        return IsGroupView ? SelectedGroup?.Head : SelectedCargo;
    }

    private void AttachCloseHandler(CreateCargoViewModel editorViewModel)
    {
        // Detaches itself so the editor no longer references this instance. It then navigates back
        // to this same view model, keeping its filter, sort and view mode.
        void OnEditorClosed(bool completed)
        {
            editorViewModel.RequestClose -= OnEditorClosed;

            if (completed)
                RefreshCargoDataCommand?.Execute(null);

            _navService.Navigate<CargoListView, CargoListViewModel>(this);
        }

        editorViewModel.RequestClose += OnEditorClosed;
    }

    private bool CanUpdateCargo()
    {
        var cargo = ResolveUpdateTemplate();
        // Update is enabled only in group view and only when the selected group's head has the
        // Standard cargo type. In the flat view it is always false, even with a cargo selected.
        return IsGroupView && cargo is { CargoType: Constants.CargoType.Standard };
    }

    private void LoadCargoOnFirstIdle(object sender, EventArgs e)
    {
        RhinoApp.Idle -= LoadCargoOnFirstIdle;
        _ = LoadCargosAsync(_rhinoDoc);
    }

    private bool FilterCargoPredicate(object cargoObj)
    {
        return cargoObj is SpecialCargo cargo && CargoFilter.Match(cargo);
    }


    private bool FilterGroupPredicate(object cargoGroup)
    {
        if (cargoGroup is not SpecialCargoGroup group)
            return false;

        // A group is shown only if every member matches. A null member list yields null, which is
        // not equal to true, so that group is hidden. An empty list passes because All on an empty
        // sequence is true.
        return group.Cargos?.All(cargo => CargoFilter.Match(cargo, IsGroupView)) == true;
    }

    private async Task LoadCargosAsync(RhinoDoc doc, bool applyDocumentLayoutAfterRefresh = false)
    {
        // A refresh requested while loading is dropped, not queued, so its layout step does not
        // run.
        if (IsLoading)
            return;

        IsLoading = true;
        // Yields at background priority so the UI can show IsLoading before the synchronous block
        // scan starts.
        await Dispatcher.Yield(DispatcherPriority.Background);

        try
        {
            if (Cargos.Any())
                Cargos.Clear();

            var blocks = doc.FindBlockMatchAllKeys(
                BlockSelectionUtils.CargoKeys,
                Enums.SearchScope.InstanceOnly,
                false
            );

            // Each block is converted separately. A block that throws is logged and skipped, so
            // one bad block does not end the load.
            foreach (var block in blocks)
                try
                {
                    var cargo = CargoUtilities.GetCargoData(doc, block);
                    Cargos.Add(cargo);
                }
                catch (Exception ex)
                {
                    Logger.Error("Invalid cargo item", ex);
                }
        }
        finally
        {
            // Runs even if the scan threw. Layout syncing waits for the provider's member lists to
            // settle before refreshing, so the visible sequence reflects the rebuilt groups.
            IsLoading = false;
            if (applyDocumentLayoutAfterRefresh)
            {
                ApplySorting();
                await _dataProvider.WaitUntilMemberListsStableAsync();
                RefreshActiveView();
                ApplyDocumentLayoutFromCurrentListState();
            }
        }
    }

    private void OnSearchDebounceTick(object sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per burst of typing.
        _searchDebounceTimer.Stop();

        Logger.Debug("Refresh cargo list from search box!");

        ApplySorting();
        RefreshActiveView();
    }

    private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CargoFilter.SelectedPols):
                OnPropertyChanged(nameof(PolFilterLabel));
                break;

            case nameof(CargoFilter.SelectedPods):
                OnPropertyChanged(nameof(PodFilterLabel));
                break;

            case nameof(CargoFilter.SelectedPortRef):
                OnPropertyChanged(nameof(RefFilterLabel));
                break;

            case nameof(CargoFilter.SelectedStackable):
                OnPropertyChanged(nameof(StackableLabel));
                break;

            case nameof(CargoFilter.SelectedDeckOption):
                OnPropertyChanged(nameof(DeckOptionLabel));
                break;

            // Restarting the timer delays the refresh until 300 ms after the last edit. Typing
            // three characters quickly gives one refresh, and the early return skips the immediate
            // refresh below.
            case nameof(CargoFilter.SearchText):
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
                return;
        }

        // The label cases fall through to here, as does any other filter property, so every
        // non-search filter change re-sorts and refreshes at once.
        Logger.Debug("Refresh cargo list from property: " + e.PropertyName);
        ApplySorting();
        RefreshActiveView();
    }

    public void ToggleSort(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return;

        // The same column flips the direction of the existing SortState in place, so no
        // CurrentSort change is raised. A new column starts ascending. For example, clicking one
        // column twice gives ascending then descending, and clicking a second column resets to
        // ascending.
        if (CurrentSort != null && CurrentSort.PropertyName == propertyName)
        {
            CurrentSort.Direction =
                CurrentSort.Direction == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
        }
        else
        {
            CurrentSort = new SortState
            {
                PropertyName = propertyName,
                Direction = ListSortDirection.Ascending
            };
        }

        ApplySorting();
    }

    private void ApplySorting()
    {
        var view = IsGroupView ? CargoGroupsView : CargosView;
        if (view == null)
            return;

        // DeferRefresh batches the clear and the add into a single view refresh. Without a
        // CurrentSort, the view simply has its sorting removed.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();

            if (CurrentSort != null)
                view.SortDescriptions.Add(
                    new SortDescription(CurrentSort.PropertyName, CurrentSort.Direction)
                );
        }
    }

    private static string FormatLabel(List<string> selected, bool isRefLabel = false)
    {
        string Normalize(string labelText)
        {
            // The reference label trims each dash-separated part, drops empty parts and cuts each
            // part to five characters. For example, "ABCDEFG - XY" becomes "ABCDE-XY".
            if (!isRefLabel || string.IsNullOrWhiteSpace(labelText))
                return labelText;

            var parts = labelText
                .Split('-')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(label => label.Length <= 5 ? label : label[..5]);

            return string.Join("-", parts);
        }

        // No selection reads "None", and any list containing "All" reads "All". Several selections
        // show the alphabetically first item plus a count, so ["C","A","B"] gives "A +2", not the
        // first item in list order.
        if (selected == null || selected.Count == 0)
            return "None";

        if (selected.Contains("All"))
            return "All";

        if (selected.Count == 1)
            return Normalize(selected[0]);

        var first = selected.OrderBy(name => name).First();
        return $"{Normalize(first)} +{selected.Count - 1}";
    }


    /// <summary>
    /// This is an explicit implementation, so it runs only through an IDisposable reference. Idle
    /// is detached here too in case the first idle never fired.
    /// </summary>
    void IDisposable.Dispose()
    {
        if (FilterChangedHandler != null)
        {
            CargoFilter.PropertyChanged -= FilterChangedHandler;
            FilterChangedHandler = null;
        }

        if (_searchDebounceTimer != null)
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Tick -= OnSearchDebounceTick;
        }

        RhinoApp.Idle -= LoadCargoOnFirstIdle;
    }

    public void SelectOnDocument(SpecialCargo cargo)
    {
        if (cargo == null)
            return;

        // The document object is resolved by the cargo's Id. A null cargo is ignored.
        RhinoObjectUtils.SelectObject(_rhinoDoc, cargo.Id);
    }

    public void DeselectOnDocument(SpecialCargo cargo)
    {
        if (cargo == null)
            return;

        RhinoObjectUtils.DeselectObject(_rhinoDoc, cargo.Id);
    }

    public void RequestRedraw()
    {
        if (_rhinoDoc == null)
            return;

        // If a redraw is already scheduled, this request is absorbed by it.
        if (Interlocked.Exchange(ref _redrawPending, 1) == 1)
            return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            _rhinoDoc.Views.Redraw();
            // The flag is reset only after the redraw, so requests arriving during it are still
            // absorbed and later ones schedule a new redraw.
            _redrawPending = 0;
        });
    }

    private void RefreshActiveView()
    {
        if (IsGroupView)
        {
            CargoGroupsView?.Refresh();
            return;
        }

        CargosView?.Refresh();
    }

    private void ApplyDocumentLayoutFromCurrentListState()
    {
        try
        {
            // The layout receives the filtered, sorted visible order and the full unfiltered list.
            // Any exception is logged rather than thrown, because this runs from the refresh's
            // finally block.
            var visibleSequence = BuildVisibleCargoSequenceFromActiveView();
            var fullSequence = Cargos.ToList();

            CargoDocumentLayoutService.ApplyLayout(
                _rhinoDoc,
                visibleSequence,
                fullSequence,
                true
            );
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to sync cargo geometry from current list state.", ex);
        }
    }

    private List<SpecialCargo> BuildVisibleCargoSequenceFromActiveView()
    {
        var sequence = new List<SpecialCargo>();
        var seenCargoIds = new HashSet<Guid>();

        if (IsGroupView)
        {
            if (CargoGroupsView == null)
                return sequence;

            // In group view, cargos are flattened in group order and then member order.
            foreach (var group in CargoGroupsView.OfType<SpecialCargoGroup>())
            {
                if (group?.Cargos == null)
                    continue;

                foreach (var cargo in group.Cargos)
                    TryAppendUniqueCargo(cargo, seenCargoIds, sequence);
            }

            return sequence;
        }

        if (CargosView == null)
            return sequence;

        foreach (var cargo in CargosView.OfType<SpecialCargo>())
            TryAppendUniqueCargo(cargo, seenCargoIds, sequence);

        return sequence;
    }

    private static void TryAppendUniqueCargo(
        SpecialCargo cargo,
        ISet<Guid> seenCargoIds,
        ICollection<SpecialCargo> output
    )
    {
        // A null cargo or an empty Id is skipped. HashSet.Add returns false for an Id already
        // seen, so a cargo listed in two groups keeps only its first position.
        if (cargo == null || cargo.Id == Guid.Empty || !seenCargoIds.Add(cargo.Id))
            return;

        output.Add(cargo);
    }
}
