/*
 * Runs a scripted self-check of page navigation, wheel handling, the dot and icon row, and
 * nav-slot clicks, then shuts the app down. Start fills a queue of actions, and a timer runs one
 * action per tick, so each step sees the effects of the one before it after the dispatcher has
 * processed them. Several checks are split across two steps: one acts and the next inspects, which
 * leaves a tick for the overlay to react. Every check appends a PASS or FAIL entry through Record.
 * The last queued step, Finish, logs all entries with a pass and fail count and calls the shutdown
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Automatic check of page navigation and the hover-reveal icon row.
/// </summary>
internal sealed class NavigationCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly IEventBus _bus;
    private readonly System.Action _shutdown;
    /// <summary>
    /// One step runs every 700 ms at Background priority, so published events, layout and animation
    /// work queued at higher priority are processed between steps.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Entries have the form "name=PASS" or "name=FAIL", and Finish relies on this when it counts
    /// failures.
    /// </summary>
    private readonly List<string> _results = [];
    private readonly Queue<System.Action> _steps = new();

    public NavigationCheckRunner(OverlayWindow overlay, IEventBus bus, System.Action shutdown)
    {
        _overlay = overlay;
        _bus = bus;
        _shutdown = shutdown;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(700),
        };
        _timer.Tick += (_, _) => RunNext();
    }

    public void Start()
    {
        // Turns off real pointer input, so that only the simulated pointer and wheel calls below
        // drive the row and pages.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        // Publish a chat message and a volume change so the deck has content.
        _steps.Enqueue(() => _bus.Publish(SampleChatEvent()));
        _steps.Enqueue(() => _bus.Publish(SampleVolumeEvent()));

        // Expands the panel and fixes the page set to three pages, so the navigation checks have
        // more than one page to move through.
        _steps.Enqueue(() =>
        {
            _overlay.ShowLevelPanel();
            _overlay.SetPagesForVerification(
                [IslandPage.Widgets, IslandPage.Level, IslandPage.Notifications]);
        });
        // Collapses the panel and makes a first navigation attempt while collapsed; its result is
        // not recorded here.
        _steps.Enqueue(() =>
        {
            _overlay.CollapsePanel();
            IslandPage before = _overlay.CurrentPage;
            _overlay.NavigatePages(1);
            // Navigation must be ignored while collapsed.
        });
        _steps.Enqueue(() =>
        {
            // Runs one tick after the collapse, when the collapse has settled, and passes only if
            // navigation reports no move.
            bool moved = _overlay.NavigatePages(1);
            Record("collapse-state-ignores-navigation", !moved);
        });
        _steps.Enqueue(() =>
        {
            // Re-expands with the same three pages, because the navigation checks that follow need
            // the panel open.
            _overlay.ShowLevelPanel();
            _overlay.SetPagesForVerification(
                [IslandPage.Widgets, IslandPage.Level, IslandPage.Notifications]);
        });
        _steps.Enqueue(() =>
        {
            int count = _overlay.PageCount;
            Record("has-multiple-pages", count > 1);

            IslandPage before = _overlay.CurrentPage;
            bool moved = _overlay.NavigatePages(1);
            // Requires both a reported move and an actual change of page, so a call that claims
            // success without changing the page still fails.
            Record("navigate-moves-page", moved && _overlay.CurrentPage != before);
        });
        _steps.Enqueue(() =>
        {
            // A full loop through every primary page must return to the start.
            int loopLength = ExpandedDeck.PrimaryCount;
            IslandPage start = _overlay.CurrentPage;
            // Forward navigation must cycle with a period of PrimaryCount: after that many single
            // steps the page must equal the start page.
            for (int i = 0; i < loopLength; i++)
            {
                _overlay.NavigatePages(1);
            }
            Record($"navigation-wraps(from={start},now={_overlay.CurrentPage})",
                _overlay.CurrentPage == start);
        });
        _steps.Enqueue(() =>
        {
            IslandPage start = _overlay.CurrentPage;
            _overlay.NavigatePages(-1);
            IslandPage backward = _overlay.CurrentPage;
            _overlay.NavigatePages(1);
            // Requires that the backward step really left the start page, so a step of -1 that
            // does nothing cannot pass merely by staying put.
            Record("backward-then-forward-returns",
                _overlay.CurrentPage == start && backward != start);
        });
        // The wheel is deliberately dull: a sub-threshold delta accumulates
        // rather than acting, one notch is exactly one page, and a fresh notch
        // inside the cooldown is dropped.
        _steps.Enqueue(() =>
        {
            _overlay.ResetWheelForVerification();
            IslandPage page = _overlay.CurrentPage;
            const int smallDelta = 40;

            // Small deltas add up until together they move exactly one page.
            int burstNet = 0;
            // Three deltas of 40 add up to 120, one standard Windows wheel notch, so together they
            // must produce exactly one page move.
            for (int i = 0; i < 3; i++)
            {
                burstNet += System.Math.Abs(_overlay.FeedWheelForVerification(smallDelta,
                    TimeSpan.FromMilliseconds(16)));
            }
            Record("wheel-accumulates-small-deltas", burstNet == 1);
            Record("wheel-moved-exactly-one-page", _overlay.CurrentPage != page);

            // Further notches inside the cooldown window must be dropped.
            int leaked = 0;
            // Ten full notches arrive 5 ms apart, only 50 ms in all, which is inside the cooldown,
            // so the summed moves must stay zero.
            for (int i = 0; i < 10; i++)
            {
                leaked += System.Math.Abs(_overlay.FeedWheelForVerification(
                    120, TimeSpan.FromMilliseconds(5)));
            }
            Record("wheel-cooldown-blocks-burst", leaked == 0);
        });
        _steps.Enqueue(() =>
        {
            // Starts from a reset wheel state, so the 300 ms gap tests one clean notch and not
            // what is left over from the burst above.
            _overlay.ResetWheelForVerification();
            int moved = System.Math.Abs(_overlay.FeedWheelForVerification(
                120, TimeSpan.FromMilliseconds(300)));
            Record("wheel-works-after-cooldown", moved == 1);
        });
        _steps.Enqueue(() =>
        {
            // The dot count is compared with the number of primary pages, not with the three pages
            // set above.
            Record(
                $"dots-match-menu-count(dots={_overlay.PageDotCount}," +
                $"menu={ExpandedDeck.PrimaryCount})",
                _overlay.PageDotCount == ExpandedDeck.PrimaryCount);
            Record("dots-visible", _overlay.PageDotsVisible);
        });
        _steps.Enqueue(() =>
        {
            // Pointer close (on the island, 4 px away): icons must unfurl.
            for (int i = 0; i < 40; i++)
            {
                _overlay.PumpNavRowForVerification(4, 16);
            }
            Record(
                $"icons-appear-when-near(visible={_overlay.NavIconsVisible}," +
                $"progress={_overlay.NavRowProgress:F2})",
                _overlay.NavIconsVisible && _overlay.NavRowProgress > 0.99);
        });
        _steps.Enqueue(() =>
        {
            // Pointer far away: icons must fold back into dots.
            for (int i = 0; i < 60; i++)
            {
                _overlay.PumpNavRowForVerification(400, 16);
            }
            Record(
                $"dots-return-when-far(visible={_overlay.NavIconsVisible}," +
                $"progress={_overlay.NavRowProgress:F2})",
                !_overlay.NavIconsVisible && _overlay.NavRowProgress < 0.01);
        });
        _steps.Enqueue(() =>
        {
            // A nav-slot click is a page selection. It must never set Pinned,
            // and it must move only the current page.
            bool pinnedBefore = _overlay.IsPinnedForVerification;
            IslandPage pageBefore = _overlay.CurrentPage;
            // Picks the first primary page that is not the current one, so the click always asks
            // for a real change of page.
            IslandPage target = ExpandedDeck.PrimaryOrder.First(page => page != pageBefore);

            bool handled = _overlay.SimulateNavSlotClickForVerification(
                System.Array.IndexOf(ExpandedDeck.PrimaryOrder, target));

            Record($"slot-click-handled(handled={handled})", handled);
            Record($"slot-click-selects-page(from={pageBefore},to={_overlay.CurrentPage})",
                _overlay.CurrentPage == target);
            // Only the pinned state after the click decides the result; the state before it
            // appears in the label for diagnosis.
            Record(
                $"slot-click-does-not-pin(pinned={pinnedBefore}->{_overlay.IsPinnedForVerification})",
                !_overlay.IsPinnedForVerification);
        });
        // The collapse gets its own step, and the next step checks the result without pumping any
        // frames, so the row must already be at rest.
        _steps.Enqueue(() => _overlay.CollapsePanel());
        _steps.Enqueue(() =>
        {
            Record(
                $"dots-hidden-when-collapsed(visible={_overlay.PageDotsVisible}," +
                $"shape={_overlay.DescribeShapeForVerification()})",
                !_overlay.PageDotsVisible);
            // Collapse must put the row straight to rest, not glide.
            Record($"row-width-resets-on-hide(progress={_overlay.NavRowProgress:F2})",
                _overlay.NavRowProgress < 0.01);
        });
        // Finish is queued last, so it runs only after every check has recorded its result.
        _steps.Enqueue(Finish);

        _timer.Start();
    }

    private void RunNext()
    {
        // Finish already stops the timer, so this branch is only a guard in case a tick arrives
        // with the queue empty.
        if (_steps.Count == 0)
        {
            _timer.Stop();
            return;
        }

        _steps.Dequeue()();
    }

    private void Record(string name, bool ok)
    {
        _results.Add($"{name}={(ok ? "PASS" : "FAIL")}");
    }

    private void Finish()
    {
        // An ordinal EndsWith check works because every entry ends in exactly PASS or FAIL.
        int failures = _results.Count(result => result.EndsWith("FAIL", System.StringComparison.Ordinal));
        Log.Info("[NAVCHECK] " + string.Join(" ", _results));
        // Invariant culture keeps the summary counts formatted the same way on any machine.
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"[NAVCHECK] selesai: {_results.Count - failures} lulus, {failures} gagal"));
        System.Console.WriteLine("[NAVCHECK] " + string.Join(" ", _results));
        _timer.Stop();
        _shutdown();
    }

    /// <summary>
    /// Both sample events are passive and last 120 s, far longer than the run itself, which is 18
    /// steps of 700 ms, about 12.6 s, so the deck keeps its content to the end.
    /// </summary>
    private static IslandEvent SampleChatEvent()
    {
        return new IslandEvent
        {
            Kind = IslandEventKind.SocialMessage,
            Source = EventSource.Social,
            Priority = EventPriority.Passive,
            Title = "Rina",
            Detail = "Pesan contoh untuk navigasi",
            Glyph = "\uE8BD",
            Accent = "#8A9CFF",
            Duration = TimeSpan.FromSeconds(120),
        };
    }

    private static IslandEvent SampleVolumeEvent()
    {
        return new IslandEvent
        {
            Kind = IslandEventKind.VolumeChanged,
            Source = EventSource.System,
            Priority = EventPriority.Passive,
            Title = "Volume 44%",
            Detail = "Speaker",
            Glyph = "\uE767",
            Accent = "#5B8CFF",
            Duration = TimeSpan.FromSeconds(120),
        };
    }
}
