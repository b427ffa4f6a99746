/*
 * Runs the island's shape state machine (Hidden, Idle, Compact, Expanded) over incoming
 * IslandEvents. Handle routes user expand and collapse to ApplyUserIntent, and routes content
 * events either into the current slot or into a bounded pending queue. Tick counts display time
 * for the compact event and then advances to the best queued one. Hide and Show add a system
 * visibility flag on top of the shape. All state sits behind one lock: each mutating call decides
 * under the lock whether anything changed, then raises Changed after releasing it, with a fresh
 * snapshot.
 */
using DynamicIsland.Core.Events;

namespace DynamicIsland.Core.State;

public sealed class IslandStateChangedEventArgs : EventArgs
{
    public required IslandShape Shape { get; init; }
    public required IslandEvent? Current { get; init; }
    public required int PendingCount { get; init; }
    public required bool ChangedByUser { get; init; }
}

public sealed class IslandStateManager
{
    public static readonly TimeSpan DefaultCompactDuration = TimeSpan.FromSeconds(4);
    private readonly object _gate = new();
    private readonly List<IslandEvent> _pending = new();
    /// <summary>
    /// Capacity for pending events. The queue can hold one entry more than this when an overload
    /// notice has been added.
    /// </summary>
    private readonly int _maxPending;
    /// <summary>
    /// Set once an overload notice has been queued, so each burst adds only one. It is cleared when
    /// TakeNextLocked sees the queue at or below half capacity.
    /// </summary>
    private bool _overloadSignaled;
    private IslandShape _shape = IslandShape.Idle;
    private IslandEvent? _current;
    private TimeSpan _elapsed;
    private TimeSpan _currentDuration;
    private bool _hiddenBySystem;
    private bool _expandedBeforeHide;

    public IslandStateManager(int maxPending = 32)
    {
        if (maxPending < 1) throw new ArgumentOutOfRangeException(nameof(maxPending));
        _maxPending = maxPending;
    }

    public event EventHandler<IslandStateChangedEventArgs>? Changed;

    public IslandShape Shape { get { lock (_gate) return _shape; } }
    public IslandEvent? Current { get { lock (_gate) return _current; } }
    public IReadOnlyList<IslandEvent> Pending { get { lock (_gate) return _pending.ToArray(); } }

    public void Handle(IslandEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        bool changed;
        // User intents bypass the queue even while hidden. While hidden, content events are only
        // queued and never become current.
        bool byUser = evt.Kind is IslandEventKind.UserExpand or IslandEventKind.UserCollapse;
        lock (_gate)
        {
            if (byUser)
            {
                changed = ApplyUserIntent(evt.Kind == IslandEventKind.UserExpand);
            }
            else if (_shape == IslandShape.Hidden)
            {
                changed = EnqueueLocked(evt);
            }
            else
            {
                changed = ApplyContentLocked(evt);
            }
        }
        // Raised after the lock is released, so subscriber code does not run while the gate is
        // held.
        if (changed) RaiseChanged(byUser);
    }

    public void Tick(TimeSpan delta)
    {
        if (delta <= TimeSpan.Zero) return;
        bool changed;
        lock (_gate)
        {
            // Only a Compact island with a current event times out. For example, with a 4.5 s
            // media event, one-second ticks advance on the fifth call, when elapsed reaches 5 s.
            if (_shape != IslandShape.Compact || _current is null) return;
            _elapsed += delta;
            if (_elapsed < _currentDuration) return;
            changed = AdvanceLocked();
        }
        if (changed) RaiseChanged(false);
    }

    public void Expand()
    {
        bool changed;
        lock (_gate) changed = ApplyUserIntent(true);
        if (changed) RaiseChanged(true);
    }

    public void Collapse()
    {
        bool changed;
        lock (_gate) changed = ApplyUserIntent(false);
        if (changed) RaiseChanged(true);
    }

    // System-driven hide (mis. app fullscreen): visibility, BUKAN permintaan user — beda
    // dengan UserCollapse. Idempotent. Status expanded disimpan buat di-restore lewat Show();
    // event yang masuk saat hidden tetap di-queue tanpa mengubah shape.
    public void Hide()
    {
        bool changed;
        lock (_gate)
        {
            if (_hiddenBySystem) return;
            _hiddenBySystem = true;
            // Records whether Show should bring back Expanded. Otherwise Show picks Compact or
            // Idle from the current event.
            _expandedBeforeHide = _shape == IslandShape.Expanded;
            changed = _shape != IslandShape.Hidden;
            _shape = IslandShape.Hidden;
            _elapsed = TimeSpan.Zero;
        }
        if (changed) RaiseChanged(false);
    }

    public void Show()
    {
        bool changed;
        lock (_gate)
        {
            if (!_hiddenBySystem) return;
            _hiddenBySystem = false;
            // If nothing was showing before the hide but events queued up meanwhile, the best one
            // is promoted. PromoteLocked moves the shape from Hidden to Compact here.
            if (!_expandedBeforeHide && _current is null && _pending.Count > 0)
            {
                // Idle sembunyi lalu muncul dengan antrian nunggu → auto-peek, sama
                // seperti path normal di ApplyContentLocked.
                PromoteLocked(TakeNextLocked());
                _elapsed = TimeSpan.Zero;
                changed = true;
            }
            else
            {
                _shape = _expandedBeforeHide ? IslandShape.Expanded
                    : _current is not null ? IslandShape.Compact : IslandShape.Idle;
                _elapsed = TimeSpan.Zero;
                changed = true;
            }
        }
        if (changed) RaiseChanged(false);
    }

    public bool IsHiddenBySystem { get { lock (_gate) return _hiddenBySystem; } }

    private bool ApplyContentLocked(IslandEvent evt)
    {
        if (_current is null)
        {
            PromoteLocked(evt);
            return true;
        }

        // Same coalesce key: the new event replaces what is showing and restarts the timer and
        // duration, without touching the queue.
        if (string.Equals(_current.CoalesceKey, evt.CoalesceKey, StringComparison.Ordinal))
        {
            PromoteLocked(evt);
            return true;
        }

        // A strictly higher priority preempts, and the displaced event goes back into the queue,
        // where it can be coalesced or evicted like any other. Equal or lower priority waits in
        // the queue.
        if (evt.Priority > _current.Priority)
        {
            EnqueueLocked(_current);
            PromoteLocked(evt);
            return true;
        }

        return EnqueueLocked(evt);
    }

    private bool ApplyUserIntent(bool expand)
    {
        if (expand)
        {
            // While hidden, expand and collapse only record which shape Show should restore, and
            // report no change.
            if (_hiddenBySystem) { _expandedBeforeHide = true; return false; }
            if (_shape == IslandShape.Expanded) return false;
            _shape = IslandShape.Expanded;
            _elapsed = TimeSpan.Zero;
            return true;
        }
        if (_hiddenBySystem) { _expandedBeforeHide = false; return false; }
        if (_shape != IslandShape.Expanded) return false;
        // Collapsing with nothing current but events queued shows the next one straight away
        // instead of passing through Idle.
        if (_current is null && _pending.Count > 0)
        {
            PromoteLocked(TakeNextLocked());
            _shape = IslandShape.Compact;
            return true;
        }
        _shape = _current is null ? IslandShape.Idle : IslandShape.Compact;
        _elapsed = TimeSpan.Zero;
        // The duration is resolved again so the current event gets a full display period after
        // leaving Expanded. With no current event this gives DefaultCompactDuration.
        _currentDuration = ResolveDuration(_current);
        return true;
    }

    private void PromoteLocked(IslandEvent evt)
    {
        _current = evt;
        _currentDuration = ResolveDuration(evt);
        _elapsed = TimeSpan.Zero;
        // Promotion does not shrink an Expanded island. Only Hidden or Idle become Compact.
        if (_shape is IslandShape.Hidden or IslandShape.Idle)
        {
            _shape = IslandShape.Compact;
        }
    }

    private bool AdvanceLocked()
    {
        _current = null;
        _elapsed = TimeSpan.Zero;
        if (_pending.Count == 0)
        {
            _shape = IslandShape.Idle;
            return true;
        }

        PromoteLocked(TakeNextLocked());
        return true;
    }

    // Selection: rank strictly by priority, ties broken by oldest-first (FCFS).
    private IslandEvent TakeNextLocked()
    {
        // The count is checked before removal. With the default capacity of 32, the overload flag
        // clears when 16 or fewer events are waiting.
        if (_pending.Count <= _maxPending / 2) _overloadSignaled = false;
        // Example: of two events sharing the top priority with timestamps 5 and 3, the one at 3 is
        // taken. Among equal timestamps, the earliest position wins.
        var best = 0;
        for (var i = 1; i < _pending.Count; i++)
        {
            var candidate = _pending[i];
            var incumbent = _pending[best];
            if (candidate.Priority > incumbent.Priority ||
                candidate.Priority == incumbent.Priority && candidate.Timestamp < incumbent.Timestamp)
            {
                best = i;
            }
        }

        var next = _pending[best];
        _pending.RemoveAt(best);
        return next;
    }

    private bool EnqueueLocked(IslandEvent evt)
    {
        // A matching coalesce key replaces the queued entry in its slot, so the queue does not
        // grow. The new event's timestamp is what later counts for FCFS.
        for (var i = 0; i < _pending.Count; i++)
        {
            if (string.Equals(_pending[i].CoalesceKey, evt.CoalesceKey, StringComparison.Ordinal))
            {
                _pending[i] = evt;
                return true;
            }
        }
        // At capacity, the lowest-priority entry (the first one found on ties) is evicted. The
        // incoming event is still added even if it ranks below the evicted one. The first overflow
        // of a burst also queues a SystemOverloaded notice.
        if (_pending.Count >= _maxPending)
        {
            var drop = 0;
            for (var i = 1; i < _pending.Count; i++)
            {
                if (_pending[i].Priority < _pending[drop].Priority)
                {
                    drop = i;
                }
            }
            _pending.RemoveAt(drop);
            if (!_overloadSignaled)
            {
                _overloadSignaled = true;
                _pending.Add(new IslandEvent
                {
                    Kind = IslandEventKind.SystemOverloaded,
                    Source = EventSource.System,
                    Priority = EventPriority.UserInteraction,
                    Title = "Banyak aktivitas",
                    Detail = "Beberapa notifikasi terlewat",
                    Glyph = "\uE9D9",
                    Accent = "#F5A623",
                    Duration = TimeSpan.FromSeconds(3),
                });
            }
        }
        _pending.Add(evt);
        // Trims anything beyond _maxPending + 1 by removing the lowest-priority entry that is not
        // an overload notice. It stops if only notices remain.
        while (_pending.Count > _maxPending + 1)
        {
            var drop = -1;
            for (var i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Kind == IslandEventKind.SystemOverloaded) continue;
                if (drop < 0 || _pending[i].Priority < _pending[drop].Priority) drop = i;
            }
            if (drop < 0) break;
            _pending.RemoveAt(drop);
        }
        return true;
    }

    private static TimeSpan ResolveDuration(IslandEvent? evt)
    {
        if (evt is null) return DefaultCompactDuration;
        // An explicit Duration on the event takes precedence over the per-kind defaults below.
        if (evt.Duration is { } duration) return duration;
        return evt.Kind switch
        {
            IslandEventKind.VolumeChanged or IslandEventKind.BrightnessChanged => TimeSpan.FromSeconds(2.2),
            IslandEventKind.MediaStarted or IslandEventKind.MediaTrackChanged => TimeSpan.FromSeconds(4.5),
            IslandEventKind.Notification or IslandEventKind.SocialMessage => TimeSpan.FromSeconds(6),
            IslandEventKind.BatteryCharging or IslandEventKind.BatteryLow => TimeSpan.FromSeconds(5),
            _ => DefaultCompactDuration,
        };
    }

    private void RaiseChanged(bool byUser)
    {
        IslandShape shape;
        IslandEvent? current;
        int pending;
        // The snapshot is taken under a new lock, so it can already include changes another thread
        // made after the mutation that triggered it.
        lock (_gate)
        {
            shape = _shape;
            current = _current;
            pending = _pending.Count;
        }
        Changed?.Invoke(this, new IslandStateChangedEventArgs
        {
            Shape = shape,
            Current = current,
            PendingCount = pending,
            ChangedByUser = byUser,
        });
    }
}
