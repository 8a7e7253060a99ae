/*
 * Holds the data shared by the steps of one lashing workflow run: the document, layer context,
 * cargo type, target cargo ids and a string-keyed state bag. Steps exchange results through
 * SetState and TryGetState. They may also replace the target ids mid-run, so later steps see what
 * earlier steps produced. CargoLashingStepResult is the immutable success-or-failure value each
 * step returns.
 */
using LanriLor.Constants;
using LanriLor.Models.Layer;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LanriLor.Workflows.Lashing
{
    public sealed class CargoLashingStepResult
    {
        private CargoLashingStepResult(bool success, string message)
        {
            Success = success;
            Message = message ?? string.Empty;
        }

        public bool Success { get; }
        public string Message { get; }

        public static CargoLashingStepResult Ok(string message = null) => new CargoLashingStepResult(true, message);
        public static CargoLashingStepResult Fail(string message) => new CargoLashingStepResult(false, message);
    }

    public sealed class CargoLashingWorkflowContext
    {
        public readonly LashingContext LayerContext;
        private readonly List<Guid> _targetCargoIds = new List<Guid>();
        /// <summary>
        /// Keys compare case-insensitively, so two spellings of a key that differ only in case
        /// refer to the same entry.
        /// </summary>
        private readonly Dictionary<string, object> _state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public CargoLashingWorkflowContext(
            RhinoDoc doc,
            LashingContext layerContext,
            CargoType cargoType,
            IEnumerable<Guid> targetCargoIds)
        {
            Doc = doc ?? throw new ArgumentNullException(nameof(doc));
            LayerContext = layerContext ?? throw new ArgumentNullException(nameof(layerContext));
            CargoType = cargoType;
            ReplaceTargetCargoIds(targetCargoIds);
        }

        public RhinoDoc Doc { get; }
        public CargoType CargoType { get; }
        public IReadOnlyList<Guid> TargetCargoIds => _targetCargoIds;
        public IReadOnlyDictionary<string, object> State => _state;

        public void ReplaceTargetCargoIds(IEnumerable<Guid> cargoIds)
        {
            _targetCargoIds.Clear();
            if (cargoIds == null)
            {
                return;
            }

            // Empty ids are dropped and duplicates removed, so the input A, Empty, A, B yields A
            // and B. A null input leaves the list empty.
            _targetCargoIds.AddRange(cargoIds.Where(id => id != Guid.Empty).Distinct());
        }

        /// <summary>
        /// Only ids that still resolve to non-deleted block instances are returned. Other ids are
        /// skipped silently, so the result can be shorter than TargetCargoIds or empty.
        /// </summary>
        public List<InstanceObject> ValidateTargetInstances()
        {
            List<InstanceObject> instances = new List<InstanceObject>(_targetCargoIds.Count);
            foreach (Guid cargoId in _targetCargoIds)
            {
                RhinoObject rhinoObject = Doc.Objects.FindId(cargoId);
                if (!(rhinoObject is InstanceObject instance))
                {
                    continue;
                }

                if (instance.IsDeleted)
                {
                    continue;
                }

                instances.Add(instance);
            }

            return instances;
        }

        public void SetState(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // Overwrites any earlier value under the same key; blank keys are ignored.
            _state[key] = value;
        }

        public bool TryGetState<T>(string key, out T value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            if (!_state.TryGetValue(key, out object rawValue))
            {
                return false;
            }

            // Matches on the runtime type, so a stored List<Guid> is returned when asked as
            // IReadOnlyList<Guid>. A stored null or a value of another type returns false, the
            // same as a missing key.
            if (rawValue is T typedValue)
            {
                value = typedValue;
                return true;
            }

            return false;
        }
    }
}
