/*
 * Backs a WPF dialog that sets up and runs cargo-lashing steps on selected tower sections in a
 * Rhino document. Bound properties hold the lashing count, the HEB and stopper profiles with their
 * quantities, and the two chain quantities, and each setter re-checks which Apply commands may
 * run. Each Apply action validates its own inputs. ExecuteWorkflow then builds a context from the
 * document, the lashing layers and the current tower ids, stores the step's settings as named
 * state and runs the matching workflow. The tower id list is shared state: each run that gets as
 * far as the workflow replaces it with the ids that workflow reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LanriLor.Config;
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Layer;
using LanriLor.Models.Lashing;
using LanriLor.Utilities;
using LanriLor.Workflows.Lashing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace LanriLor.UI.ViewModels;

public sealed class LashingDesignViewModel : ModelBase
{
    private const string EmptySelectionMessage = "No tower section selected.";
    private const string MissingSelectionMessage = "Please select at least one tower section first.";
    private const string MissingLayerMessage = "Lashing layers are missing on document.";
    private const string MissingDocMessage = "No active Rhino document.";

    /// <summary>
    /// Fixed choices exposed to the view through the list properties below. Chain values are
    /// checked against SupportedChainQuantities by membership, while HEB and stopper values are
    /// checked by range in code.
    /// </summary>
    private static readonly IReadOnlyList<int> SupportedLashingNumbers = new[] { 0, 2, 4 };
    private static readonly IReadOnlyList<int> SupportedHebQuantities = new[] { 0, 2, 3, 4, 5, 6, 7, 8, 9 };
    private static readonly IReadOnlyList<int> SupportedStopperQuantities = new[] { 0, 3, 4, 5, 6, 7, 8, 9 };
    private static readonly IReadOnlyList<int> SupportedChainQuantities = new[] { 0, 2, 4, 6, 8 };

    private readonly RhinoDoc _doc;
    /// <summary>
    /// Working selection, with duplicates and Guid.Empty removed. ExecuteWorkflow clears and
    /// refills it in place after each run, so only the reference is readonly.
    /// </summary>
    private readonly List<Guid> _selectedTowerIds;

    private int _selectedLashingNumber = SupportedLashingNumbers[0];
    private HebOptionItem? _selectedHebOption;
    private int _selectedHebQuantity;
    private StopperOptionItem? _selectedStopperOption;
    private int _selectedStopperQuantity;
    private int _selectedSlidingChainQuantity;
    private int _selectedTippingChainQuantity;
    /// <summary>
    /// Placeholder text only; the constructor replaces both fields with the summary built from the
    /// filtered ids.
    /// </summary>
    private string _selectionSummary = EmptySelectionMessage;
    private string _statusText = EmptySelectionMessage;

    public ICommand ApplyLashingCommand { get; }
    public ICommand ApplyHebCommand { get; }
    public ICommand ApplyStopperCommand { get; }
    public ICommand ApplyChainCommand { get; }
    public ICommand CloseCommand { get; }

    public IReadOnlyList<int> LashingNumbers { get; } = SupportedLashingNumbers;
    public IReadOnlyList<int> HebQuantities { get; } = SupportedHebQuantities;
    public IReadOnlyList<int> StopperQuantities { get; } = SupportedStopperQuantities;
    public IReadOnlyList<int> ChainQuantities { get; } = SupportedChainQuantities;

    public LashingDesignViewModel(RhinoDoc? doc, IEnumerable<Guid>? selectedTowerIds)
    {
        // A null doc falls back to the active document. If neither exists, _doc stays null, and
        // the null checks in CanApplyLashing and TryCreateContext keep every Apply action from
        // running.
        _doc = doc ?? RhinoDoc.ActiveDoc;
        // Example: ids {A, Guid.Empty, A, B} become [A, B], so the summary reads "Selected 2 tower
        // section(s)."
        _selectedTowerIds = selectedTowerIds?.Where(id => id != Guid.Empty).Distinct().ToList() ?? new List<Guid>();

        ApplyLashingCommand = new RelayCommand(ApplyCreateLashingPoints, CanApplyLashing);
        ApplyHebCommand = new RelayCommand(ApplyInsertHeb, CanApplyHeb);
        ApplyStopperCommand = new RelayCommand(ApplyInsertStopper, CanApplyStopper);
        ApplyChainCommand = new RelayCommand(ApplyInsertChains, CanApplyChain);
        // Written out in full because both System.Windows and Eto.Forms are imported and each has
        // a Window type. Any other parameter makes the command do nothing.
        CloseCommand = new RelayCommand<object>(parameter =>
        {
            if (parameter is System.Windows.Window window)
            {
                window.Close();
            }
        });

        HebOptions = HebOptionsConfigProvider.Get();
        // Assigned to the field, bypassing the setter, so the view starts on the option marked
        // IsNone when there is one, or else on the first entry. An empty options list would make
        // that index throw.
        _selectedHebOption = HebOptions.FirstOrDefault(option => option.IsNone) ?? HebOptions[0];
        StopperOptions = StopperOptionsConfigProvider.Get();
        _selectedStopperOption = StopperOptions.FirstOrDefault(option => option.IsNone) ?? StopperOptions[0];

        _selectionSummary = BuildSelectionSummary(_selectedTowerIds.Count);
        _statusText = _selectionSummary;
        // Runs after all four Apply commands exist, so the first refresh covers every one of them.
        UpdateCommandState();
    }

    public IReadOnlyList<HebOptionItem> HebOptions { get; }
    public IReadOnlyList<StopperOptionItem> StopperOptions { get; }

    public int SelectedLashingNumber
    {
        get => _selectedLashingNumber;
        set
        {
            // SetProperty returns false when the value did not change; returning early avoids a
            // redundant command refresh.
            if (!SetProperty(ref _selectedLashingNumber, value))
            {
                return;
            }

            UpdateCommandState();
        }
    }

    public HebOptionItem? SelectedHebOption
    {
        get => _selectedHebOption;
        set
        {
            if (!SetProperty(ref _selectedHebOption, value))
            {
                return;
            }

            // Choosing the none option forces the quantity back to 0 through its own setter.
            // Example: none with quantity 4 becomes none with 0, which CanApplyHeb accepts as a
            // clear request.
            if (_selectedHebOption?.IsNone == true && SelectedHebQuantity > 0)
            {
                SelectedHebQuantity = 0;
            }

            // IsHebInputEnabled is computed, so its change is announced by hand whenever the
            // option changes.
            OnPropertyChanged(nameof(IsHebInputEnabled));
            UpdateCommandState();
        }
    }

    public int SelectedHebQuantity
    {
        get => _selectedHebQuantity;
        set
        {
            if (!SetProperty(ref _selectedHebQuantity, value))
            {
                return;
            }

            UpdateCommandState();
        }
    }

    public bool IsHebInputEnabled => SelectedHebOption != null && !SelectedHebOption.IsNone;

    public StopperOptionItem? SelectedStopperOption
    {
        get => _selectedStopperOption;
        set
        {
            if (!SetProperty(ref _selectedStopperOption, value))
            {
                return;
            }

            // Same rule as for HEB: the none option resets any stopper quantity to 0 before the
            // enabled flag and the commands are refreshed.
            if (_selectedStopperOption?.IsNone == true && SelectedStopperQuantity > 0)
            {
                SelectedStopperQuantity = 0;
            }

            OnPropertyChanged(nameof(IsStopperInputEnabled));
            UpdateCommandState();
        }
    }

    public int SelectedStopperQuantity
    {
        get => _selectedStopperQuantity;
        set
        {
            if (!SetProperty(ref _selectedStopperQuantity, value))
            {
                return;
            }

            UpdateCommandState();
        }
    }

    public bool IsStopperInputEnabled => SelectedStopperOption != null && !SelectedStopperOption.IsNone;

    public int SelectedSlidingChainQuantity
    {
        get => _selectedSlidingChainQuantity;
        set
        {
            if (!SetProperty(ref _selectedSlidingChainQuantity, value))
            {
                return;
            }

            UpdateCommandState();
        }
    }

    public int SelectedTippingChainQuantity
    {
        get => _selectedTippingChainQuantity;
        set
        {
            if (!SetProperty(ref _selectedTippingChainQuantity, value))
            {
                return;
            }

            UpdateCommandState();
        }
    }

    public string SelectionSummary
    {
        get => _selectionSummary;
        // Private setter: only this class changes the summary, after construction and after each
        // workflow run.
        private set => SetProperty(ref _selectionSummary, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private void ApplyCreateLashingPoints()
    {
        ExecuteWorkflow(
            CargoLashingWorkflowKind.CreateLashingPoints,
            context =>
            {
                // No local validation: any value bound from LashingNumbers is passed under this
                // key, and CanApplyLashing only requires a document and a selection.
                context.SetState("SelectedLashingNumber", SelectedLashingNumber);
            },
            "CreateLashingPoints workflow is not configured.",
            "Create lashing points failed");
    }

    private void ApplyInsertHeb()
    {
        // Quantity 0 is a clear request. It runs even when the option is none or null and sends 0
        // per side along with that option.
        if (SelectedHebQuantity == 0)
        {
            ExecuteWorkflow(
                CargoLashingWorkflowKind.InsertHeb,
                context =>
                {
                    context.SetState("SelectedHebOption", SelectedHebOption);
                    context.SetState("SelectedHebQuantityPerSide", 0);
                },
                "InsertHeb workflow is not configured.",
                "Insert HEB failed");
            return;
        }

        // Repeats the rule in CanApplyHeb, so the action itself refuses a nonzero quantity without
        // a real profile and explains why in StatusText.
        if (SelectedHebOption == null || SelectedHebOption.IsNone || SelectedHebQuantity <= 0)
        {
            StatusText = "Select a HEB profile and quantity 2-9. Use 0 to clear HEB objects.";
            return;
        }

        ExecuteWorkflow(
            CargoLashingWorkflowKind.InsertHeb,
            context =>
            {
                context.SetState("SelectedHebOption", SelectedHebOption);
                context.SetState("SelectedHebQuantityPerSide", SelectedHebQuantity);
            },
            "InsertHeb workflow is not configured.",
            "Insert HEB failed");
    }

    private void ApplyInsertStopper()
    {
        if (SelectedStopperQuantity == 0)
        {
            ExecuteWorkflow(
                CargoLashingWorkflowKind.InsertStopper,
                context =>
                {
                    context.SetState("SelectedStopperOption", SelectedStopperOption);
                    context.SetState("SelectedStopperQuantityPerSide", 0);
                },
                "InsertStopper workflow is not configured.",
                "Insert stopper failed");
            return;
        }

        // Accepts only 3 to 9 per side with a real profile. Example: a real profile with quantity
        // 4 passes, and a none option with quantity 4 stops here.
        if (SelectedStopperOption == null || SelectedStopperOption.IsNone || SelectedStopperQuantity < 3 || SelectedStopperQuantity > 9)
        {
            StatusText = "Select a stopper profile and quantity 3-9. Use 0 to clear stopper objects.";
            return;
        }

        ExecuteWorkflow(
            CargoLashingWorkflowKind.InsertStopper,
            context =>
            {
                context.SetState("SelectedStopperOption", SelectedStopperOption);
                context.SetState("SelectedStopperQuantityPerSide", SelectedStopperQuantity);
            },
            "InsertStopper workflow is not configured.",
            "Insert stopper failed");
    }

    private void ApplyInsertChains()
    {
        // Both values must be members of {0,2,4,6,8}. Example: sliding 4 and tipping 0 pass, but a
        // tipping value of 3 would be rejected.
        if (!SupportedChainQuantities.Contains(SelectedSlidingChainQuantity) ||
            !SupportedChainQuantities.Contains(SelectedTippingChainQuantity))
        {
            StatusText = "Select sliding/tipping chain quantities from 0,2,4,6,8.";
            return;
        }

        ExecuteWorkflow(
            CargoLashingWorkflowKind.InsertChains,
            context =>
            {
                // Sliding goes under the ...X key and tipping under the ...I key; the workflow
                // reads these keys by name.
                context.SetState("SelectedChainQuantityX", SelectedSlidingChainQuantity);
                context.SetState("SelectedChainQuantityI", SelectedTippingChainQuantity);
            },
            "InsertChains workflow is not configured.",
            "Insert chains failed");
    }

    /// <summary>
    /// Shared runner for the Apply actions. When the context or the workflow cannot be created, it
    /// stops with a status message and leaves the selection untouched. Otherwise the caller writes
    /// its settings into the context just before the run.
    /// </summary>
    private void ExecuteWorkflow(
        CargoLashingWorkflowKind workflowKind,
        Action<CargoLashingWorkflowContext>? configureContext,
        string workflowNotConfiguredMessage,
        string failurePrefix)
    {
        if (!TryCreateContext(out var context))
        {
            return;
        }

        // The cargo type is always TowerSection here. A null result means no workflow is
        // registered for this kind.
        var workflow = CargoLashingWorkflowFactory.Create(CargoType.TowerSection, workflowKind);
        if (workflow == null)
        {
            StatusText = workflowNotConfiguredMessage;
            return;
        }

        configureContext?.Invoke(context);
        var execution = CargoLashingWorkflowRunner.Run(workflow, context);
        // Success shows the workflow's own message. A failure adds the prefix, for example "Insert
        // chains failed: " followed by the message.
        StatusText = execution.Success ? execution.Message : $"{failurePrefix}: {execution.Message}";

        // Replace the working selection with the ids the workflow reports as targets, after a
        // failure too: a step failing after the wrap step leaves the towers wrapped, under new ids.
        // This lets later steps act on what the previous step actually touched, and it can shrink
        // or empty the selection. An empty result disables every Apply command on the next
        // UpdateCommandState.
        _selectedTowerIds.Clear();
        _selectedTowerIds.AddRange(context.TargetCargoIds);
        SelectionSummary = BuildSelectionSummary(_selectedTowerIds.Count);
        // The view redraw and the command refresh happen only after a successful run; the
        // selection summary above is updated in both cases.
        if (!execution.Success)
        {
            return;
        }

        _doc.Views.Redraw();
        UpdateCommandState();
    }

    private bool TryCreateContext(out CargoLashingWorkflowContext context)
    {
        // null! satisfies the out parameter on the failure paths; the caller reads context only
        // when true is returned.
        context = null!;

        // The checks run in this order (document, selection, layers), so StatusText names the
        // first prerequisite that is missing.
        if (_doc == null)
        {
            StatusText = MissingDocMessage;
            return false;
        }

        if (_selectedTowerIds.Count == 0)
        {
            StatusText = MissingSelectionMessage;
            return false;
        }

        // The layer lookup can create lashing layers, so it runs only after the document and
        // selection checks pass.
        var layerContext = BuildLayerContext();
        if (layerContext == null)
        {
            StatusText = MissingLayerMessage;
            return false;
        }

        context = new CargoLashingWorkflowContext(_doc, layerContext, CargoType.TowerSection, _selectedTowerIds);
        return true;
    }

    /// <summary>
    /// Base predicate that the HEB, stopper and chain predicates also call first.
    /// </summary>
    private bool CanApplyLashing()
    {
        return _doc != null && _selectedTowerIds.Count > 0;
    }

    private bool CanApplyHeb()
    {
        if (!CanApplyLashing())
        {
            return false;
        }

        // Example: quantity 0 passes with any option, quantity 3 with a real profile passes, and
        // quantity 3 with the none option fails.
        return SelectedHebQuantity == 0 ||
               (SelectedHebOption != null && !SelectedHebOption.IsNone && SelectedHebQuantity > 0);
    }

    private bool CanApplyStopper()
    {
        if (!CanApplyLashing())
        {
            return false;
        }

        // Same shape as the HEB rule, but the nonzero range is 3 to 9 inclusive.
        return SelectedStopperQuantity == 0 ||
               (SelectedStopperOption != null &&
                !SelectedStopperOption.IsNone &&
                SelectedStopperQuantity >= 3 &&
                SelectedStopperQuantity <= 9);
    }

    private bool CanApplyChain()
    {
        return CanApplyLashing() &&
               SupportedChainQuantities.Contains(SelectedSlidingChainQuantity) &&
               SupportedChainQuantities.Contains(SelectedTippingChainQuantity);
    }

    /// <summary>
    /// Refreshes the four Apply commands through RelayCommand.UpdateCanExecute. CloseCommand has no
    /// predicate and is left out.
    /// </summary>
    private void UpdateCommandState()
    {
        if (ApplyLashingCommand is RelayCommand lashingCommand)
        {
            lashingCommand.UpdateCanExecute();
        }

        if (ApplyHebCommand is RelayCommand hebCommand)
        {
            hebCommand.UpdateCanExecute();
        }

        if (ApplyStopperCommand is RelayCommand stopperCommand)
        {
            stopperCommand.UpdateCanExecute();
        }

        if (ApplyChainCommand is RelayCommand chainCommand)
        {
            chainCommand.UpdateCanExecute();
        }
    }

    private static string BuildSelectionSummary(int count)
    {
        // Example: 3 gives "Selected 3 tower section(s)." and 0 gives the empty-selection message.
        return count > 0
            ? $"Selected {count} tower section(s)."
            : EmptySelectionMessage;
    }

    private LashingContext? BuildLayerContext()
    {
        if (_doc == null)
        {
            return null;
        }

        // The Cargo layer must already exist, while the two lashing sublayers are looked up with
        // createIfMissing set. A null from any lookup makes TryCreateContext report
        // MissingLayerMessage.
        var cargoLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo", createIfMissing: false);
        var lashingSystemLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo::Lashing", createIfMissing: true);
        var lashLinesLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo::Lashing::Line", createIfMissing: true);

        if (cargoLayer == null || lashingSystemLayer == null || lashLinesLayer == null)
        {
            return null;
        }

        // The builder receives only the three layer indices; the workflows get them through the
        // LashingContext.
        return new LashingContextBuilder()
            .WithCargoLayer(cargoLayer.Index)
            .WithLashingSystem(lashingSystemLayer.Index)
            .WithLashLines(lashLinesLayer.Index)
            .Build();
    }
}
