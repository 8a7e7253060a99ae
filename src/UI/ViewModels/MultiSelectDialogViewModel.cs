/*
 * Backs a dialog for choosing several strings from a list. The constructor makes one checkable
 * item for each distinct, non-blank value, sorted, and pre-checks those in the initial selection.
 * Select all and clear set every item's flag. Apply and cancel raise RequestClose with true or
 * false, so the view can close and, on true, read GetSelectedValues.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using LanriLor.Models;
using Eto.Forms;

namespace LanriLor.UI.ViewModels
{
    public sealed class MultiSelectDialogViewModel : ModelBase
    {
        public string TitleText { get; }
        public ObservableCollection<SelectableItem> Items { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }

        public event Action<bool>? RequestClose;

        public MultiSelectDialogViewModel(string title, string[] allValues, string[] initiallySelected)
        {
            TitleText = title;

            // A null initial selection leaves nothing checked. Preselected values that are missing
            // from allValues are dropped.
            var selectedSet = initiallySelected?.ToHashSet() ?? [];

            Items = new ObservableCollection<SelectableItem>(allValues
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct()
                .OrderBy(value => value)
                .Select(value => new SelectableItem(value, selectedSet.Contains(value))));

            SelectAllCommand = new RelayCommand(() =>
            {
                foreach (var item in Items)
                {
                    item.IsChecked = true;
                }
            });

            ClearCommand = new RelayCommand(() =>
            {
                foreach (var item in Items)
                {
                    item.IsChecked = false;
                }
            });

            ApplyCommand = new RelayCommand(() => RequestClose?.Invoke(true));
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        }

        /// <summary>
        /// Returns checked values in the dialog's sorted order, not in the order of the initial
        /// selection.
        /// </summary>
        public string[] GetSelectedValues() =>
            Items
                .Where(item => item.IsChecked)
                .Select(item => item.Value)
                .ToArray();
    }
}
