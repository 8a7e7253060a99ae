/*
 * Finds block instances in a Rhino document by the user-text keys on their attributes. The
 * all-keys search asks the document for instance references that carry the first key with any
 * value, then keeps those whose own attributes hold every key. The any-keys search walks every
 * instance object lazily and yields those that hold at least one key. Both rely on HasAllKey or
 * HasAnyKey, where a key counts as present when GetUserString returns non-null. With
 * DefinitionMembersOnly as the scope, neither search yields anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace LanriLor.Utilities.SelectionUtils
{
    public static class BlockSelectionUtils
    {
        /// <summary>
        /// Key sets for callers to pass to the searches; AnyMassBlockKeys is the cargo keys
        /// followed by the cover keys.
        /// </summary>
        public static readonly List<string> CargoKeys = ["POL", "POD", "Ref"];
        public static readonly List<string> CoverKeys = ["Id", "Capacity"];
        public static readonly List<string> AnyMassBlockKeys = ["POL", "POD", "Ref", "Id", "Capacity"];
        public static readonly List<string> VesselKeys = ["gm", "list", "trim"];
        
        #region FindBlockMatchAll

        /// <summary>
        /// Finds all blocks that include ALL given key names.
        /// </summary>
        public static IReadOnlyList<InstanceObject> FindBlockMatchAllKeys(
            this RhinoDoc doc,
            IReadOnlyCollection<string> keys,
            Enums.SearchScope scope = Enums.SearchScope.InstanceOnly,
            bool searchChildMember = false)
        {
            // Unlike FindBlockMatchAnyKeys, a null document throws here at once instead of
            // returning an empty result.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (keys == null || keys.Count == 0) return Array.Empty<InstanceObject>();

            // Normalize and dedupe up front (avoid repeated checks and allocations)
            var normalized = keys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct()
                .ToList();
            // Keys that are all blank end up here; for example, ["", " "] normalizes to an empty
            // list.
            if (normalized.Count == 0) return Array.Empty<InstanceObject>();

            // 1) RhinoDoc 端先粗筛：至少命中第一个 key（Rhino 的 ObjectEnumerationSettings.UserStringKey 一次只支持一个 key）
            var firstKey = normalized[0];
            // The "*" value accepts any value under firstKey, and the filter limits results to
            // instance references, so every later match must already carry the first key.
            var candidates = doc.Objects.FindByUserString(firstKey, "*", true, searchChildMember, true, ObjectType.InstanceReference);
            if (candidates == null || candidates.Length == 0) return Array.Empty<InstanceObject>();

            var results = new List<InstanceObject>(candidates.Length);

            foreach (var o in candidates)
            {
                if (o is not InstanceObject inst) continue;

                bool matched = false;

                // 2) 本体属性命中：AND
                if (scope is Enums.SearchScope.InstanceOnly or Enums.SearchScope.Both)
                {
                    // HasAllKey checks the first key again along with the rest, so it never relies
                    // on the document query alone.
                    matched |= HasAllKey(inst, normalized);
                }

                if (matched)
                    results.Add(inst);
            }

            return results;
        }

        #endregion
        
        #region FindBlockMatchAny

        public static IEnumerable<InstanceObject> FindBlockMatchAnyKeys(
            RhinoDoc doc,
            IReadOnlyCollection<string> keys,
            Enums.SearchScope scope = Enums.SearchScope.Both)
        {
            // Being an iterator, this check and the document scan run only when the caller
            // enumerates the result.
            if (keys == null || keys.Count == 0) yield break;

            IEnumerable<InstanceObject> instances = doc.Objects.OfType<InstanceObject>();
            foreach (InstanceObject obj in instances)
            {
                bool matched = false;
                if (scope == Enums.SearchScope.InstanceOnly || scope == Enums.SearchScope.Both)
                {
                    matched |= HasAnyKey(obj, keys);
                }

                if (matched)
                {
                    yield return obj;
                }
            }
        }
        
        #endregion

        public static bool HasAnyKey(RhinoObject obj, IReadOnlyCollection<string> keys)
        {
            if (obj?.Attributes is null) return false;

            foreach (var key in keys)
            {
                // Blank keys are skipped in both helpers, so with keys [" "] HasAnyKey returns
                // false while HasAllKey returns true.
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (obj.Attributes.GetUserString(key) != null) return true; // 任一命中即可
            }
            return false;
        }

        public static bool HasAllKey(RhinoObject obj, IReadOnlyCollection<string> keys)
        {
            if (obj?.Attributes is null) return false;

            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (obj.Attributes.GetUserString(key) == null) return false; // 任一缺失则失败
            }
            return true;
        }
    }
}
