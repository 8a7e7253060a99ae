/*
 * Collects block instances that carry any of a set of user-text keys, and asks for a single ON/OFF
 * choice on the command line. The short overload forwards to the full one and drops the
 * pre-selection flag. The full overload first filters the objects already selected in the
 * document. If any of them match, it returns those without prompting. Otherwise it prompts with
 * GetObject and applies the same key filter to the picks. AskToggle loops on a GetOption prompt
 * that has one toggle until Enter, Escape or, in immediate mode, a click on the option.
 */
using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities.SelectionUtils;
using static LanriLor.Utilities.SelectionUtils.Enums;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace LanriLor.Commands
{
    public class CommandUtils
    {
        /// <summary>
        /// Forwards to the full overload and discards whether the matches came from the existing
        /// selection.
        /// </summary>
        public static Result GetBlocksWithAnyUserTextKey(
            RhinoDoc doc,
            IReadOnlyCollection<string> keys,
            SearchScope scope,
            out List<ObjRef> matches,
            string prompt = "Please select Cargo")
        {
            return GetBlocksWithAnyUserTextKey(doc, keys, scope, out matches, out _, prompt);
        }

        /// <summary>
        /// Returns Success with blocks carrying at least one of the keys, Nothing if no key is
        /// given or nothing matches, or the prompt's result on cancel. Only the InstanceOnly and Both
        /// scopes can match.
        /// </summary>
        public static Result GetBlocksWithAnyUserTextKey(
            RhinoDoc doc,
            IReadOnlyCollection<string> keys,
            SearchScope scope,
            out List<ObjRef> matches,
            out bool isPreSelected,
            string prompt = "Please select Cargo.")
        {
            // Both out parameters are assigned before any early return, so callers get an empty
            // list and false on every Nothing or cancel path.
            matches = new List<ObjRef>();
            isPreSelected = false;
            if (keys == null || keys.Count == 0)
            {
                return Result.Nothing;
            }

            // The existing selection is searched first, with lights and grips excluded. Only
            // instance references that are InstanceObject and carry at least one of the keys per
            // BlockSelectionUtils.HasAnyKey survive.
            var preSelected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
                .Where(o => o.ObjectType == ObjectType.InstanceReference)
                .Where(rhinoObj =>
                {
                    if (rhinoObj is not InstanceObject)
                    {
                        return false;
                    }

                    if (scope == SearchScope.InstanceOnly || scope == SearchScope.Both)
                    {
                        if (BlockSelectionUtils.HasAnyKey(rhinoObj, keys))
                        {
                            return true;
                        }
                    }

                    return false;
                })
                .Select(o => new ObjRef(o))
                .ToList();

            // Any pre-selected match skips the prompt, and selected objects that don't match are
            // silently ignored. For example, if three blocks are selected and one has a key, only
            // that one is returned, with isPreSelected true.
            if (preSelected.Count > 0)
            {
                matches = preSelected;
                isPreSelected = true;
                return Result.Success;
            }

            // The prompt limits picks to block instances, lets picking a grouped object take the
            // group, and clears the selection before post-picking.
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.InstanceReference;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = true;

            // Asks for at least one object with no upper limit, since 0 as the maximum means
            // unlimited.
            go.GetMultiple(1, 0);
            var result = go.CommandResult();
            // Cancel and other non-success results are passed back unchanged, so callers can tell
            // a cancel apart from an empty match.
            if (result != Result.Success)
            {
                return result;
            }

            var objectRefs = go.Objects();
            if (objectRefs == null || objectRefs.Length == 0)
            {
                return Result.Nothing;
            }

            // Picks get the same filter as the pre-selection. Picks without any key are dropped,
            // and if all are dropped the method returns Nothing instead of prompting again.
            var filtered = objectRefs.Where(r =>
                {
                    var rhinoObj = r.Object();
                    if (rhinoObj is not InstanceObject)
                    {
                        return false;
                    }

                    if (scope == SearchScope.InstanceOnly || scope == SearchScope.Both)
                    {
                        if (BlockSelectionUtils.HasAnyKey(rhinoObj, keys))
                        {
                            return true;
                        }
                    }

                    return false;
                })
                .ToList();

            if (filtered.Count == 0)
            {
                return Result.Nothing;
            }

            matches = filtered;
            return Result.Success;
        }

        /// <summary>
        /// Returns onValue or offValue according to a single toggle named State. With immediate
        /// set, the first click on the option returns the newly flipped state; without it, clicks
        /// only flip the toggle and the prompt repeats until Enter. Escape returns the value for
        /// initialToggleOn, so any flips are discarded.
        /// </summary>
        public static T AskToggle<T>(string prompt, bool initialToggleOn, T onValue, T offValue, bool immediate = true)
        {
            var go = new GetOption();
            go.SetCommandPrompt(prompt);
            // Enter answers Nothing, which keeps the toggled state, instead of cancelling.
            go.AcceptNothing(true);

            // The labels are given in off/on order, so "OFF" is shown when the value is false.
            var toggle = new OptionToggle(initialToggleOn, "OFF", "ON");
            go.AddOptionToggle("State", ref toggle);

            // Only the three results handled below leave the loop; any other GetResult shows the
            // prompt again.
            while (true)
            {
                var getRes = go.Get();

                if (immediate && getRes == Rhino.Input.GetResult.Option)
                {
                    return toggle.CurrentValue ? onValue : offValue;
                }
                if (getRes == Rhino.Input.GetResult.Nothing)
                {
                    return toggle.CurrentValue ? onValue : offValue;
                }
                if (getRes == Rhino.Input.GetResult.Cancel)
                {
                    return initialToggleOn ? onValue : offValue;
                }
            }
        }
    }
}
