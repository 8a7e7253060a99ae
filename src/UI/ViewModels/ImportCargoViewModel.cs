/*
 * Drives a cargo import dialog. The user picks a packing-list spreadsheet, and its headers and
 * rows are read into a preview. Each import field is then mapped to a header, first by
 * auto-detection and then by hand, and the import runs through CargoImportService. Changes to
 * FilePath, to SelectedCargoType and to each mapping item's selection all feed UpdateStatus and
 * UpdateCommandState, so the status text and whether Load and Import can run stay in step.
 * _packingListPreviewData is the shared state: only a successful LoadPreview sets it, and a failed
 * load or a switch to a different file clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using Eto.Forms;
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.ViewModels;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;

namespace LanriLor.UI.ViewModels
{
    public sealed class ImportCargoViewModel : ModelBase
    {
        /// <summary>
        /// Serves as the first entry of every column list and as the "unmapped" value;
        /// HasSelectedColumn compares against it, so a header with exactly this text counts as
        /// unmapped.
        /// </summary>
        private const string NoneOption = "(None)";
        /// <summary>
        /// Limits only the rows shown in the grid; BuildPreviewSummary reports the full count, and
        /// the import is handed the whole preview data.
        /// </summary>
        private const int PreviewRowLimit = 50;


        private readonly RhinoDoc _doc;
        private PackingListPreviewData _packingListPreviewData;
        private string _filePath;
        private CargoType _selectedCargoType;
        private DataView _previewRows;
        private string _previewSummary = "No file loaded.";
        private string _statusText;

        public event Action<bool> RequestClose;

        public System.Windows.Input.ICommand BrowseCommand { get; }

        public System.Windows.Input.ICommand LoadPreviewCommand { get; }

        public System.Windows.Input.ICommand ImportCommand { get; }

        public System.Windows.Input.ICommand CancelCommand { get; }

        public string FilePath
        {
            get => _filePath;
            set
            {
                // When SetProperty reports no change, nothing below runs, so setting the same path
                // again keeps the loaded preview.
                if (!SetProperty(ref _filePath, value))
                {
                    return;
                }

                // The case-insensitive comparison keeps the preview when only the casing of the
                // path differs. Any other path drops it, so Import cannot run against rows from a
                // previous file.
                if (_packingListPreviewData != null
                    && !string.Equals(_packingListPreviewData.FilePath, value, StringComparison.OrdinalIgnoreCase))
                {
                    ClearPreviewState();
                }

                UpdateStatus();
                UpdateCommandState();
            }
        }

        public CargoType SelectedCargoType
        {
            get => _selectedCargoType;
            set
            {
                if (!SetProperty(ref _selectedCargoType, value))
                {
                    return;
                }

                // IsStandardCargoType is computed from this property, so its change is announced
                // here by hand.
                OnPropertyChanged(nameof(IsStandardCargoType));
                UpdateStatus();
                UpdateCommandState();
            }
        }

        public DataView PreviewRows
        {
            get => _previewRows;
            private set => SetProperty(ref _previewRows, value);
        }

        public string PreviewSummary
        {
            get => _previewSummary;
            private set => SetProperty(ref _previewSummary, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Only these three types can be imported; any other value stays selectable but disables
        /// Import and puts a not-implemented message in the status.
        /// </summary>
        public bool IsStandardCargoType => SelectedCargoType == CargoType.Standard
            || SelectedCargoType == CargoType.Pipe
            || SelectedCargoType == CargoType.TowerSection;

        public Array CargoTypes { get; } = Enum.GetValues(typeof(CargoType));

        public ObservableCollection<StandardCargoColumnMappingItem> ColumnMappingList { get; } =
            new ObservableCollection<StandardCargoColumnMappingItem>();

        /// <summary>
        /// Builds one mapping item per import field in metadata order. Each item holds only
        /// NoneOption until a preview loads, and every selection change re-checks the commands and
        /// the status.
        /// </summary>
        public ImportCargoViewModel(RhinoDoc doc)
        {
            _doc = doc;
            foreach (StandardCargoImportField field in StandardCargoImportFieldMetadata.GetOrderedFields())
            {
                StandardCargoColumnMappingItem item = new StandardCargoColumnMappingItem(field, StandardCargoImportFieldMetadata.GetDisplayName(field), StandardCargoImportFieldMetadata.IsRequired(field), NoneOption);
                item.SelectionChanged += UpdateCommandState;
                item.SelectionChanged += UpdateStatus;
                ColumnMappingList.Add(item);
            }

            // Browse and Cancel have no CanExecute predicate; UpdateCommandState refreshes only
            // Load and Import.
            BrowseCommand = new RelayCommand(BrowseFile);
            LoadPreviewCommand = new RelayCommand(LoadPreview, CanLoadPreview);
            ImportCommand = new RelayCommand(ExecuteImport, CanImport);
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
            UpdateStatus();
        }

        private void BrowseFile()
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select packing list file",
                Filter = "Excel Files (*.xlsx;*.xls;*.xlsm)|*.xlsx;*.xls;*.xlsm|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as no choice.
            if (fileDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(fileDialog.FileName))
            {
                return;
            }

            // Setting FilePath first clears a preview that belongs to a different file. The new
            // file is then loaded at once, so Browse needs no separate Load step.
            FilePath = fileDialog.FileName;
            LoadPreview();
        }

        private bool CanLoadPreview()
        {
            return !string.IsNullOrWhiteSpace(FilePath);
        }

        /// <summary>
        /// On failure the error goes to a popup and to the status, and the preview is cleared so
        /// Import disables. On success the header lists are replaced first, then every item's
        /// selection is overwritten by auto-detection, so manual choices made for a previous file
        /// do not carry over.
        /// </summary>
        private void LoadPreview()
        {
            (bool success, PackingListPreviewData previewData, string errorMessage) = PackingListPreviewReader.ReadFile(FilePath);
            if (!success)
            {
                PopupUtils.ShowError(errorMessage, "Import Units");
                ClearPreviewState();
                UpdateStatus(errorMessage);
                UpdateCommandState();
                return;
            }

            _packingListPreviewData = previewData;
            ApplyColumnOptions(_packingListPreviewData.Headers);
            ApplyAutoDetectedMapping(_packingListPreviewData.Headers);
            PreviewRows = BuildPreviewDataView(_packingListPreviewData);
            PreviewSummary = BuildPreviewSummary(_packingListPreviewData);
            UpdateStatus();
            UpdateCommandState();
        }

        private void ExecuteImport()
        {
            // Repeats the type check from CanImport, so running the command directly still stops
            // here for unsupported types.
            if (!IsStandardCargoType)
            {
                PopupUtils.ShowInfo($"{SelectedCargoType} import is not implemented yet. Standard, Pipe and TowerSection cargo are available now.", "Import Units");
                return;
            }

            (bool success, CargoImportSummary summary, string errorMessage) = CargoImportService.ImportCargoList(_doc, _packingListPreviewData, BuildColumnMapping(), SelectedCargoType);
            if (!success)
            {
                PopupUtils.ShowError(errorMessage ?? "Import cargoes failed!", "Import cargoes");
                UpdateStatus(errorMessage);
                return;
            }

            // A null summary still counts as success. The dialog closes with true only here; on
            // failure it stays open with the error in the status.
            PopupUtils.ShowInfo(summary == null ? "Import completed." : $"Rows: {summary.ImportedRows}\n Inserted: {summary.InsertedCount}\n Failed: {summary.FailedCount}", "Import cargoes");
            RequestClose?.Invoke(true);
        }

        /// <summary>
        /// Import needs a document, a supported type, at least one data row and every required
        /// field mapped. Optional fields may stay at NoneOption.
        /// </summary>
        private bool CanImport()
        {
            return _doc != null
                && IsStandardCargoType
                && _packingListPreviewData?.Rows != null
                && _packingListPreviewData.Rows.Count > 0
                && ColumnMappingList.Where(mapping => mapping.IsRequired).All(mapping => mapping.HasSelectedColumn);
        }

        /// <summary>
        /// Unmapped fields are left out rather than mapped to NoneOption. Two fields may point at
        /// the same header.
        /// </summary>
        private Dictionary<StandardCargoImportField, string> BuildColumnMapping()
        {
            return ColumnMappingList
                .Where(columnMappingItem => columnMappingItem.HasSelectedColumn)
                .ToDictionary(columnMappingItem => columnMappingItem.Field, columnMappingItem => columnMappingItem.SelectedColumn);
        }

        /// <summary>
        /// Every item gets the same list: NoneOption first, then the headers in file order. With
        /// null or empty headers only NoneOption remains, which resets every selection through
        /// SetColumnOptions.
        /// </summary>
        private void ApplyColumnOptions(IReadOnlyList<string> headers)
        {
            List<string> columnOptions = new List<string> { NoneOption };
            if (headers != null)
            {
                columnOptions.AddRange(headers);
            }

            foreach (StandardCargoColumnMappingItem column in ColumnMappingList)
            {
                column.SetColumnOptions(columnOptions);
            }
        }

        /// <summary>
        /// If detection finds nothing for a field, the item falls back to NoneOption and its
        /// DetectionStatus reads "Required" or "Optional".
        /// </summary>
        private void ApplyAutoDetectedMapping(IEnumerable<string> headers)
        {
            foreach (StandardCargoColumnMappingItem column in ColumnMappingList)
            {
                string detectedColumn = StandardCargoImportFieldMetadata.TryAutoDetectHeader(column.Field, headers);
                column.ApplyAutoDetectedSelection(detectedColumn);
            }
        }

        /// <summary>
        /// Columns take the header texts. Cells are matched to them by position, and only the first
        /// PreviewRowLimit rows are added.
        /// </summary>
        private DataView BuildPreviewDataView(PackingListPreviewData previewData)
        {
            DataTable table = new DataTable();
            foreach (string header in previewData.Headers ?? Array.Empty<string>())
            {
                table.Columns.Add(header);
            }

            foreach (string[] row in (previewData.Rows ?? Array.Empty<string[]>()).Take(PreviewRowLimit))
            {
                table.Rows.Add(row.Cast<object>().ToArray());
            }

            return table.DefaultView;
        }

        /// <summary>
        /// Example: 120 rows in "list.xlsx" give "list.xlsx: 120 rows loaded. Showing first 50.";
        /// 30 rows give "Showing first 30."; 0 rows give the no-data message.
        /// </summary>
        private static string BuildPreviewSummary(PackingListPreviewData previewData)
        {
            int totalRows = previewData?.Rows?.Count ?? 0;
            int previewRows = Math.Min(totalRows, PreviewRowLimit);
            string fileName = Path.GetFileName(previewData?.FilePath ?? string.Empty);
            return totalRows == 0
                ? $"{fileName}: no data rows found."
                : $"{fileName}: {totalRows} rows loaded. Showing first {previewRows}.";
        }

        /// <summary>
        /// Passing an empty header list leaves each item with only NoneOption and resets its
        /// selection. Callers refresh the status and the commands themselves afterwards.
        /// </summary>
        private void ClearPreviewState()
        {
            _packingListPreviewData = null;
            PreviewRows = null;
            PreviewSummary = "Preview not loaded.";
            ApplyColumnOptions(Array.Empty<string>());
        }

        private void UpdateStatus()
        {
            UpdateStatus(null);
        }

        /// <summary>
        /// Checks run in a fixed order: explicit message, unsupported type, no preview, no rows,
        /// missing required mappings, then ready. An error message stays until a later change calls
        /// the overload with no message.
        /// </summary>
        private void UpdateStatus(string overrideMessage)
        {
            if (!string.IsNullOrWhiteSpace(overrideMessage))
            {
                StatusText = overrideMessage.Trim();
                return;
            }

            if (!IsStandardCargoType)
            {
                StatusText = $"{SelectedCargoType} import is not implemented yet. Standard, Pipe and TowerSection cargo are available now.";
                return;
            }

            if (_packingListPreviewData == null)
            {
                StatusText = "Select a packing list file and load the preview.";
                return;
            }

            if (_packingListPreviewData.Rows == null || _packingListPreviewData.Rows.Count == 0)
            {
                StatusText = "The selected file has no importable data rows.";
                return;
            }

            List<string> missingRequiredMappings = ColumnMappingList
                .Where(mapping => mapping.IsRequired && !mapping.HasSelectedColumn)
                .Select(mapping => mapping.DisplayName)
                .ToList();
            StatusText = missingRequiredMappings.Count == 0
                ? "Column mapping is ready. Rows without BlockPath need Length/Width/Height; rows with BlockPath create linked cargo."
                : "Map required fields before importing: " + string.Join(", ", missingRequiredMappings);
        }

        /// <summary>
        /// Called after every change that the CanLoadPreview or CanImport predicates read, so the
        /// bound buttons reflect the current state.
        /// </summary>
        private void UpdateCommandState()
        {
            if (LoadPreviewCommand is RelayCommand loadPreviewCommand)
            {
                loadPreviewCommand.UpdateCanExecute();
            }

            if (ImportCommand is RelayCommand importCommand)
            {
                importCommand.UpdateCanExecute();
            }
        }

        /// <summary>
        /// One row of the mapping grid. It holds a field, whether that field is required, the
        /// header choices and the chosen header, and raises SelectionChanged only when the choice
        /// actually changes.
        /// </summary>
        public sealed class StandardCargoColumnMappingItem : ModelBase
        {
            private readonly string _noneOption;
            /// <summary>
            /// Kept so DetectionStatus can tell an auto-detected choice from a manual one.
            /// </summary>
            private string _autoDetectedColumn;
            private string _selectedColumn;

            public StandardCargoImportField Field { get; }

            public string DisplayName { get; }

            public bool IsRequired { get; }

            public ObservableCollection<string> ColumnOptions { get; } = new ObservableCollection<string>();

            public event Action SelectionChanged;

            public StandardCargoColumnMappingItem(StandardCargoImportField field, string displayName, bool isRequired, string noneOption)
            {
                Field = field;
                DisplayName = displayName;
                IsRequired = isRequired;
                _noneOption = noneOption;
                _selectedColumn = noneOption;
                ColumnOptions.Add(noneOption);
            }

            public string SelectedColumn
            {
                get => _selectedColumn;
                set
                {
                    if (!SetProperty(ref _selectedColumn, value))
                    {
                        return;
                    }

                    // HasSelectedColumn and DetectionStatus are derived from the selection, so
                    // their changes are announced here before listeners are told.
                    OnPropertyChanged(nameof(HasSelectedColumn));
                    OnPropertyChanged(nameof(DetectionStatus));
                    SelectionChanged?.Invoke();
                }
            }

            public bool HasSelectedColumn => !string.IsNullOrWhiteSpace(SelectedColumn)
                && !string.Equals(SelectedColumn, _noneOption, StringComparison.Ordinal);

            /// <summary>
            /// Example: a required field left unmapped reads "Required". With "Weight" detected,
            /// choosing "weight" still reads "Auto-detected" because the comparison ignores case,
            /// while choosing another header reads "Manual".
            /// </summary>
            public string DetectionStatus
            {
                get
                {
                    if (!HasSelectedColumn)
                    {
                        return IsRequired ? "Required" : "Optional";
                    }

                    return string.Equals(SelectedColumn, _autoDetectedColumn, StringComparison.OrdinalIgnoreCase)
                        ? "Auto-detected"
                        : "Manual";
                }
            }

            /// <summary>
            /// After the list is rebuilt, a selection missing from the new options falls back to
            /// NoneOption, which raises SelectionChanged. The check uses Contains with
            /// case-sensitive string equality.
            /// </summary>
            public void SetColumnOptions(IEnumerable<string> options)
            {
                ColumnOptions.Clear();
                foreach (string option in options ?? Array.Empty<string>())
                {
                    ColumnOptions.Add(option);
                }

                if (!ColumnOptions.Contains(SelectedColumn))
                {
                    SelectedColumn = _noneOption;
                }
            }

            public void ApplyAutoDetectedSelection(string detectedColumn)
            {
                // The detected value is stored before the selection is set, so the notices raised
                // by the setter already see it. The explicit notice below covers a detected value
                // that changed while the selection stayed the same, since the setter then returns
                // early.
                _autoDetectedColumn = detectedColumn;
                SelectedColumn = string.IsNullOrWhiteSpace(detectedColumn) ? _noneOption : detectedColumn;
                OnPropertyChanged(nameof(DetectionStatus));
            }
        }
    }
}
