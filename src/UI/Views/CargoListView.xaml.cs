/*
 * Code-behind for the cargo grid. It numbers the row headers and replaces the DataGrid's built-in
 * sorting with a single sort held in CargoListViewModel, drawing the arrows from that state. Each
 * filter button opens a modal multi-select dialog and writes the chosen values back to the view
 * model's filter. Grid selection is mirrored into the view model, with groups expanded into their
 * cargos. Handlers that need the view model read it from DataContext and stop if it is not a
 * CargoListViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.ViewModels;
using LanriLor.UI.Services;

namespace LanriLor.UI.Views;

public partial class CargoListView : UserControl
{
    public CargoListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The header comes from the row's current index, so the first row shows "1". It is recomputed
    /// each time a row loads, so the headers follow the displayed order.
    /// </summary>
    private void LoadingRowNumber(object? sender, DataGridRowEventArgs e)
    {
        // Set sequence number in row header
        e.Row.Header = (e.Row.GetIndex() + 1).ToString();
    }

    /// <summary>
    /// Every path through this handler sets Handled, so the DataGrid's own sorting never runs. That
    /// also rules out Shift-click multi-column sorting. Two columns cannot be sorted at all; every
    /// other column toggles the view model's single sort.
    /// </summary>
    private void OnDataGridSorting(object sender, DataGridSortingEventArgs e)
    {
        // Check if we should block sorting for this column
        string? propertyName = e.Column.SortMemberPath;
        if (propertyName == "LocalCog" || propertyName == "WorldCog")
        {
            e.Handled = true; // Block the default sorting behavior
            return;
        }

        // Custom sorting: only keep the new sort, no multi-column
        e.Handled = true; // We handle this ourselves

        // Handled is already set, so without the view model a header click changes nothing.
        if (DataContext is not CargoListViewModel viewModel)
            return;

        viewModel.ToggleSort(propertyName);

        // Redraw the column sort arrows from the view model's sort state
        ApplySortArrow((DataGrid)sender);
    }

    /// <summary>
    /// The sort state lives in the view model, not in the columns, so the arrows are restored
    /// whenever the grid loads.
    /// </summary>
    private void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        ApplySortArrow((DataGrid)sender);
    }

    /// <summary>
    /// All arrows are cleared first so that at most one column shows a direction. If no sort is
    /// set, or no column's SortMemberPath matches its PropertyName, no arrow is shown.
    /// </summary>
    private void ApplySortArrow(DataGrid grid)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        // Clear all column sort directions
        foreach (DataGridColumn column in grid.Columns)
        {
            column.SortDirection = null;
        }

        // Set sort direction on the currently sorted column
        var sortState = viewModel.CurrentSort;
        if (sortState == null)
            return;

        // If several columns share the same SortMemberPath, only the first one gets the arrow.
        var targetColumn = grid.Columns.FirstOrDefault(c => c.SortMemberPath == sortState.PropertyName);

        if (targetColumn != null)
        {
            targetColumn.SortDirection = sortState.Direction;
        }
    }

    /// <summary>
    /// Each filter button follows the same pattern. It passes the full value list and the current
    /// selection, where null becomes empty so nothing is preselected. It also passes a setter that
    /// runs only if the dialog is applied.
    /// </summary>
    private void OnPolFilterClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        OpenMultiSelectFilterDialog(
            title: "Filter POL",
            allValues: viewModel.AllPortOfLoading.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPols ?? []).ToArray(),
            applySelected: selected => viewModel.CargoFilter.SetSelectedPols(selected));
    }

    private void OnPodFilterClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        OpenMultiSelectFilterDialog(
            title: "Filter POD",
            allValues: viewModel.AllPortOfDestination.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPods ?? []).ToArray(),
            applySelected: selected => viewModel.CargoFilter.SetSelectedPods(selected));
    }

    private void OnRefFilterClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        OpenMultiSelectFilterDialog(
            title: "Filter Ref",
            allValues: viewModel.AllPortOfReference.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPortRef ?? []).ToArray(),
            applySelected: selected => viewModel.CargoFilter.SetSelectedPortRef(selected));
    }

    private void OnStackableFilterClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        OpenMultiSelectFilterDialog(
            title: "Filter Cargo Stackable",
            allValues: viewModel.AllStackable.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedStackable ?? []).ToArray(),
            applySelected: selected => viewModel.CargoFilter.SetSelectedStackable(selected));
    }

    private void OnDeckOptionFilterClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        OpenMultiSelectFilterDialog(
            title: "Filter Stow Requirements",
            allValues: viewModel.AllDeckOption.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedDeckOption ?? []).ToArray(),
            applySelected: selected => viewModel.CargoFilter.SetSelectedDeckOption(selected));
    }

    /// <summary>
    /// Builds the dialog around its own view model, so closing is driven by that view model's
    /// RequestClose(bool). The selected values are passed to applySelected only on an applied
    /// close.
    /// </summary>
    private void OpenMultiSelectFilterDialog(
        string title,
        string[] allValues,
        string[] initiallySelected,
        Action<string[]> applySelected)
    {
        var dialogViewModel = new MultiSelectDialogViewModel(title, allValues, initiallySelected);
        var dialog = new MultiSelectDialog(dialogViewModel);

        // The handler is declared before it is assigned so the lambda can unsubscribe itself.
        Action<bool>? closeHandler = null;
        closeHandler = applied =>
        {
            dialogViewModel.RequestClose -= closeHandler;
            // A cancelled close leaves the filter as it was.
            if (applied) applySelected(dialogViewModel.GetSelectedValues());
            dialog.DialogResult = applied;
            dialog.Close();
        };

        dialogViewModel.RequestClose += closeHandler;
        // This also unsubscribes when the window is closed another way, such as from the title
        // bar, so the view model holds no handler tied to a closed dialog.
        dialog.Closed += (_, _) => dialogViewModel.RequestClose -= closeHandler;

        DialogPositionService.Prepare(dialog, LanriLor.Constants.DialogPlacement.CenterOnMouseScreen);
        // The placement is prepared before this call, which blocks until the dialog closes.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Grid items can be single cargos or groups, and selecting or deselecting a group applies to
    /// every cargo in it. One redraw is requested after all changes, not one per item.
    /// </summary>
    private void OnCargoSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not CargoListViewModel viewModel)
            return;

        // Handle newly selected items
        foreach (var item in e.AddedItems.OfType<SpecialCargo>())
        {
            viewModel.SelectOnDocument(item);
        }

        // Handle deselected items
        foreach (var item in e.RemovedItems.OfType<SpecialCargo>())
        {
            viewModel.DeselectOnDocument(item);
        }

        // Handle newly selected items
        foreach (var item in e.AddedItems.OfType<SpecialCargoGroup>())
        {
            UpdateGroupSelection(viewModel, item, true);
        }

        // Handle deselected items
        foreach (var item in e.RemovedItems.OfType<SpecialCargoGroup>())
        {
            UpdateGroupSelection(viewModel, item, false);
        }

        // Refresh the Display and all the others
        viewModel.RequestRedraw();
    }

    /// <summary>
    /// Does nothing for a null group or a group whose Cargos is null.
    /// </summary>
    private static void UpdateGroupSelection(CargoListViewModel viewModel, SpecialCargoGroup? group, bool select)
    {
        if (group?.Cargos == null)
            return;

        foreach (var cargo in group.Cargos)
        {
            if (select)
            {
                viewModel.SelectOnDocument(cargo);
            }
            else
            {
                viewModel.DeselectOnDocument(cargo);
            }
        }
    }
}
