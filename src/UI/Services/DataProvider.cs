/*
 * Keeps derived views over a shared cargo collection for the UI: the loaded count, sorted distinct
 * filter lists that each start with "All", and the cargos grouped by block name. The constructor
 * subscribes to the collection and to each cargo's property changes, builds everything once, and
 * registers itself with DocumentViewModelStore for the document. Changes to Loaded update the
 * counters at once. Changes that affect a list are queued by list type and rebuilt together when a
 * 300 ms debounce timer ticks. A task completion source tracks whether a rebuild is pending, so
 * callers can await WaitUntilMemberListsStableAsync before reading the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LanriLor.Models.Cargo;
using LanriLor.Utilities;
using Rhino;

namespace LanriLor.UI.Services
{
    public sealed class DataProvider : IDisposable
    {
        /// <summary>
        /// The caller's collection is used as is, not copied, and its change events drive every
        /// update below.
        /// </summary>
        public ObservableCollection<SpecialCargo> Cargos { get; }
        public ObservableCollection<SpecialCargoGroup> CargoGroups { get; } = new ObservableCollection<SpecialCargoGroup>();

        public ObservableCollection<string> PortOfLoading { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PortOfDes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PortRef { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AllCargoStackable { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AllCargoDeckOption { get; } = new ObservableCollection<string>();

        public int Total => Cargos.Count;

        /// <summary>
        /// Only RecalcCounters writes this cache. Unloaded is derived from it: 10 cargos with 3
        /// loaded gives Unloaded = 7.
        /// </summary>
        private int _loaded = 0;
        public int Loaded => _loaded;
        public int Unloaded => Total - Loaded;

        /// <summary>
        /// CountersChanged is raised synchronously on every collection change and on every Loaded
        /// change. MemberListsChanged is raised only after a debounced tick that had queued work.
        /// </summary>
        public event Action CountersChanged;
        public event Action MemberListsChanged;

        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
        /// rebuilds run on that thread.
        /// </summary>
        private readonly DispatcherTimer _listsDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Because this is a set, repeated changes of the same kind within one debounce window
        /// collapse into a single rebuild.
        /// </summary>
        private readonly HashSet<ListType> _pendingLists = new HashSet<ListType>();
        /// <summary>
        /// The source starts out completed, so a wait before any change returns immediately.
        /// </summary>
        private TaskCompletionSource<bool> _memberListsStableTcs = CreateCompletedTask();
        private bool _disposed;

        public DataProvider(RhinoDoc doc, ObservableCollection<SpecialCargo> cargos)
        {
            // A null doc is accepted here, and Register then ignores it, leaving this instance
            // unregistered.
            Cargos = cargos ?? throw new ArgumentNullException(nameof(cargos));

            Cargos.CollectionChanged += OnCargosChanged;

            // CollectionChanged only reports later additions, so cargos already present must be
            // hooked here.
            foreach (var c in Cargos)
                c.PropertyChanged += OnCargoPropertyChanged;

            _listsDebounceTimer.Tick += OnListsDebounceTick;

            RecalcCounters();
            RebuildListsAll();
            RebuildGroups();

            // Registering lets DocumentViewModelStore.DisposeDocument dispose this provider
            // together with the document's other entries.
            DocumentViewModelStore.Register(doc, this);
        }

        public Task WaitUntilMemberListsStableAsync(CancellationToken cancellationToken = default)
        {
            // The lists are settled when the timer is stopped and nothing is queued.
            if (IsMemberListsSettled())
                return Task.CompletedTask;

            // Capturing the current task means the caller waits for the build in flight now.
            var waitTask = _memberListsStableTcs.Task;
            if (waitTask.IsCompleted)
                return Task.CompletedTask;

            // A token that cannot be canceled needs no extra delay task, so the raw task is
            // returned.
            if (!cancellationToken.CanBeCanceled)
                return waitTask;

            return WaitTaskWithCancellationAsync(waitTask, cancellationToken);
        }

        private void OnCargosChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_disposed) return;

            // New items are hooked and removed items unhooked, so removed cargos stop triggering
            // rebuilds. A replace or move action supplies both lists.
            if (e.NewItems != null)
                foreach (SpecialCargo c in e.NewItems)
                    c.PropertyChanged += OnCargoPropertyChanged;

            if (e.OldItems != null)
                foreach (SpecialCargo c in e.OldItems)
                    c.PropertyChanged -= OnCargoPropertyChanged;

            RecalcCounters();
            CountersChanged?.Invoke();
            // All rebuilds the five string lists. Groups is queued as well, although the All
            // branch also rebuilds the groups.
            DebounceMemberLists(ListType.All);
            DebounceMemberLists(ListType.Groups);
        }

        private void OnCargoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed) return;

            // Properties not listed here are ignored. Loaded bypasses the debounce because the
            // counters are cheap to recompute.
            switch (e.PropertyName)
            {
                case nameof(SpecialCargo.Loaded):
                    RecalcCounters();
                    CountersChanged?.Invoke();
                    break;
                case nameof(SpecialCargo.PortOfLoading):
                    DebounceMemberLists(ListType.PortOfLoading);
                    break;
                case nameof(SpecialCargo.PortOfDestination):
                    DebounceMemberLists(ListType.PortOfDes);
                    break;
                case nameof(SpecialCargo.Reference):
                    DebounceMemberLists(ListType.PortRef);
                    break;
                case nameof(SpecialCargo.Stackable):
                    DebounceMemberLists(ListType.Stackable);
                    break;
                case nameof(SpecialCargo.DeckOption):
                    DebounceMemberLists(ListType.DeckOption);
                    break;
                case nameof(SpecialCargo.BlockName):
                    DebounceMemberLists(ListType.Groups);
                    break;
            }
        }

        private enum ListType { PortOfLoading, PortOfDes, PortRef, Stackable, DeckOption, Groups, All }

        private void DebounceMemberLists(ListType type)
        {
            // The wait task is made pending before the timer restarts, so any caller that sees the
            // timer running also finds an incomplete task.
            _pendingLists.Add(type);
            BeginMemberListsBuild();
            // Stop then Start restarts the 300 ms interval. For example, changes at 0, 200 and 400
            // ms produce one tick at about 700 ms.
            _listsDebounceTimer.Stop();
            _listsDebounceTimer.Start();
        }

        private void OnListsDebounceTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst, and it also makes
            // IsMemberListsSettled see the timer as idle.
            _listsDebounceTimer.Stop();
            if (_disposed) return;

            // With nothing queued, waiters are released without raising MemberListsChanged.
            if (_pendingLists.Count == 0)
            {
                CompleteMemberListsBuild();
                return;
            }

            try
            {
                // The return still runs the finally block, so the queue is cleared and
                // MemberListsChanged is raised.
                if (_pendingLists.Contains(ListType.All))
                {
                    RebuildListsAll();
                    RebuildGroups();
                    return;
                }

                foreach (var t in _pendingLists)
                {
                    switch (t)
                    {
                        case ListType.PortOfLoading:
                            Replace(PortOfLoading, Cargos.Select(c => c.PortOfLoading?.Name));
                            Logger.Debug($"update port of loading list. New list size {PortOfLoading.Count}");
                            break;
                        case ListType.PortOfDes:
                            Replace(PortOfDes, Cargos.Select(c => c.PortOfDestination?.Name));
                            Logger.Debug($"update port of destination list. New list size {PortOfDes.Count}");
                            break;
                        case ListType.PortRef:
                            Replace(PortRef, Cargos.Select(c => c.Reference));
                            Logger.Debug($"update port reference list. New list size {PortRef.Count}");
                            break;
                        case ListType.DeckOption:
                            Replace(AllCargoDeckOption, Cargos.Select(c => c.DeckOption));
                            break;
                        case ListType.Stackable:
                            Replace(AllCargoStackable, Cargos.Select(c => c.Stackable));
                            break;
                        case ListType.Groups:
                            RebuildGroups();
                            break;
                    }
                }
            }
            finally
            {
                // Running in finally means that even if a rebuild throws, the queue is emptied and
                // waiters are released. The exception still leaves the Tick handler.
                _pendingLists.Clear();
                CompleteMemberListsBuild();
                MemberListsChanged?.Invoke();
            }
        }

        private bool IsMemberListsSettled()
        {
            return !_listsDebounceTimer.IsEnabled && _pendingLists.Count == 0;
        }

        private void BeginMemberListsBuild()
        {
            // A new source is created only after the previous one finished, so every waiter in one
            // burst shares the same task.
            if (!_memberListsStableTcs.Task.IsCompleted)
                return;

            _memberListsStableTcs = CreatePendingTask();
        }

        private void CompleteMemberListsBuild()
        {
            _memberListsStableTcs.TrySetResult(true);
        }

        private static TaskCompletionSource<bool> CreatePendingTask()
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult on the tick handler.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static TaskCompletionSource<bool> CreateCompletedTask()
        {
            var tcs = CreatePendingTask();
            tcs.TrySetResult(true);
            return tcs;
        }

        private static async Task WaitTaskWithCancellationAsync(Task waitTask, CancellationToken cancellationToken)
        {
            // An infinite delay tied to the token completes only when the token is canceled. If it
            // wins the race, ThrowIfCancellationRequested raises OperationCanceledException.
            // Otherwise waitTask is awaited.
            var canceledTask = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(waitTask, canceledTask) == canceledTask)
                cancellationToken.ThrowIfCancellationRequested();

            await waitTask;
        }

        private void RecalcCounters()
        {
            // This is a full scan of the collection on every Loaded change or collection change.
            _loaded = Cargos.Count(c => c.Loaded);
        }

        private void RebuildListsAll()
        {
            Replace(PortOfLoading, Cargos.Select(c => c.PortOfLoading?.Name));
            Replace(PortOfDes, Cargos.Select(c => c.PortOfDestination?.Name));
            Replace(PortRef, Cargos.Select(c => c.Reference));
            Replace(AllCargoDeckOption, Cargos.Select(c => c.DeckOption));
            Replace(AllCargoStackable, Cargos.Select(c => c.Stackable));
        }

        private void RebuildGroups()
        {
            // Old groups are disposed before the collection is cleared, because every group is
            // rebuilt as a new instance.
            foreach (var g in CargoGroups) g.Dispose();

            CargoGroups.Clear();

            // Null block names fall under the empty key, and ordinal-free default ordering puts
            // that key first. For example, the names "B", null and "A" give groups "", "A", "B".
            var grouped = Cargos
                .GroupBy(item => item.BlockName ?? string.Empty)
                .OrderBy(group => group.Key)
                .ToList();

            foreach (var g in grouped)
            {
                CargoGroups.Add(new SpecialCargoGroup
                {
                    BlockName = g.Key,
                    Cargos = new ObservableCollection<SpecialCargo>(g)
                });
            }
        }

        /// <summary>
        /// Clears and refills the target with "All" first, then the non-blank values, deduplicated
        /// and sorted. For example, {"Hamburg", null, " ", "Antwerp", "Hamburg"} gives ["All",
        /// "Antwerp", "Hamburg"].
        /// </summary>
        private static void Replace(ObservableCollection<string> target, IEnumerable<string> newValues)
        {
            target.Clear();
            target.Add("All");
            foreach (var v in newValues.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
                target.Add(v);
        }

        public void Dispose()
        {
            // The flag makes Dispose safe to call repeatedly, and it also stops the handlers via
            // their own checks.
            if (_disposed) return;
            _disposed = true;

            _listsDebounceTimer.Stop();
            _listsDebounceTimer.Tick -= OnListsDebounceTick;

            Cargos.CollectionChanged -= OnCargosChanged;

            foreach (var c in Cargos)
                c.PropertyChanged -= OnCargoPropertyChanged;

            foreach (var g in CargoGroups)
                g.Dispose();

            CargoGroups.Clear();
            _pendingLists.Clear();
            // Completing the source releases any waiters, so no caller stays blocked after
            // disposal.
            CompleteMemberListsBuild();
        }
    }
}
