/*
 * Backs a lashing report screen inside a Rhino document: it holds vessel, cargo and per-lashing
 * inputs, turns them into a LashingReportInput and stores the LashingReportCalculator result as
 * Snapshot, which the view reads. Inputs start from LashingReportConfigProvider defaults, with
 * vessel values taken from document keys and the vessel block where these are positive or
 * non-blank. SyncInfo refills them from the selected cargo instance. Every edit to a numeric
 * field, a lashing row or a selection recalculates at once, except while _isUpdating is set: bulk
 * loads set it, fill many fields, clear it and then recalculate once. The layout commands first
 * check that the selected cargo still exists and still yields cargo data, then hand the instance,
 * and for UpdateLayout a flat key/value map of inputs and results, to LashingLayoutService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using LanriLor.Commands;
using LanriLor.Config;
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.Models.Lashing;
using LanriLor.UI.Services;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Eto.Forms;

namespace LanriLor.UI.ViewModels
{
    /// <summary>
    /// Sealed view model whose change notifications come from ModelBase; SetProperty returns
    /// whether the stored value changed, and the setters below raise dependent notifications or
    /// recalculate only in that case.
    /// </summary>
    public sealed class LashingReportViewModel : ModelBase
    {
        private readonly RhinoDoc _rhinoDoc;
        private readonly LashingReportConfig _configuration;
        private readonly LashingReportCalculator _calculator;
        private readonly LashingLayoutService _lashingLayoutService;
        /// <summary>
        /// Set while several inputs are written in one batch, so that the change handlers skip
        /// recalculation; every batch clears it in a finally block and then calls Recalculate once.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Cargo chosen through SelectCargo; IsValidCargoSelected sets it back to null when the
        /// object has left the document.
        /// </summary>
        private SpecialCargo? _selectedCargo;
        private int _selectedCalculationMethod;
        private int _selectedVerticalPosition;
        private int _selectedLongitudinalPosition;

        /// <summary>
        /// Private setter: only SelectCargo and IsValidCargoSelected change the selection, and a
        /// real change also notifies HasSelectedCargo.
        /// </summary>
        public SpecialCargo? SelectedCargo
        {
            get => _selectedCargo;
            private set
            {
                if (SetProperty(ref _selectedCargo, value))
                    OnPropertyChanged(nameof(HasSelectedCargo));
            }
        }

        private string _vesselName = string.Empty;
        private string _vesselId = string.Empty;
        private string _cargoName = string.Empty;
        /// <summary>
        /// Starts as LashingSnapshot.Empty rather than null, so Snapshot has a value before the
        /// first calculation has run.
        /// </summary>
        private LashingSnapshot _snapshot = LashingSnapshot.Empty;

        public string VesselName
        {
            get => _vesselName;
            set => SetProperty(ref _vesselName, value);
        }

        public string VesselId
        {
            get => _vesselId;
            set => SetProperty(ref _vesselId, value);
        }

        public string CargoName
        {
            get => _cargoName;
            set => SetProperty(ref _cargoName, value);
        }

        /// <summary>
        /// Each input is created once and never replaced; the constructor subscribes to its
        /// PropertyChanged, so edits to Input or Value trigger a recalculation.
        /// </summary>
        public NumericInput Lpp { get; } = new();
        public NumericInput Beam { get; } = new();
        public NumericInput Speed { get; } = new();
        public NumericInput Gm { get; } = new();
        public NumericInput CargoMass { get; } = new();
        public NumericInput Friction { get; } = new();
        public NumericInput WindExposedAreaTransverse { get; } = new();
        public NumericInput WindExposedAreaLongitudinal { get; } = new();
        public NumericInput SeaExposedAreaTransverse { get; } = new();
        public NumericInput SeaExposedAreaLongitudinal { get; } = new();
        public NumericInput TippingLeverArm { get; } = new();
        public NumericInput StabilityLeverArm { get; } = new();

        public int SelectedCalculationMethod
        {
            get => _selectedCalculationMethod;
            // A real change also notifies IsBetaAngleEnabled, because that property is derived
            // from this value, and then recalculates.
            set
            {
                if (!SetProperty(ref _selectedCalculationMethod, value))
                    return;

                OnPropertyChanged(nameof(IsBetaAngleEnabled));
                RequestRecalculation();
            }
        }

        public int SelectedVerticalPosition
        {
            get => _selectedVerticalPosition;
            set
            {
                if (SetProperty(ref _selectedVerticalPosition, value))
                    RequestRecalculation();
            }
        }

        public int SelectedLongitudinalPosition
        {
            get => _selectedLongitudinalPosition;
            set
            {
                if (SetProperty(ref _selectedLongitudinalPosition, value))
                    RequestRecalculation();
            }
        }

        public LashingSnapshot Snapshot
        {
            get => _snapshot;
            // Raising HasMessages here keeps it current, because it is derived from
            // Snapshot.Messages and has no notification of its own.
            private set
            {
                if (SetProperty(ref _snapshot, value))
                    OnPropertyChanged(nameof(HasMessages));
            }
        }

        /// <summary>
        /// True when the last calculation produced one or more messages.
        /// </summary>
        public bool HasMessages => Snapshot.Messages.Count > 0;

        public bool HasSelectedCargo => SelectedCargo != null;

        /// <summary>
        /// False only when the selected calculation method value is 1; it is refreshed whenever
        /// SelectedCalculationMethod changes.
        /// </summary>
        public bool IsBetaAngleEnabled =>
            SelectedCalculationMethod != 1;

        /// <summary>
        /// Choice lists built once from configuration; the same instances are passed to the
        /// calculator as reference data and used to turn codes into labels and labels back into
        /// codes.
        /// </summary>
        public IReadOnlyList<LashingChoice> CalculationMethods { get; }
        public IReadOnlyList<LashingChoice> VerticalPositions { get; }
        public IReadOnlyList<LashingChoice> LongitudinalPositions { get; }
        public IReadOnlyList<LashingChoice> TransverseDirections { get; }
        public IReadOnlyList<LashingChoice> LongitudinalDirections { get; }
        /// <summary>
        /// One row per configured default lashing, in configuration order; the row count is fixed
        /// for the life of the view model.
        /// </summary>
        public IReadOnlyList<LashingInputRowViewModel> Lashings { get; }

        /// <summary>
        /// Each command calls one private method of this class and has no can-execute condition;
        /// cargo checks happen inside the methods.
        /// </summary>
        public ICommand SyncInfoCommand { get; }
        public ICommand UpdateLayoutCommand { get; }
        public ICommand CreateLayoutCommand { get; }
        public ICommand RefreshViewsCommand { get; }
        public ICommand SelectCargoCommand { get; }

        /// <summary>
        /// Order matters here: the choice lists must exist before CreateReferenceData builds the
        /// calculator, and the calculator must exist before LoadInitialInputs ends with
        /// Recalculate.
        /// </summary>
        public LashingReportViewModel(RhinoDoc doc)
        {
            _rhinoDoc = doc;
            _lashingLayoutService = new LashingLayoutService(doc);
            _configuration = LashingReportConfigProvider.Get();
            CalculationMethods = CreateChoices(_configuration.CalculationMethods);
            VerticalPositions = CreateChoices(_configuration.VerticalPositions);
            LongitudinalPositions = CreateChoices(_configuration.LongitudinalPositions);
            TransverseDirections = CreateChoices(_configuration.TransverseDirections);
            LongitudinalDirections = CreateChoices(_configuration.LongitudinalDirections);
            SyncInfoCommand = new RelayCommand(SyncInfo);
            UpdateLayoutCommand = new RelayCommand(UpdateLayout);
            RefreshViewsCommand = new RelayCommand(RefreshViews);
            CreateLayoutCommand = new RelayCommand(CreateLayout);
            SelectCargoCommand = new RelayCommand(SelectCargo);
            // Rows are created from the default lashing numbers, so Lashings and
            // _configuration.Defaults.Lashings have the same count and order, which
            // ApplyDefaultLashings relies on.
            Lashings = _configuration.Defaults.Lashings
                .Select(lashing => new LashingInputRowViewModel(lashing.Number))
                .ToArray();

            _calculator = new LashingReportCalculator(CreateReferenceData());

            // Handlers are attached before the defaults are loaded; LoadInitialInputs sets
            // _isUpdating, so those writes do not each trigger a calculation.
            foreach (var input in new[]
            {
                Lpp,
                Beam,
                Speed,
                Gm,
                CargoMass,
                Friction,
                WindExposedAreaTransverse,
                WindExposedAreaLongitudinal,
                SeaExposedAreaTransverse,
                SeaExposedAreaLongitudinal,
                TippingLeverArm,
                StabilityLeverArm
            })
            {
                input.PropertyChanged += OnNumericInputChanged;
            }

            foreach (var lashing in Lashings)
            {
                lashing.Changed += OnLashingChanged;
            }

            LoadInitialInputs();
        }

        /// <summary>
        /// Only changes to Input or Value lead to a recalculation; notifications for any other
        /// NumericInput property are ignored.
        /// </summary>
        private void OnNumericInputChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NumericInput.Input) &&
                e.PropertyName != nameof(NumericInput.Value))
                return;

            RequestRecalculation();
        }

        private void OnLashingChanged()
        {
            RequestRecalculation();
        }

        /// <summary>
        /// Single entry point for change-driven recalculation; it does nothing during a batch, and
        /// the batch owner recalculates afterwards.
        /// </summary>
        private void RequestRecalculation()
        {
            if (_isUpdating)
                return;

            Recalculate();
        }

        /// <summary>
        /// Fills all fields from configuration and the document in one batch, then calculates once;
        /// without the flag each of the many field writes would run the calculator.
        /// </summary>
        private void LoadInitialInputs()
        {
            var defaults = _configuration.Defaults;

            _isUpdating = true;
            try
            {
                ReloadVesselInputs(defaults);
                ApplyCargoInputs(defaults);

                ApplyDefaultSelections(defaults);

                ApplyDefaultLashings(defaults);
            }
            finally
            {
                _isUpdating = false;
            }

            Recalculate();
        }

        private void ReloadVesselInputs(LashingDefaultConfig defaults)
        {
            ApplyVesselInputs(defaults, ReadVesselDocumentData());
        }

        /// <summary>
        /// Vessel type, Lpp, beam and speed come from document-level keys, and GM comes from the
        /// first vessel block instance that carries all of the vessel keys.
        /// </summary>
        private VesselDocumentData ReadVesselDocumentData()
        {
            // With no document, the type's default value is returned and no document lookups are
            // made.
            if (_rhinoDoc == null)
                return default;

            var vesselBlock = _rhinoDoc
                .FindBlockMatchAllKeys(
                    BlockSelectionUtils.VesselKeys,
                    Utilities.SelectionUtils.Enums.SearchScope.InstanceOnly)
                .FirstOrDefault();

            return new VesselDocumentData(
                DocumentUtils.GetDocumentKeyValue(_rhinoDoc, "Ship_Type"),
                DocumentUtils.GetDocumentDoubleValue(_rhinoDoc, "Ship_Lpp"),
                DocumentUtils.GetDocumentDoubleValue(_rhinoDoc, "Ship_Beam"),
                DocumentUtils.GetDocumentDoubleValue(_rhinoDoc, "Ship_Speed"),
                RhinoObjectUtils.GetDouble(vesselBlock, "gm"));
        }

        /// <summary>
        /// Document values win only when they are usable: a blank name or a number of 0 or less
        /// falls back to the configured default. For example, a document Lpp of 0 gives the
        /// configured Lpp. VesselId always comes from the defaults.
        /// </summary>
        private void ApplyVesselInputs(LashingDefaultConfig defaults, VesselDocumentData vesselData)
        {
            VesselName = ChooseText(vesselData.Name, defaults.VesselName);
            VesselId = defaults.VesselId;
            SetNumericInput(Lpp, ChooseValue(vesselData.Lpp, defaults.Lpp));
            SetNumericInput(Beam, ChooseValue(vesselData.Beam, defaults.Beam));
            SetNumericInput(Speed, ChooseValue(vesselData.Speed, defaults.Speed));
            SetNumericInput(Gm, ChooseValue(vesselData.Gm, defaults.Gm));
        }

        private void ApplyCargoInputs(LashingDefaultConfig defaults)
        {
            CargoName = defaults.CargoName;
            SetNumericInput(CargoMass, defaults.CargoMass);
            SetNumericInput(Friction, defaults.Friction);
            SetNumericInput(WindExposedAreaTransverse, defaults.WindExposedAreaTransverse);
            SetNumericInput(WindExposedAreaLongitudinal, defaults.WindExposedAreaLongitudinal);
            SetNumericInput(SeaExposedAreaTransverse, defaults.SeaExposedAreaTransverse);
            SetNumericInput(SeaExposedAreaLongitudinal, defaults.SeaExposedAreaLongitudinal);
            SetNumericInput(TippingLeverArm, defaults.TippingLeverArm);
            SetNumericInput(StabilityLeverArm, defaults.StabilityLeverArm);
        }

        /// <summary>
        /// These go through the public setters, so they would recalculate if this ran outside a
        /// batch.
        /// </summary>
        private void ApplyDefaultSelections(LashingDefaultConfig defaults)
        {
            SelectedCalculationMethod = defaults.SelectedCalculationMethod;
            SelectedVerticalPosition = defaults.SelectedVerticalPosition;
            SelectedLongitudinalPosition = defaults.SelectedLongitudinalPosition;
        }

        /// <summary>
        /// Indexes both lists with the same index; this holds because the rows were created from
        /// defaults.Lashings.
        /// </summary>
        private void ApplyDefaultLashings(LashingDefaultConfig defaults)
        {
            for (int index = 0; index < Lashings.Count; index++)
            {
                ApplyConfiguredLashing(Lashings[index], defaults.Lashings[index]);
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only text falls back, so "  " gives the fallback.
        /// </summary>
        private static string ChooseText(string? value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Only strictly positive values are kept; 0 and negatives both give the fallback.
        /// </summary>
        private static double ChooseValue(double value, double fallback)
        {
            return value > 0 ? value : fallback;
        }

        private static void ApplyConfiguredLashing(
            LashingInputRowViewModel lashing,
            LashingInputDefaultConfig configuration)
        {
            SetNumericInput(lashing.MaxSecuringLoad, configuration.MaxSecuringLoad);
            SetNumericInput(lashing.VerticalAngle, configuration.VerticalAngle);
            SetNumericInput(lashing.HorizontalAngle, configuration.HorizontalAngle);
            SetNumericInput(lashing.HorizontalDistance, configuration.HorizontalDistance);
            lashing.TransverseDirectionCode = configuration.TransverseDirectionCode;
            lashing.LongitudinalDirectionCode = configuration.LongitudinalDirectionCode;
        }

        /// <summary>
        /// Copies the configured acceleration tables and position corrections into arrays, with the
        /// transverse table as an array of row arrays, so the calculator gets materialized lists
        /// rather than configuration collections.
        /// </summary>
        private LashingReportReferenceData CreateReferenceData()
        {
            return new LashingReportReferenceData
            {
                CalculationMethods = CalculationMethods,
                VerticalPositions = VerticalPositions,
                LongitudinalPositions = LongitudinalPositions,
                TransverseDirections = TransverseDirections,
                LongitudinalDirections = LongitudinalDirections,
                BaseTransverseAccelerations = _configuration.BaseTransverseAccelerations
                    .Select(row => (IReadOnlyList<double>)row.ToArray())
                    .ToArray(),
                BaseLongitudinalAccelerations = _configuration.BaseLongitudinalAccelerations.ToArray(),
                BaseVerticalAccelerations = _configuration.BaseVerticalAccelerations.ToArray(),
                PositionCorrections = _configuration.PositionCorrections
                    .Select(correction => new PositionCorrectionDefinition(
                        correction.Factor,
                        correction.Exponent,
                        correction.Anchors))
                    .ToArray()
            };
        }

        /// <summary>
        /// Calculation method codes go through LashingCodeMapper, while the vertical and
        /// longitudinal positions are passed as raw integers. Numeric fields read as 0 when their
        /// value is null.
        /// </summary>
        private LashingReportInput CreateCalculationInput()
        {
            return new LashingReportInput
            {
                SelectedCalculationMethod =
                    LashingCodeMapper.ToCalculationMethod(SelectedCalculationMethod),
                SelectedVerticalPosition = SelectedVerticalPosition,
                SelectedLongitudinalPosition = SelectedLongitudinalPosition,
                Lpp = GetInputValue(Lpp),
                Beam = GetInputValue(Beam),
                Speed = GetInputValue(Speed),
                Gm = GetInputValue(Gm),
                CargoMass = GetInputValue(CargoMass),
                Friction = GetInputValue(Friction),
                WindExposedAreaTransverse = GetInputValue(WindExposedAreaTransverse),
                WindExposedAreaLongitudinal = GetInputValue(WindExposedAreaLongitudinal),
                SeaExposedAreaTransverse = GetInputValue(SeaExposedAreaTransverse),
                SeaExposedAreaLongitudinal = GetInputValue(SeaExposedAreaLongitudinal),
                TippingLeverArm = GetInputValue(TippingLeverArm),
                StabilityLeverArm = GetInputValue(StabilityLeverArm),
                Lashings = MapLashings()
            };
        }

        /// <summary>
        /// Keeps row order, so result index i matches Lashings[i].
        /// </summary>
        private LashingInputData[] MapLashings()
        {
            var result = new LashingInputData[Lashings.Count];
            for (int index = 0; index < Lashings.Count; index++)
            {
                result[index] = MapLashing(Lashings[index]);
            }

            return result;
        }

        /// <summary>
        /// Direction codes from the row are converted by LashingCodeMapper; the numeric fields use
        /// the same null-to-0 rule as the vessel inputs.
        /// </summary>
        private static LashingInputData MapLashing(LashingInputRowViewModel lashing)
        {
            return new LashingInputData
            {
                Number = lashing.Number,
                MaxSecuringLoad = GetInputValue(lashing.MaxSecuringLoad),
                VerticalAngle = GetInputValue(lashing.VerticalAngle),
                HorizontalAngle = GetInputValue(lashing.HorizontalAngle),
                HorizontalDistance = GetInputValue(lashing.HorizontalDistance),
                TransverseDirection =
                    LashingCodeMapper.ToTransverseDirection(lashing.TransverseDirectionCode),
                LongitudinalDirection =
                    LashingCodeMapper.ToLongitudinalDirection(lashing.LongitudinalDirectionCode)
            };
        }

        /// <summary>
        /// Materialized with ToArray so that each list is built once and later lookups do not rerun
        /// the projection.
        /// </summary>
        private static IReadOnlyList<LashingChoice> CreateChoices(
            IEnumerable<LashingChoiceConfig> choices)
        {
            return choices
                .Select(choice => new LashingChoice(choice.Value, choice.Label))
                .ToArray();
        }

        /// <summary>
        /// Writes text rather than a number, so the view and the change handlers see the same path
        /// as user typing. Invariant culture keeps '.' as the decimal separator; 12.34567 becomes
        /// "12.346", 5 becomes "5", and null clears the field.
        /// </summary>
        private static void SetNumericInput(NumericInput input, double? value)
        {
            input.Input = value.HasValue
                ? value.Value.ToString("0.###", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Replaces Snapshot with a new result built from the current field values; the setter
        /// notifies the view only when the snapshot differs.
        /// </summary>
        private void Recalculate()
        {
            Snapshot = _calculator.Calculate(CreateCalculationInput());
        }

        /// <summary>
        /// Builds the map that UpdateLayout sends to the layout. Keys are compared
        /// case-insensitively. Inputs use "0.###", forces, moments and capacities are rounded to
        /// whole numbers with "0" (1234.7 becomes "1235"), and accelerations use two decimals (2.5
        /// becomes "2.50").
        /// </summary>
        private IReadOnlyDictionary<string, string> CreateLayoutData()
        {
            Dictionary<string, string> data = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Input.Vessel.Type"] = NormalizeText(VesselName),
                ["Input.Vessel.Lpp"] = FormatNumber(GetInputValue(Lpp)),
                ["Input.Vessel.Beam"] = FormatNumber(GetInputValue(Beam)),
                ["Input.Vessel.Speed"] = FormatNumber(GetInputValue(Speed)),
                ["Input.Vessel.Gm"] = FormatNumber(GetInputValue(Gm)),
                ["Input.Cargo.Name"] = NormalizeText(CargoName),
                ["Input.Cargo.Mass"] = FormatNumber(GetInputValue(CargoMass)),
                ["Input.Cargo.Friction"] = FormatNumber(GetInputValue(Friction)),
                ["Input.Cargo.WindExposedAreaTransverse"] = FormatNumber(GetInputValue(WindExposedAreaTransverse)),
                ["Input.Cargo.WindExposedAreaLongitudinal"] = FormatNumber(GetInputValue(WindExposedAreaLongitudinal)),
                ["Input.Cargo.SeaExposedAreaTransverse"] = FormatNumber(GetInputValue(SeaExposedAreaTransverse)),
                ["Input.Cargo.SeaExposedAreaLongitudinal"] = FormatNumber(GetInputValue(SeaExposedAreaLongitudinal)),
                ["Input.Cargo.TippingLeverArm"] = FormatNumber(GetInputValue(TippingLeverArm)),
                ["Input.Cargo.StabilityLeverArm"] = FormatNumber(GetInputValue(StabilityLeverArm)),
                ["Input.Cargo.CalculationMethod"] =
                    GetChoiceLabel(CalculationMethods, SelectedCalculationMethod),
                ["Input.Cargo.VerticalPosition"] =
                    GetChoiceLabel(VerticalPositions, SelectedVerticalPosition),
                ["Input.Cargo.LongitudinalPosition"] =
                    GetChoiceLabel(LongitudinalPositions, SelectedLongitudinalPosition),
                ["Result.ActualTransverseForce"] =
                    FormatNumber(Snapshot.TransverseForce, "0"),
                ["Result.ActualLongitudinalForce"] =
                    FormatNumber(Snapshot.LongitudinalForce, "0"),
                ["Result.ActualTippingMoment"] =
                    FormatNumber(Snapshot.TippingMoment, "0"),
                ["Result.TransverseCapacityPort"] =
                    FormatNumber(Snapshot.TransverseCapacityPort, "0"),
                ["Result.TransverseCapacityPortStatus"] =
                    NormalizeText(Snapshot.TransverseCapacityPortStatus),
                ["Result.TransverseCapacityStarboard"] =
                    FormatNumber(Snapshot.TransverseCapacityStarboard, "0"),
                ["Result.TransverseCapacityStarboardStatus"] =
                    NormalizeText(Snapshot.TransverseCapacityStarboardStatus),
                ["Result.LongitudinalCapacityForward"] =
                    FormatNumber(Snapshot.LongitudinalCapacityForward, "0"),
                ["Result.LongitudinalCapacityForwardStatus"] =
                    NormalizeText(Snapshot.LongitudinalCapacityForwardStatus),
                ["Result.LongitudinalCapacityAft"] =
                    FormatNumber(Snapshot.LongitudinalCapacityAft, "0"),
                ["Result.LongitudinalCapacityAftStatus"] =
                    NormalizeText(Snapshot.LongitudinalCapacityAftStatus),
                ["Result.TippingCapacityPort"] =
                    FormatNumber(Snapshot.TippingCapacityPort, "0"),
                ["Result.TippingCapacityPortStatus"] =
                    NormalizeText(Snapshot.TippingCapacityPortStatus),
                ["Result.TippingCapacityStarboard"] =
                    FormatNumber(Snapshot.TippingCapacityStarboard, "0"),
                ["Result.TippingCapacityStarboardStatus"] =
                    NormalizeText(Snapshot.TippingCapacityStarboardStatus),
                ["Result.TransverseAcceleration"] =
                    FormatNumber(Snapshot.TransverseAcceleration, "0.00"),
                ["Result.VerticalAcceleration"] =
                    FormatNumber(Snapshot.VerticalAcceleration, "0.00"),
                ["Result.LongitudinalAcceleration"] =
                    FormatNumber(Snapshot.LongitudinalAcceleration, "0.00"),
                ["Result.WarningMessage"] = Snapshot.Messages.Count == 0
                    ? "   "
                    : string.Join("\n", Snapshot.Messages)
            };

            // Per-lashing keys are built from each row's Number; indexer assignment means a
            // repeated key replaces the earlier value instead of throwing.
            foreach (LashingInputRowViewModel lashing in Lashings)
            {
                data[LashingLayoutFields.LashingMaxSecuringLoad(lashing.Number)] =
                    FormatNumber(GetInputValue(lashing.MaxSecuringLoad));
                data[LashingLayoutFields.LashingVerticalAngle(lashing.Number)] =
                    FormatNumber(GetInputValue(lashing.VerticalAngle));
                data[LashingLayoutFields.LashingHorizontalAngle(lashing.Number)] =
                    FormatNumber(GetInputValue(lashing.HorizontalAngle));
                data[LashingLayoutFields.LashingHorizontalDistance(lashing.Number)] =
                    FormatNumber(GetInputValue(lashing.HorizontalDistance));
                // Direction codes are written as their labels, and a code with no matching choice
                // gives an empty string.
                data[LashingLayoutFields.LashingTransverseDirection(lashing.Number)] =
                    GetChoiceLabel(TransverseDirections, lashing.TransverseDirectionCode);
                data[LashingLayoutFields.LashingLongitudinalDirection(lashing.Number)] =
                    GetChoiceLabel(LongitudinalDirections, lashing.LongitudinalDirectionCode);
            }

            return data;
        }

        /// <summary>
        /// Does nothing unless the selected cargo still resolves. Inside one batch it rereads
        /// vessel data, copies cargo name and weight, runs the lashing angle script and then reads
        /// the cargo's lashing data, so that the script has run before the read. One recalculation
        /// follows.
        /// </summary>
        private void SyncInfo()
        {
            if (!IsValidCargoSelected(out InstanceObject? instanceCargo))
                return;

            _isUpdating = true;
            try
            {
                ReloadVesselInputs(_configuration.Defaults);
                ApplySelectedCargoInputs();
                RecalculateLashingAngles();
                SyncLashingInputsFromCargo(instanceCargo!);
            }
            finally
            {
                _isUpdating = false;
            }

            Recalculate();
        }

        /// <summary>
        /// Runs the addLashAngle command in this document through RhinoApp.RunScript without echo.
        /// A false result is only logged, and SyncInfo carries on with the lashing data as it is.
        /// </summary>
        private void RecalculateLashingAngles()
        {
            if (!RhinoApp.RunScript(_rhinoDoc.RuntimeSerialNumber, "addLashAngle Enter", false))
            {
                Logger.Error("Calculation of lashing angles fails!");
            }
        }

            /// <summary>
            /// SelectedCargo is known to be non-null here, because SyncInfo calls this only after
            /// IsValidCargoSelected has succeeded.
            /// </summary>
            private void ApplySelectedCargoInputs()
            {
                CargoName = SelectedCargo!.Items;
                SetNumericInput(CargoMass, SelectedCargo.Weight);
            }

        /// <summary>
        /// Copies as many cargo lashing records as there are rows and clears the rest. For example,
        /// 2 records with 4 rows fill rows 0 and 1 and reset rows 2 and 3; 5 records with 4 rows
        /// fill all 4 rows and show a warning.
        /// </summary>
        private void SyncLashingInputsFromCargo(InstanceObject cargo)
        {
            IReadOnlyList<SyncedLashingData> lashingDataCollection =
                CargoUtilities.GetCargoLashingData(cargo);
            int syncCount = Math.Min(lashingDataCollection.Count, Lashings.Count);

            for (int index = 0; index < syncCount; index++)
            {
                ApplySyncedLashingInput(Lashings[index], lashingDataCollection[index]);
            }

            // Runs before the message checks, so extra rows are cleared in every case, including
            // when nothing was found (syncCount 0 clears all rows).
            ResetLashingInputsFromIndex(syncCount);

            // The no-data case is only logged; unlike the other two outcomes it shows no popup.
            if (syncCount == 0)
            {
                Logger.Info(
                    $"No lashing chain were found inside cargo '{SelectedCargo!.Items}'. All lashing inputs were reset!");
                return;
            }

            if (lashingDataCollection.Count > syncCount)
            {
                string warningMessage =
                    $"Found {lashingDataCollection.Count} lashing chains in cargo '{SelectedCargo!.Items}', but only able to synced the first {syncCount} lashing chains!";
                Logger.Warn(warningMessage);
                PopupUtils.ShowWarning(warningMessage);
                return;
            }

            string infoMessage =
                $"Synced {syncCount} lashing chain(s) from cargo '{SelectedCargo!.Items}' into lashing input!";
            Logger.Info(infoMessage);
            PopupUtils.ShowInfo(infoMessage);
        }

        /// <summary>
        /// Numeric values are always overwritten. Direction labels are matched case-insensitively
        /// against the choice labels, and a blank or unknown label leaves the row's current code
        /// unchanged.
        /// </summary>
        private void ApplySyncedLashingInput(
            LashingInputRowViewModel lashing,
            SyncedLashingData lashingData)
        {
            SetNumericInput(lashing.MaxSecuringLoad, lashingData.MaxLoadCapacity);
            SetNumericInput(lashing.VerticalAngle, lashingData.Alpha);
            SetNumericInput(lashing.HorizontalAngle, lashingData.Beta);
            SetNumericInput(lashing.HorizontalDistance, lashingData.Distance);

            int? transverseDirectionCode =
                GetChoiceValue(TransverseDirections, lashingData.TransverseDirection);
            if (transverseDirectionCode.HasValue)
                lashing.TransverseDirectionCode = transverseDirectionCode.Value;

            int? longitudinalDirectionCode =
                GetChoiceValue(LongitudinalDirections, lashingData.LongitudinalDirection);
            if (longitudinalDirectionCode.HasValue)
                lashing.LongitudinalDirectionCode = longitudinalDirectionCode.Value;
        }

        /// <summary>
        /// Clears every row from startIndex onward: numeric fields become empty and both direction
        /// codes are set to 1. A startIndex at or beyond the row count does nothing.
        /// </summary>
        private void ResetLashingInputsFromIndex(int startIndex)
        {
            for (int index = startIndex; index < Lashings.Count; index++)
            {
                LashingInputRowViewModel lashing = Lashings[index];
                SetNumericInput(lashing.MaxSecuringLoad, null);
                SetNumericInput(lashing.VerticalAngle, null);
                SetNumericInput(lashing.HorizontalAngle, null);
                SetNumericInput(lashing.HorizontalDistance, null);
                lashing.TransverseDirectionCode = 1;
                lashing.LongitudinalDirectionCode = 1;
            }
        }

        /// <summary>
        /// Sends the current Snapshot without recalculating first; the change handlers keep it up
        /// to date with the fields.
        /// </summary>
        private void UpdateLayout()
        {
            if (!IsValidCargoSelected(out InstanceObject? instanceCargo))
                return;

            _lashingLayoutService.UpdateLayoutData(instanceCargo!, CreateLayoutData());
        }

        private void CreateLayout()
        {
            if (!IsValidCargoSelected(out InstanceObject? instanceCargo))
                return;

            _lashingLayoutService.CreateLayout(instanceCargo!);
        }

        private void RefreshViews()
        {
            if (!IsValidCargoSelected(out InstanceObject? instanceCargo))
                return;

            _lashingLayoutService.RefreshLayoutViews(instanceCargo!);
        }

        /// <summary>
        /// A null input or a null Value reads as 0, so empty fields go into the calculation as 0
        /// and into the layout as "0".
        /// </summary>
        private static double GetInputValue(NumericInput input)
        {
            return input?.Value ?? 0;
        }

        /// <summary>
        /// Accepts the pick only when the selection command succeeds and returns at most one block
        /// carrying a mass key; otherwise it warns and keeps the previous selection.
        /// </summary>
        private void SelectCargo()
        {
            if (CommandUtils.GetBlocksWithAnyUserTextKey(
                    _rhinoDoc,
                    BlockSelectionUtils.AnyMassBlockKeys,
                    Utilities.SelectionUtils.Enums.SearchScope.InstanceOnly,
                    out List<ObjRef> cargoRefs,
                    "Please select Cargo") != Result.Success ||
                cargoRefs.Count > 1)
            {
                Logger.Warn("Select one cargo object only!");
                return;
            }

            // If reading cargo data throws, the error is logged and SelectedCargo keeps its
            // previous value.
            try
            {
                SelectedCargo = CargoUtilities.GetCargoData(_rhinoDoc, cargoRefs.First().Object());
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to select cargo!", exception);
            }
        }
        /// <summary>
        /// Three checks in order: a cargo is selected, its Id still finds an InstanceObject in the
        /// document, and GetCargoData still succeeds for it. Only the second check clears the
        /// selection; the cargo data result is thrown away and serves only as a check.
        /// </summary>
        private bool IsValidCargoSelected(out InstanceObject? instanceCargo)
        {
            instanceCargo = null;

            if (_selectedCargo == null)
            {
                Logger.Warn("Please select one cargo in lashing screen first.");
                return false;
            }

            instanceCargo = _rhinoDoc.Objects.Find(_selectedCargo.Id) as InstanceObject;
            if (instanceCargo== null)
            {
                Logger.Warn("Selected cargo no longer exists in document.");
                SelectedCargo = null;
                return false;
            }

            try
            {
                CargoUtilities.GetCargoData(_rhinoDoc, instanceCargo!);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error($"Invalid selected cargo id {instanceCargo.Id}!", exception);
                return false;
            }
        }

        /// <summary>
        /// Invariant formatting with a default of up to three decimals and no trailing zeros; 3.10
        /// becomes "3.1".
        /// </summary>
        private static string FormatNumber(double value, string format = "0.###")
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the label of the first choice whose Value matches, or an empty string when none
        /// matches.
        /// </summary>
        private static string GetChoiceLabel(
            IReadOnlyList<LashingChoice> choices,
            int value)
        {
            return choices.FirstOrDefault(choice => choice.Value == value)?.Label ?? string.Empty;
        }

        /// <summary>
        /// Reverse of GetChoiceLabel: a blank label or a label with no case-insensitive match gives
        /// null, which callers treat as "leave unchanged".
        /// </summary>
        private static int? GetChoiceValue(
            IReadOnlyList<LashingChoice> choices,
            string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return null;

            return choices.FirstOrDefault(choice =>
                string.Equals(choice.Label, label, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        /// <summary>
        /// Trims surrounding whitespace and turns null into an empty string, so layout values are
        /// never null.
        /// </summary>
        private static string NormalizeText(string? value)
        {
            return value?.Trim() ?? string.Empty;
        }
    }
}
