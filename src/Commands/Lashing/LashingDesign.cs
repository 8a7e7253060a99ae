using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Constants;
using LanriLor.UI.Services;
using LanriLor.UI.ViewModels;
using LanriLor.UI.Views;
using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
namespace LanriLor.Commands.Lashing;

/// <summary>
/// Represents a command to manage and interact with lashing design workflows within a Rhino document.
/// </summary>
/// <remarks>
/// This command opens the lashing design view for the selected tower section cargo and ensures only one instance
/// of the lashing design view is active at a time; running it again activates the open view.
/// </remarks>
public sealed class LashingDesign : Command
{
    /*************************************************/
    // Attributes
    /*************************************************/
    private static LashingDesignView _activeView;

    public override string EnglishName => "br_LashingDesign";

    /*************************************************/
    // Functions
    /*************************************************/
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Check if there is already an active view from this command
        if (_activeView is {IsVisible: true})
        {
            _activeView.Activate();
            return Result.Success;
        }

        // Select all cargo parts for the design
        var selectRes = SelectTowerSections(doc, out var towerIds);
        if (selectRes != Result.Success)
            return selectRes;

        // Open new view
        var viewModel = new LashingDesignViewModel(doc, towerIds);
        var view = new LashingDesignView(viewModel);
        // Clearing the static reference on close lets the next run open a fresh view.
        view.Closed += (_, _) => { _activeView = null; };
        DialogPositionService.Prepare(view, DialogPlacement.CenterOnMouseScreen, null, true);
        // Held statically so a later run activates this window instead of opening a second one.
        _activeView = view;
        _activeView.Show();

        return Result.Success;
    }

    private static Result SelectTowerSections(RhinoDoc doc, out IReadOnlyList<Guid> selectedTowerIds)
    {
        selectedTowerIds = [];

        // Select mass block objects
        var res = CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var objRefs,
                                                           "Please select tower section cargo");
        if (res != Result.Success)
            return res;

        // A successful pick with nothing selected is still treated as a cancel.
        if (objRefs == null || objRefs.Count < 1)
            return Result.Cancel;

        // Collect the selected tower ids
        selectedTowerIds = objRefs.Select(item => item.ObjectId).ToList();

        return Result.Success;
    }
}
