/*
 * Watches Rhino transform events per document and batches moved block instances so a gravity pass
 * runs once after movement settles. The singleton subscribes to BeforeTransformObjects and
 * CloseDocument in its constructor. Each move that is a pure translation, and not a copy, adds the
 * moved InstanceObject ids to that document's DocState and restarts the state's one-shot timer.
 * When the timer fires, OnDebounceElapsed posts ApplyGravityOnce to the UI thread with the
 * document serial. DocFloors and the states are keyed by RhinoDoc.RuntimeSerialNumber and are
 * removed when that document closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Transform = Rhino.Geometry.Transform;

namespace LanriLor.Behavior;

public sealed partial class AutoGravity : IDisposable
{
    /*************************************************/
    // Constructors
    /*************************************************/
    public static readonly Lazy<AutoGravity> Instance = new Lazy<AutoGravity>(() => new AutoGravity());

    /// <summary>
    /// Decides which transformed objects get queued; the constructor sets it to accept any block
    /// instance (InstanceObject).
    /// </summary>
    private readonly Func<RhinoObject, bool> _isCargoOrCover;
    /// <summary>
    /// Delay handed to every new DocState timer, in milliseconds.
    /// </summary>
    private readonly int _debounceMs;
    /// <summary>
    /// Set once by Dispose; the handlers and the timer callback return early after that.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so the only instance is the Lazy Instance, which uses the 120 ms default.
    /// </summary>
    private AutoGravity(int debounceMs = 120)
    {
        // Clamped so the debounce is never shorter than 50 ms: 30 becomes 50, and 120 stays 120.
        _debounceMs = Math.Max(50, debounceMs);
        _isCargoOrCover = rhinoObject => rhinoObject is InstanceObject;
        // Dispose removes both subscriptions.
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.CloseDocument += OnCloseDocument;
    }

    /// <summary>
    /// Floor height per document, keyed by runtime serial; the entry is dropped when that document
    /// closes.
    /// </summary>
    public readonly ConcurrentDictionary<uint, double> DocFloors = new ConcurrentDictionary<uint, double>();
    private readonly ConcurrentDictionary<uint, DocState> _states = new ConcurrentDictionary<uint, DocState>();

    /*************************************************/
    // Functions
    /*************************************************/

    public DocState GetOrCreateState(uint docSerial)
    {
        // Creates the DocState lazily. The handler captures docSerial so the timer callback knows
        // which document's batch to apply.
        return _states.GetOrAdd(docSerial, _ =>
        {
            ElapsedEventHandler handler = (sender, eventArgs) => { OnDebounceElapsed(docSerial); };
            return new DocState(_debounceMs, handler);
        });
    }

    /// <summary>
    /// Stops the closing document's timer and drops its floor and pending ids.
    /// </summary>
    private void OnCloseDocument(object sender, DocumentEventArgs e)
    {
        if (_disposed)
            return;
        if (e == null)
            return;

        uint docSerial = e.DocumentSerialNumber;

        // Cleanup per-doc settings and timers when the doc closes.
        DocFloors.TryRemove(docSerial, out _);

        // Disposal errors are swallowed so a failing timer dispose does not interrupt document
        // close handling.
        if (_states.TryRemove(docSerial, out var state))
        {
            try
            {
                state.Dispose();
                Logger.Debug($"Dispose state even listener for {docSerial}!");
            }
            catch
            {
                // ignored
            }
        }

    }

    /// <summary>
    /// The event fires before the transform is applied, so only the ids are recorded here;
    /// positions are read later, when the debounce elapses.
    /// </summary>
    private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
    {
        if (_disposed)
            return;

        if (e == null)
            return;

        // Ignore Duplicate & Array
        if (e.ObjectsWillBeCopied)
            return;

        // Get the Working doc from event
        RhinoDoc hostDoc = sender as RhinoDoc;

        // sometimes we need to get doc from first object
        var firstObj = e.Objects?.FirstOrDefault(o => o != null);
        // The document is resolved in this order: the sender, then the first non-null object's
        // Document, then RhinoDoc.ActiveDoc.
        if (hostDoc == null && firstObj != null)
            hostDoc = firstObj.Document;

        // in the case of get nothing, check ActiveDoc
        if (hostDoc == null)
            hostDoc = RhinoDoc.ActiveDoc;

        if (hostDoc == null)
        {
            Logger.Error("Can not resolve current working document!");
            return;
        }

        // Get all gravity doc states
        var state = GetOrCreateState(hostDoc.RuntimeSerialNumber);
        // A newly created state starts with Enabled false, so nothing is queued until something
        // turns it on.
        if (state.Enabled == false)
            return;

        // Check only for pure translations
        if (!IsPureTranslation(e.Transform, hostDoc.ModelAbsoluteTolerance))
            return;

        // In case gravity is applying, exit the function
        lock (state.LockObj)
        {
            // Returns while IsApplyingGravity is set, so transforms made in that window add
            // nothing to the batch.
            if (state.IsApplyingGravity)
                return;
        }

        var objs = e.Objects;
        if (objs == null || objs.Length == 0)
        {
            Logger.Warn($"Transform event with no objects catch!");
            return;
        }

        // Collect moved IDs from this event and debounce
        bool anyRelevant = false;

        lock (state.LockObj)
        {
            foreach (var obj in objs)
            {
                if (obj == null)
                    continue;
                if (!_isCargoOrCover(obj))
                    continue;

                // HashSet.Add returns false for an id that is already pending. Example: block A is
                // moved twice within 120 ms. The first event adds A and starts the timer. The
                // second finds A already queued, so the timer keeps its first deadline.
                if (state.PendingMovedIds.Add(obj.Id))
                    anyRelevant = true;
            }

            if (!anyRelevant)
                return;

            // Restart debounce so Z happens once after the drag settles
            state.DebounceTimer.Stop();
            state.DebounceTimer.Start();
        }
    }
    
    /// <summary>
    /// Debounce state for one document. LockObj guards PendingMovedIds and IsApplyingGravity
    /// against the timer's thread-pool callback.
    /// </summary>
    public sealed class DocState : IDisposable
    {
        public object LockObj { get; } = new object();
        public HashSet<Guid> PendingMovedIds { get; } = [];

        /// <summary>
        /// One-shot: AutoReset is false, so each Start raises Elapsed only once.
        /// </summary>
        public System.Timers.Timer DebounceTimer { get; }
        public bool IsApplyingGravity { get; set; }

        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting Enabled to true only sets the flag. Setting it to false also stops the
                // timer and discards any batch still waiting.
                _enabled = value;
                if (value)
                    return;

                try
                {
                    StopAndClear();
                }
                catch
                {
                    // ignored
                }
            }
        }

        public DocState(int debounceMs, ElapsedEventHandler handler)
        {
            // Created stopped; the first relevant move starts it.
            DebounceTimer = new System.Timers.Timer(debounceMs)
            {
                AutoReset = false,
                Enabled = false
            };
            DebounceTimer.Elapsed += handler;
        }

        private void StopAndClear()
        {
            DebounceTimer.Stop();
            lock (LockObj)
                PendingMovedIds.Clear();
        }

        public void Dispose()
        {
            StopAndClear();
            DebounceTimer.Dispose();
        }
    }

    private bool IsRelevantObject(RhinoObject o) => o != null && _isCargoOrCover(o);

    /// <summary>
    /// Runs on a thread-pool thread. The document work is posted to Rhino's UI thread through
    /// InvokeOnUiThread.
    /// </summary>
    private void OnDebounceElapsed(uint docSerial)
    {
        if (_disposed)
            return;

        RhinoApp.InvokeOnUiThread(new System.Action(() => { ApplyGravityOnce(docSerial); }));
    }

    /// <summary>
    /// Accepts a transform only when its upper-left 3x3 is identity and its bottom row is 0 0 0 1,
    /// within tolerance. The translation column M03–M23 may hold any values. Example: a move by
    /// (10, 0, -5) passes; a 90° rotation fails because M00 is 0; a uniform scale of 2 fails
    /// because M00 is 2.
    /// </summary>
    private static bool IsPureTranslation(Transform transform, double tolerance)
    {
        // The floor keeps a zero model tolerance from demanding exact equality.
        tolerance = Math.Max(tolerance, 1e-6);

        bool isIdentityRS =
            Math.Abs(transform.M00 - 1.0) <= tolerance &&
            Math.Abs(transform.M11 - 1.0) <= tolerance &&
            Math.Abs(transform.M22 - 1.0) <= tolerance &&
            Math.Abs(transform.M01) <= tolerance &&
            Math.Abs(transform.M02) <= tolerance &&
            Math.Abs(transform.M10) <= tolerance &&
            Math.Abs(transform.M12) <= tolerance &&
            Math.Abs(transform.M20) <= tolerance &&
            Math.Abs(transform.M21) <= tolerance;

        bool isHomogeneous =
            Math.Abs(transform.M33 - 1.0) <= tolerance &&
            Math.Abs(transform.M30) <= tolerance &&
            Math.Abs(transform.M31) <= tolerance &&
            Math.Abs(transform.M32) <= tolerance;

        return isIdentityRS && isHomogeneous;
    }

    /// <summary>
    /// Safe to call more than once. It unsubscribes first, so no new events arrive, then disposes
    /// each state, ignoring errors, and finally empties the map.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.CloseDocument -= OnCloseDocument;

        foreach (var kv in _states)
        {
            try
            {
                kv.Value.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        _states.Clear();
    }
}
