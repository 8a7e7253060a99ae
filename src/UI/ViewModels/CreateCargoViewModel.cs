/*
 * Collects the fields for one piece of special cargo in a create or update dialog, keeps the
 * primary command enabled only while the input passes validation, and passes the result to
 * CargoBuilderService. The private constructor loads the option lists from the DataProvider,
 * builds the commands, picks a colour mode from the active cargo layer and subscribes to the
 * numeric inputs. The public constructor then prefills the form from a selected template. Most
 * setters and every numeric input call UpdateCreateCommandState, so the RelayCommand asks
 * CanCreate again. On execute, the trimmed values go into a DTO for Create or Update, and
 * RequestClose(true) fires only on success.
 */
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Eto.Forms;
using Microsoft.Win32;
using Rhino;
using Rhino.Geometry;
using LanriLor.UI.Services;

namespace LanriLor.UI.ViewModels
{
    /// <summary>
    /// ViewModel for creating and updating cargo.
    /// </summary>
    public sealed class CreateCargoViewModel : ModelBase
    {
        /// <summary>
        /// Rhino document used for block lookups, the default placement and the builder service;
        /// when it is null, CanCreate always returns false.
        /// </summary>
        private readonly RhinoDoc _doc;
        private readonly DataProvider _dataProvider;
        /// <summary>
        /// Set only by the public constructor when a template is selected and non-null; otherwise
        /// it stays Guid.Empty, and update mode then can never run.
        /// </summary>
        private readonly Guid _targetCargoId;

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the screen is in update mode.
        /// </summary>
        public bool IsUpdateMode { get; }

        /// <summary>
        /// Request to close the dialog.
        /// </summary>
        public event Action<bool> RequestClose;

        /// <summary>
        /// Fixed at construction from the mode and never changes afterwards.
        /// </summary>
        public string PrimaryButtonLabel { get; }
        public string Title => IsUpdateMode ? "Update cargo" : "Create cargo";

        // Text
        private string _items;
        public string Items
        {
            get { return _items; }
            set
            {
                if (SetProperty(ref _items, value))
                {
                    // Any real change re-evaluates whether Create/Update may run, because Items is
                    // part of the basic information check.
                    UpdateCreateCommandState();
                }
            }
        }

        private string _blockPath;
        /// <summary>
        /// Block path decides both HasBlockDefinition and DimsEnabled, so the view is told that the
        /// enabled state of the dimension fields may have changed.
        /// </summary>
        public string BlockPath
        {
            get { return _blockPath; }
            set
            {
                if (SetProperty(ref _blockPath, value))
                {
                    OnPropertyChanged(nameof(DimsEnabled));
                    UpdateCreateCommandState();
                }
            }
        }

        private string _portOfLoading;
        public string PortOfLoading
        {
            get { return _portOfLoading; }
            set
            {
                if (SetProperty(ref _portOfLoading, value))
                {
                    // Reference has no backing field and is rebuilt from both ports, so its change
                    // notification has to be raised here by hand.
                    OnPropertyChanged(nameof(Reference));
                    UpdateCreateCommandState();
                }
            }
        }

        private string _portOfDes;
        public string PortOfDes
        {
            get { return _portOfDes; }
            set
            {
                if (SetProperty(ref _portOfDes, value))
                {
                    // Same reason as for PortOfLoading: Reference depends on both ports.
                    OnPropertyChanged(nameof(Reference));
                    UpdateCreateCommandState();
                }
            }
        }

        /// <summary>
        /// Computed on every read, for example "A" and "B" give "A-B", and an empty result if
        /// either port is blank.
        /// </summary>
        public string Reference => BuildReference();

        private string _stackable;
        public string Stackable
        {
            get { return _stackable; }
            set
            {
                if (SetProperty(ref _stackable, value))
                {
                    UpdateCreateCommandState();
                }
            }
        }

        private string _deckOption;
        public string DeckOption
        {
            get { return _deckOption; }
            set
            {
                if (SetProperty(ref _deckOption, value))
                {
                    UpdateCreateCommandState();
                }
            }
        }

        /// <summary>
        /// TextMode is not part of any validation, so unlike the other setters it does not refresh
        /// the command state.
        /// </summary>
        private CargoTextMode _textMode;
        public CargoTextMode TextMode
        {
            get { return _textMode; }
            set { SetProperty(ref _textMode, value); }
        }

        /// <summary>
        /// Selection lists from modules that are shown in the selection lists.
        /// </summary>
        public ObservableCollection<string> PortOfLoadingOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PortOfDestinationOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> StackableOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> DeckOptionOptions { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Each NumericInput exposes a nullable Value that the validation checks with HasValue; the
        /// constructor subscribes to each one's PropertyChanged.
        /// </summary>
        public NumericInput Weight { get; } = new NumericInput();
        public NumericInput Length { get; } = new NumericInput();
        public NumericInput Width { get; } = new NumericInput();
        public NumericInput Height { get; } = new NumericInput();
        public NumericInput LocalCogX { get; } = new NumericInput();
        public NumericInput LocalCogY { get; } = new NumericInput();
        public NumericInput LocalCogZ { get; } = new NumericInput();

        /// <summary>
        /// Every CargoTextMode value, offered to the view for selection.
        /// </summary>
        public Array TextModes { get; } = Enum.GetValues(typeof(CargoTextMode));

        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand BrowseBlockCommand { get; }

        // private values needed internally
        private ColorBy ColorBy { get; }

        /// <summary>
        /// When true, the dimensions must be entered and validated even if a block file is given.
        /// </summary>
        private bool _forceScale;
        public bool ForceScale
        {
            get { return _forceScale; }
            set
            {
                if (SetProperty(ref _forceScale, value))
                {
                    OnPropertyChanged(nameof(DimsEnabled));
                    UpdateCreateCommandState();
                }
            }
        }

        #endregion

        #region Constructors
        private CreateCargoViewModel(RhinoDoc doc, DataProvider dataProvider, bool isUpdateMode)
        {
            _doc = doc;
            _dataProvider = dataProvider;
            IsUpdateMode = isUpdateMode;

            PrimaryButtonLabel = isUpdateMode ? "Update" : "Create";

            // Fills the four option lists before any template values are set.
            SyncOptionsInput();

            // CanCreate is queried by the RelayCommand; setters called before this line would find
            // no RelayCommand in UpdateCreateCommandState and do nothing.
            CreateCommand = new RelayCommand(ExecuteCreateCommand, CanCreate);
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
            BrowseBlockCommand = new RelayCommand(BrowseBlock);

            // The colour preference follows the active cargo layer; Undefined falls back to
            // Reference so the DTO always carries a concrete mode.
            ColorBy = CargoUtilities.FindActiveCargoLayer(_doc);
            if (ColorBy.Equals(ColorBy.Undefined))
            {
                ColorBy = ColorBy.Reference;
            }

            // Typing in any numeric field re-evaluates CanCreate.
            Weight.PropertyChanged += (_, __) => UpdateCreateCommandState();
            Length.PropertyChanged += (_, __) => UpdateCreateCommandState();
            Width.PropertyChanged += (_, __) => UpdateCreateCommandState();
            Height.PropertyChanged += (_, __) => UpdateCreateCommandState();
            LocalCogX.PropertyChanged += (_, __) => UpdateCreateCommandState();
            LocalCogY.PropertyChanged += (_, __) => UpdateCreateCommandState();
            LocalCogZ.PropertyChanged += (_, __) => UpdateCreateCommandState();
        }

        /// <summary>
        /// Constructor for creating cargo.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="dataProvider"></param>
        /// <param name="template"></param>
        /// <param name="isUpdateMode"></param>
        /// <param name="isSelected"></param>
        public CreateCargoViewModel(RhinoDoc doc, DataProvider dataProvider, Models.Cargo.SpecialCargo template, bool isSelected, bool isUpdateMode = false)
            : this(doc, dataProvider, isUpdateMode)
        {
            // With no selected template the form starts empty and _targetCargoId stays empty.
            if (!isSelected || template == null)
                return;

            _targetCargoId = template.Id;

            Items = template.Items;

            PortOfLoading = template.PortOfLoading?.Name;
            PortOfDes = template.PortOfDestination?.Name;

            Stackable = template.Stackable;
            DeckOption = template.DeckOption;
            // The block path is read from the document by the cargo id, not from the template
            // object.
            BlockPath = BlockUtils.GetOriginalLocation(_doc, template.Id);

            PrefillForm(Weight, template.Weight);
            PrefillForm(Length, template.Length);
            PrefillForm(Width, template.Width);
            PrefillForm(Height, template.Height);
            // Negative centre-of-gravity coordinates are clamped to 0, but HasBasicInformation
            // requires values above 0, so such a field keeps the command disabled until edited.
            PrefillForm(LocalCogX, Math.Max(template.LocalCog.X, 0));
            PrefillForm(LocalCogY, Math.Max(template.LocalCog.Y, 0));
            PrefillForm(LocalCogZ, Math.Max(template.LocalCog.Z, 0));
        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Loads the lists of cargo options from the data provider.
        /// </summary>
        private void SyncOptionsInput()
        {
            // pull the options for these cargo properties from the provider in case they are modified by external sources.
            SyncOptionList(PortOfLoadingOptions, _dataProvider?.PortOfLoading);
            // A null provider leaves the lists empty, because SyncOptionList clears its target
            // first.
            SyncOptionList(PortOfDestinationOptions, _dataProvider?.PortOfDes);
            SyncOptionList(StackableOptions, _dataProvider?.AllCargoStackable);
            SyncOptionList(DeckOptionOptions, _dataProvider?.AllCargoDeckOption);
        }

        /// <summary>
        /// Update the cargo list to all modified options.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="source"></param>
        private static void SyncOptionList(ObservableCollection<string> target, ObservableCollection<string> source)
        {
            // Clearing first means repeated syncs never duplicate entries.
            target.Clear();
            if (source == null)
                return;

            // The "All" entry is dropped in any casing, so "ALL" and "all" are excluded as well.
            foreach (var option in source.Where(s => !string.Equals(s, "All", StringComparison.OrdinalIgnoreCase)))
            {
                target.Add(option);
            }
        }

        /// <summary>
        /// Command to create new cargo.
        /// </summary>
        private void ExecuteCreateCommand()
        {
            // Strings are trimmed, and the centre-of-gravity values are unwrapped with !.Value,
            // which depends on CanCreate having already required all three to have values.
            var dto = new CargoCreateUpdateDto
            {
                Items = Items?.Trim(),
                BlockSourcePath = BlockPath?.Trim(),
                PortOfLoading = PortOfLoading?.Trim(),
                PortOfDestination = PortOfDes?.Trim(),
                Reference = Reference?.Trim(),
                Stackable = Stackable?.Trim(),
                DeckOption = DeckOption?.Trim(),
                Weight = Weight.Value,
                Length = Length.Value,
                Width = Width.Value,
                Height = Height.Value,
                LocalCog = new Point3d(LocalCogX.Value!.Value, LocalCogY.Value!.Value, LocalCogZ.Value!.Value),
                ColorPreference = ColorBy,
                TextMode = TextMode,
                ForceScale = ForceScale
            };

            // Guards the update path even if the command is invoked without CanCreate being
            // checked.
            if (IsUpdateMode &&  _targetCargoId == Guid.Empty)
            {
                ShowError("No cargo selected to update!", IsUpdateMode);
                return;
            }
            bool success;
            string message;

            // Update targets the prefilled cargo id; Create places the new cargo at the document's
            // default starboard transform.
            if (IsUpdateMode)
            {
                (success, message) = CargoBuilderService.Update(_doc, _targetCargoId, dto, false);
            }
            else
            {
                (success, _, message) = CargoBuilderService.Create(_doc, dto, CargoUtilities.GetDefaultTransformStarboardPosition(_doc), false);
            }

            // On failure the error is shown and the dialog stays open with its input intact.
            if (!success)
            {
                ShowError(message, IsUpdateMode);
                return;
            }

            // true tells the listener that the cargo was created or updated.
            RequestClose?.Invoke(true);
        }

        /// <summary>
        /// Command to browse for a block file.
        /// </summary>
        private void BrowseBlock()
        {
            // Only existing single .3dm files can be chosen.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Rhino 3DM (*.3dm)|*.3dm",
                CheckFileExists = true,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool; null or false counts as cancel and leaves
            // BlockPath unchanged.
            if (dlg.ShowDialog().GetValueOrDefault() && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                BlockPath = dlg.FileName;
            }
        }

        /// <summary>
        /// Validates whether the create command can be executed based to the state of the cargo creation.
        /// </summary>
        /// <returns></returns>
        private bool CanCreate()
        {
            if (_doc is null)
                return false;

            // Update mode without a target id can never be enabled.
            if (IsUpdateMode && _targetCargoId == Guid.Empty)
                return false;

            // The basic fields are required in every mode, with or without a block.
            if (!HasBasicInformation())
                return false;

            // A block with ForceScale off skips the dimension checks entirely, for example
            // BlockPath set and Length empty still returns true.
            if (HasBlockDefinition && !ForceScale)
                return true;

            return HasValidDimensions();
        }

        private bool HasBasicInformation()
        {
            // Weight and all three centre-of-gravity coordinates must be strictly positive;
            // Reference is blank whenever either port is blank.
            return !string.IsNullOrWhiteSpace(Items)
                          && Weight.Value.HasValue && Weight.Value.Value > 0
                          && !string.IsNullOrWhiteSpace(PortOfLoading)
                          && !string.IsNullOrWhiteSpace(PortOfDes)
                          && !string.IsNullOrWhiteSpace(Reference)
                          && !string.IsNullOrWhiteSpace(Stackable)
                          && !string.IsNullOrWhiteSpace(DeckOption)
                          && LocalCogX.Value.HasValue && LocalCogX.Value > 0
                          && LocalCogY.Value.HasValue && LocalCogY.Value > 0
                          && LocalCogZ.Value.HasValue && LocalCogZ.Value > 0;
        }

        private bool HasValidDimensions()
        {
            // The centre of gravity must lie strictly inside the box, for example with Length 10,
            // LocalCogX must be greater than 0 and less than 10; the nullable comparisons are
            // false if either side lacks a value.
            return Length.Value.HasValue && Length.Value.Value > 0
                   && Width.Value.HasValue && Width.Value.Value > 0
                   && Height.Value.HasValue && Height.Value.Value > 0
                   && LocalCogX.Value.HasValue && LocalCogX.Value < Length.Value
                   && LocalCogY.Value.HasValue && LocalCogY.Value < Width.Value
                   && LocalCogZ.Value.HasValue && LocalCogZ.Value < Height.Value;
        }

        /// <summary>
        /// Whether the selected cargo has a block definition.
        /// </summary>
        private bool HasBlockDefinition => !string.IsNullOrWhiteSpace(BlockPath);

        /// <summary>
        /// Whether the dimensions are enabled (for editing) based on whether a block is selected and force scale is off.
        /// </summary>
        public bool DimsEnabled => ForceScale || !HasBlockDefinition;

        private void UpdateCreateCommandState()
        {
            // Only a RelayCommand can be told to re-raise CanExecuteChanged; during construction
            // CreateCommand is still null, so the call does nothing.
            if (CreateCommand is RelayCommand relayCommand)
            {
                relayCommand.UpdateCanExecute();
            }
        }

        /// <summary>
        /// Prefills the numeric field with the given value.
        /// </summary>
        /// <param name="input">Target <see cref="NumericInput"/>.</param>
        /// <param name="value">Numeric value used to populate field.</param>
        private static void PrefillForm(NumericInput input, double value)
        {
            // A null input is ignored rather than throwing.
            if (input is null)
                return;

            // Written with the invariant culture, so 1.5 becomes "1.5" whatever the user's locale
            // is.
            input.Input = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows an error popup. 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="isUpdateScreen"></param>
        private static void ShowError(string message, bool isUpdateScreen)
        {
            // The message is logged, then shown in a popup whose title matches the current mode.
            Logger.Error(message);
            PopupUtils.ShowError(message, isUpdateScreen ? "Update Cargo" : "Create Cargo");
        }

        /// <summary>
        /// Builds the reference from the port of loading and the port of destination.
        /// </summary>
        /// <returns></returns>
        private string BuildReference()
        {
            var pol = PortOfLoading?.Trim();
            var pod = PortOfDes?.Trim();

            // A blank port after trimming yields an empty reference, which in turn fails
            // HasBasicInformation.
            if (string.IsNullOrWhiteSpace(pol) || string.IsNullOrWhiteSpace(pod))
                return string.Empty;
            
            return $"{pol}-{pod}";
        }
        #endregion
    }
}
