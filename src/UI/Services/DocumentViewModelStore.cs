/*
 * Holds disposable view models per Rhino document, keyed by the document's runtime serial number,
 * so that all of them can be disposed together.
 */
using System;
using System.Collections.Generic;
using LanriLor.Utilities;
using Rhino;

namespace LanriLor.UI.Services
{
    public static class DocumentViewModelStore
    {
        /// <summary>
        /// This dictionary is static and not synchronized. Each list keeps registration order, and
        /// the same instance can appear more than once.
        /// </summary>
        private static readonly Dictionary<uint, List<IDisposable>> _store = new Dictionary<uint, List<IDisposable>>();

        public static void Register(RhinoDoc doc, IDisposable viewModelDisposable)
        {
            // Null arguments are ignored silently rather than thrown.
            if (doc == null || viewModelDisposable == null) return;
            uint id = doc.RuntimeSerialNumber;

            if (!_store.TryGetValue(id, out var list))
            {
                list = new List<IDisposable>();
                _store[id] = list;
            }
            Logger.Debug($"Registering VM {id} => {viewModelDisposable.GetType().FullName}");
            list.Add(viewModelDisposable);
        }

        public static void DisposeDocument(RhinoDoc doc)
        {
            if (doc == null) return;
            uint id = doc.RuntimeSerialNumber;
            if (!_store.TryGetValue(id, out var list))
                return;

            // Entries are disposed in registration order. A failure is logged and the loop
            // continues, so the remaining entries are still disposed.
            foreach (var d in list)
            {
                try
                {
                    d.Dispose();
                    Logger.Debug($"Dispose VM {id} => {d.GetType().FullName}");
                }
                catch (Exception exc)
                {
                    Logger.Error("Dispose VM error: " + exc.Message);
                }
            }

            // The entry is removed afterwards, so a second call for the same document does
            // nothing.
            _store.Remove(id);
        }
    }
}
