using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Navigation;
using DynamicIsland.App.Services;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    private void CrossfadePages(
        FrameworkElement? previousElement,
        FrameworkElement nextElement,
        IslandPage previousPage,
        IslandPage nextPage)
    {
        // Skipped when motion is reduced, when nothing was shown before, or when the same element
        // is both sides; the caller has already made the incoming page the only visible one, so
        // the swap is then instant.
        if (_reducedMotion || previousElement is null || ReferenceEquals(previousElement, nextElement))
        {
            return;
        }

        // One deliberate crossfade can leave the outgoing page visible across several animation
        // frames. A burst of wheel input can start another fade before the first one completes;
        // without resetting every other cached page, those abandoned pages remained hit-testable
        // underneath the current one.
        foreach (var page in AllPages())
        {
            if (!ReferenceEquals(page, previousElement) &&
                !ReferenceEquals(page, nextElement) &&
                page.Visibility == Visibility.Visible)
            {
                page.BeginAnimation(OpacityProperty, null);
                page.Visibility = Visibility.Collapsed;
            }
        }

        // Direction comes from each page's position in PrimaryOrder: moving to a later page gives
        // +1, so the incoming page enters from +PageSlideDistance and the outgoing one leaves
        // toward -PageSlideDistance. A page outside PrimaryOrder gives index -1, direction 0, and
        // the change fades in place without sliding.
        var previousIndex = Array.IndexOf(ExpandedDeck.PrimaryOrder, previousPage);
        var nextIndex = Array.IndexOf(ExpandedDeck.PrimaryOrder, nextPage);
        var direction = previousIndex >= 0 && nextIndex >= 0
            ? Math.Sign(nextIndex - previousIndex)
            : 0;
        var travel = direction * PageSlideDistance;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        // The outgoing page must be visible again for its fade to show, because ShowOnly has
        // already collapsed it.
        previousElement.Visibility = Visibility.Visible;
        var outSlide = SlideTransformOf(previousElement);
        var outgoing = new DoubleAnimation
        {
            To = 0,
            Duration = new Duration(PageSlideDuration),
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        };
        // FillBehavior.Stop makes opacity and X snap back to their base values when the clock
        // ends, so this handler also clears the animation layers and zeroes X. That leaves a
        // reused page at rest when it comes back.
        outgoing.Completed += (_, _) =>
        {
            // A slow fade can finish after the deck has moved again. The outgoing element stays
            // visible only when it is the page currently shown; otherwise it clears itself.
            if (!(_shownPage is { } finishedPage && PageElement(finishedPage) == previousElement))
            {
                previousElement.Visibility = Visibility.Collapsed;
            }

            previousElement.BeginAnimation(OpacityProperty, null);
            if (outSlide is not null)
            {
                outSlide.BeginAnimation(TranslateTransform.XProperty, null);
                outSlide.X = 0;
            }
        };
        previousElement.BeginAnimation(OpacityProperty, outgoing);
        if (outSlide is not null && direction != 0)
        {
            outSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                To = -travel,
                Duration = new Duration(PageSlideDuration),
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }

        var slide = SlideTransformOf(nextElement);
        nextElement.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(PageSlideDuration))
        {
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        });
        if (slide is not null && direction != 0)
        {
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(travel, 0, new Duration(PageSlideDuration))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    // Seed a movable TranslateTransform on first use so the hot navigation path never rebuilds
    // the visual tree.
    private static TranslateTransform? SlideTransformOf(FrameworkElement element)
    {
        if (element.RenderTransform is TranslateTransform existing)
        {
            return existing;
        }

        // A transform is only created when the element has none or the identity. Any other
        // transform is left as it is and null is returned, so that page fades but does not slide.
        if (element.RenderTransform is null || element.RenderTransform == Transform.Identity)
        {
            var created = new TranslateTransform();
            element.RenderTransform = created;
            return created;
        }

        return null;
    }

    private void CompletePageChange()
    {
        // Measure the overlap with the page that was actually on screen. When the wheel has
        // advanced several stops before this tick runs, `_deck.Previous` names a page the user
        // never saw; measuring against it made the outgoing page hide while the incoming one had
        // not yet painted, leaving a panel-shaped void that only input could fill.
        var outgoing = _shownPage ?? _deck.Current;
        // A null previous element makes CrossfadePages return at once, so a change to the page
        // already on screen only repopulates it.
        var previousElement = outgoing == _deck.Current ? null : PageElement(outgoing);
        ShowOnly(_deck.Current);
        // The flag is set before the crossfade starts.
        _pageSwapInFlight = true;
        CrossfadePages(previousElement, PageElement(_deck.Current), outgoing, _deck.Current);
        // Keyboard ownership follows the new page before its content is filled.
        AcceptsKeyboardInput = PageNeedsTextInput(_deck.Current);
        PopulateCurrentPage();
        UpdatePageDots();
        SetTargetForShape(IslandShape.Expanded);
        RepositionIfNeeded();
        WarmPageLayout();
        StartRenderLoop();
    }

    /// <summary>
    /// Only pages that contain an editable surface claim keyboard ownership. Other pages remain
    /// shortcut-driven, which preserves game/browser shortcuts while an expanded surface is visible.
    /// </summary>
    private static bool PageNeedsTextInput(IslandPage page) =>
        page is IslandPage.Teleprompter or IslandPage.ChatAi or IslandPage.Launcher;

    private void UpdatePageDots()
    {
        var count = ExpandedDeck.PrimaryCount;
        var expanded = _lastAppliedShape == IslandShape.Expanded &&
                        ExpandedDeck.PrimaryOrder.Contains(_deck.Current);
        PageDots.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (!expanded)
        {
            // Clearing the cached announcement makes the next expansion set the automation name
            // again even if it lands on the same page.
            _pageAnnouncement = string.Empty;
            SyncNavProximityTimer();
            return;
        }

        // The row is rebuilt only when the count changes; otherwise slots and their handlers are
        // kept and only the active state is applied.
        if (count != _pageDotCount)
        {
            RebuildNavRow(count);
            _pageDotCount = count;
        }
        var activeIndex = _deck.Index;
        ApplyNavRowActivePage(activeIndex);
        PageDots.Margin = new Thickness(
            0,
            _deck.Current is IslandPage.Music or IslandPage.Lyrics ? 8 : 9,
            0,
            0);

        // The announcement is 1-based: index 0 of 6 reads "(1 dari 6)". It is only pushed to
        // automation when the text changes, so a repeat refresh of the same page raises no new
        // name change.
        var announcement = $"{PageLabel(_deck.Current)} ({activeIndex + 1} dari {count})";
        if (announcement != _pageAnnouncement)
        {
            _pageAnnouncement = announcement;
            AutomationProperties.SetName(PageDots, announcement);
        }
        SyncNavProximityTimer();
    }

    public static string PageLabel(IslandPage page) => page switch
    {
        IslandPage.Clipboard => "Clipboard",
        IslandPage.Music => "Musik",
        IslandPage.Teleprompter => "Teleprompter",
        IslandPage.Lyrics => "Lirik",
        IslandPage.Controls => "Kontrol sistem",
        IslandPage.Devices => "Baterai dan perangkat",
        IslandPage.ChatAi => "Chat AI",
        IslandPage.Notifications => "Notifikasi",
        IslandPage.Settings => "Pengaturan",
        IslandPage.Level => "Volume dan brightness",
        IslandPage.Launcher => "Aplikasi",
        IslandPage.Widgets => "Ringkasan sistem",
        IslandPage.Shelf => "Semat",
        _ => "Detail"
    };

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel paging works only on the expanded stage with a deck that can move. A wheel over
        // the chat or lyric scroll views is left alone so those lists can scroll.
        if (_lastAppliedShape != IslandShape.Expanded || !_deck.CanNavigate) return;
        if (IsInsideScrollableContent(e.OriginalSource as DependencyObject)) return;
        var elapsed = _frameClock.Elapsed;
        // The gate is advanced by the time since the previous wheel event; the very first event
        // has no earlier timestamp, so it is fed without advancing.
        if (_lastWheelAt != TimeSpan.MinValue) _wheelGate.Advance(elapsed - _lastWheelAt);
        _lastWheelAt = elapsed;
        var direction = _wheelGate.Feed(e.Delta);
        // With NonClientArea the wheel reaches this window both as a native
        // WM_MOUSEWHEEL and as the raised WPF event. A consumed gesture must
        // still be eaten here, or the second delivery grants it a second page.
        if (direction == 0) { e.Handled = true; return; }
        // Wheel-down gives a negative Delta; negating the gate's direction maps it to the next
        // page. The event is only marked handled when a page actually changed.
        if (NavigatePages(-direction)) e.Handled = true;
    }

    /// <summary>
    /// True when the native event originated inside any of the expanded page's real scroll views
    /// (the chat scroll view or the lyric list). Walks the visual ancestors; the caller only pays
    /// this cost while the expanded stage is showing.
    /// </summary>
    private bool IsInsideScrollableContent(DependencyObject? node)
    {
        for (; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, ChatScroll) || ReferenceEquals(node, LyricsList))
            {
                return true;
            }
        }

        return false;
    }

    private bool HandlePageKeys(System.Windows.Input.KeyEventArgs e)
    {
        if (_lastAppliedShape != IslandShape.Expanded || !_deck.CanNavigate) return false;
        // Home and End jump to the first and last primary pages; any other key is left for the
        // rest of the window.
        return e.Key switch
        {
            Key.PageDown or Key.Down => NavigatePages(1),
            Key.PageUp or Key.Up => NavigatePages(-1),
            Key.Home => SelectPage(ExpandedDeck.PrimaryOrder[0]),
            Key.End => SelectPage(ExpandedDeck.PrimaryOrder[^1]),
            _ => false
        };
    }

    private void TraceNavigation(string source, IslandPage page)
    {
        if (!_navTrace) return;
        Log.Info($"[NAV] {source} -> {page} ({_deck.Index + 1}/{_deck.Count})");
    }

    public bool NavIconsVisible => _navRow.IconsVisible;
    public double NavRowProgress => Math.Clamp(_navRowSpring.Value, 0, 1);
    public double NavRowWidth => PageDots.ActualWidth;

    private void RebuildNavRow(int count)
    {
        PageDots.Children.Clear();
        _navSlots.Clear();
        for (var i = 0; i < count; i++)
        {
            var page = ExpandedDeck.PrimaryOrder[i];
            var dotScale = new ScaleTransform(1, 1);
            var iconScale = new ScaleTransform(1, 1);
            // Dot, icon and hit target span the same slot; the Grid's alignment stacks them
            // without per-frame margin math.
            var dot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = NavDotIdleBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = dotScale
            };
            var icon = new TextBlock
            {
                Text = NavRowIcons.Glyph(page),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = NavIconIdleBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = iconScale
            };
            var host = new Grid
            {
                Width = NavDotSlotWidth,
                Height = NavRowHeight,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            host.Children.Add(dot);
            host.Children.Add(icon);
            var slot = new NavSlot
            {
                Host = host,
                Dot = dot,
                Icon = icon,
                DotScale = dotScale,
                IconScale = iconScale,
                Page = page
            };
            host.MouseLeftButtonDown += OnNavSlotPressed;
            _navSlots.Add(slot);
            PageDots.Children.Add(host);
        }
        // New slots start at the current spring value, so a rebuild while icons are showing does
        // not flash back to dots.
        _navRowAnimating = true;
        ApplyNavRowProgress(_navRowSpring.Value);
    }

    private void OnNavSlotPressed(object? sender, MouseButtonEventArgs e)
    {
        // Handled=true suppresses the drag that a press elsewhere initiates.
        e.Handled = true;
        // Only presses coming from a slot Grid in the current row navigate; a press from a stale
        // host is dropped after being marked handled.
        if (sender is not Grid host) return;
        NavSlot? slot = null;
        foreach (var candidate in _navSlots) if (ReferenceEquals(candidate.Host, host)) { slot = candidate; break; }
        if (slot is null) return;
        SelectPage(slot.Page);
        // A page button is local navigation. The surface continues as a non-pinned hover
        // expansion, so its leave/click-away closing contract remains valid.
        _pinned = false;
        _suppressHoverCollapse = false;
        _isExpandedByHover = true;
        _holdCollapsedUntilPointerLeaves = false;
    }

    // Accent used exclusively on the current page.
    private void ApplyNavRowActivePage(int activeIndex)
    {
        for (var i = 0; i < _navSlots.Count; i++)
        {
            var slot = _navSlots[i];
            var active = i == activeIndex;
            slot.Dot.Fill = active ? NavDotActiveBrush : NavDotIdleBrush;
            // The active dot widens from 5 to 16 and its slot uses the wider
            // NavDotActiveSlotWidth, which ApplyNavRowProgress uses as the dots-end width.
            slot.Dot.Width = active ? 16 : 5;
            slot.DotSlotWidth = active ? NavDotActiveSlotWidth : NavDotSlotWidth;
            slot.Icon.Foreground = active ? NavIconActiveBrush : NavIconIdleBrush;
            AutomationProperties.SetName(
                slot.Host,
                active ? PageLabel(slot.Page) + ", halaman aktif" : PageLabel(slot.Page));
        }
    }

    // --- Row animation -------------------------------------------------------------------------
    // The whole row runs ONE shared timeline (0 = dots, 1 = icons). Each slot only owns a slight
    // delay, so its own portion of the run is shifted (LocalProgress below).
    private void StepNavRow(double deltaSeconds)
    {
        if (_navSlots.Count == 0)
        {
            _navRowAnimating = false;
            return;
        }
        var target = _navRow.IconsVisible ? 1d : 0d;
        // Reduced motion snaps the spring to the target, so the row changes in one step while
        // still going through ApplyNavRowProgress.
        if (_reducedMotion)
        {
            _navRowSpring.SnapTo(target);
        }
        else
        {
            _navRowSpring.SetTarget(target);
            _navRowSpring.Step(deltaSeconds, SpringOptions.NavRow);
        }
        ApplyNavRowProgress(_navRowSpring.Value);
        if (_navRowSpring.IsAtRest) _navRowAnimating = false;
    }

    private void ApplyNavRowProgress(double t)
    {
        for (var i = 0; i < _navSlots.Count; i++)
        {
            var slot = _navSlots[i];
            var local = LocalProgress(t, slot.Delay);
            var dotSlotWidth = slot.DotSlotWidth;
            // Width interpolates from the slot's dot width to NavIconSlotWidth. With a dot width
            // of 10, an icon width of 30 and local 0.5, the width is 20.
            var width = dotSlotWidth + (NavIconSlotWidth - dotSlotWidth) * local;
            // Width is the one genuinely geometric change — it may NOT come from a render
            // transform (the scales below cannot change layout).
            slot.Host.Width = width;
            slot.Dot.Opacity = 1 - local;
            slot.Icon.Opacity = local;
            // Dots shrink to 65% while icons grow from 72% to 100%, so the two cross-fade around
            // the same centre.
            var dotScale = 1 - 0.35 * local;
            slot.DotScale.ScaleX = dotScale;
            slot.DotScale.ScaleY = dotScale;
            var iconScale = 0.72 + 0.28 * local;
            slot.IconScale.ScaleX = iconScale;
            slot.IconScale.ScaleY = iconScale;
        }
    }

    /// <summary>A slot's share of the shared run: shifted by its delay, clamped to [0,1].</summary>
    private static double LocalProgress(double t, double delay)
    {
        // With delay 0.2 and t 0.6, local = (0.6 - 0.2) / 0.8 = 0.5. A delay of 1 or more leaves
        // no span, so the slot jumps straight to 1 once t reaches 1.
        var span = 1 - delay;
        if (span <= 0) return t >= 1 ? 1 : 0;
        return Math.Clamp((t - delay) / span, 0, 1);
    }

    private void OnNavRowModeChanged() {
        if (_navRow.IconsVisible)
        {
            // The stagger spreads outward from the slot under the cursor. Each step of distance
            // adds NavStaggerStep, capped at NavStaggerMax, and the origin is clamped into the
            // row. Delays are only recomputed on the way to icons, so the return to dots reuses
            // them.
            _navStaggerOrigin = Math.Clamp(NearestSlotIndex(_navCursorOffsetDip), 0, Math.Max(0, _navSlots.Count - 1));
            for (var i = 0; i < _navSlots.Count; i++)
            {
                var distance = Math.Abs(i - _navStaggerOrigin);
                _navSlots[i].Delay = Math.Min(NavStaggerMax, NavStaggerStep * distance);
            }
        }
        _navRowAnimating = true;
        StartRenderLoop();
    }

    /// <summary>The slot the cursor is over, from its x offset inside the dot row.</summary>
    private int NearestSlotIndex(double offsetDip)
    {
        // With no measurable cursor, which is the infinite distance sent while off stage, the
        // middle slot is used as the origin.
        if (double.IsInfinity(offsetDip) || _navSlots.Count == 0) return _navSlots.Count / 2;
        var slotWidth = Math.Max(1, NavDotSlotWidth);
        // The index is measured against the dot slot width, not the live widened widths. An offset
        // left of the row gives a negative index, which the caller clamps.
        return (int)Math.Round(Math.Floor(offsetDip / slotWidth), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Proximity tick: measures the live cursor-to-row distance and feeds the open/close contract.
    /// Runs on a self-managing timer that sleeps whenever the pill is not the expanded stage.
    /// </summary>
    private void OnNavProximityTick(object? sender, EventArgs e)
    {
        var now = _frameClock.Elapsed;
        // The first tick after a restart reports 0 ms, so time spent while the timer was stopped
        // is not counted.
        var elapsedMs = _navTickAt == TimeSpan.MinValue ? 0 : Math.Max(0, (now - _navTickAt).TotalMilliseconds);
        _navTickAt = now;
        var onStage = _lastAppliedShape == IslandShape.Expanded && PageDots.Visibility == Visibility.Visible;
        var distance = onStage ? NavRowDistanceDip() : double.PositiveInfinity;
        if (_navRow.Step(distance, onStage, elapsedMs)) OnNavRowModeChanged();
    }

    /// <summary>
    /// Screen-space distance (DIP) from the cursor to the nav row's bounding box. Zero while the
    /// cursor is over the row. Also records the cursor's x offset inside the row.
    /// </summary>
    private double NavRowDistanceDip()
    {
        // A verification override replaces the pointer probe entirely, including the visibility
        // checks.
        if (_navProximityOverride is { } forced) return forced;
        if (!IsVisible || PageDots.ActualWidth <= 0 || PageDots.ActualHeight <= 0) return double.PositiveInfinity;
        Point origin;
        // PointToScreen throws when the row has no presentation source; that case is treated as
        // out of range.
        try { origin = PageDots.PointToScreen(new Point(0, 0)); }
        catch (InvalidOperationException) { return double.PositiveInfinity; }
        var scale = DeviceScale();
        var left = origin.X;
        var top = origin.Y;
        // PointToScreen returns device pixels, so the DIP size is scaled up before comparing
        // against Cursor.Position, and the results are divided by the scale again. At scale 1.5 a
        // row 100 DIP wide spans 150 px.
        var right = left + PageDots.ActualWidth * scale;
        var bottom = top + PageDots.ActualHeight * scale;
        var cursor = System.Windows.Forms.Cursor.Position;
        var dx = Math.Max(0, Math.Max(left - cursor.X, cursor.X - right));
        var dy = Math.Max(0, Math.Max(top - cursor.Y, cursor.Y - bottom));
        _navCursorOffsetDip = (cursor.X - left) / scale;
        return Math.Sqrt(dx * dx + dy * dy) / scale;
    }

    /// <summary>
    /// The proximity timer runs only while the expanded stage is shown; otherwise it
    /// stops and the row returns to dots.
    /// </summary>
    private void SyncNavProximityTimer()
    {
        if (PageDots.Visibility == Visibility.Visible && IsLoaded)
        {
            if (!_navProximityTimer.IsEnabled)
            {
                _navTickAt = TimeSpan.MinValue;
                _navProximityTimer.Start();
            }
        }
        else
        {
            _navProximityTimer.Stop();
            // Stopping resets the row to dots at once, so the next expansion starts from dots
            // rather than from the previous spring state.
            _navRow.Reset();
            _navRowSpring.SnapTo(0);
            ApplyNavRowProgress(0);
            _navRowAnimating = false;
        }
    }

    /// <summary>
    /// Verification hook: feed the control a known distance in place of the pointer probe
    /// until cleared with null.
    /// </summary>
    internal void SetNavProximityForVerification(double? distanceDip)
    {
        _navProximityOverride = distanceDip;
        // No real wall time passes in a synchronous probe; resampling against the epoch a previous
        // tick left behind would measure that as elapsed time.
        _navTickAt = TimeSpan.MinValue;
        OnNavProximityTick(null, EventArgs.Empty);
    }

    /// <summary>Verification hook: advance the control by an exact simulated span.</summary>
    internal void PumpNavRowForVerification(double distanceDip, double elapsedMs)
    {
        var onStage = _lastAppliedShape == IslandShape.Expanded && PageDots.Visibility == Visibility.Visible;
        if (_navRow.Step(distanceDip, onStage, elapsedMs)) OnNavRowModeChanged();
        // The step is at least 1 ms, so a zero span still advances the spring.
        StepNavRow(Math.Max(0.001, elapsedMs / 1000.0));
    }

    /// <summary>Verification hook: drive a fixed probe until dilation reaches rest.</summary>
    internal void PumpNavRowToRestForVerification(double distanceDip)
    {
        _navProximityOverride = distanceDip;
        // The loop is capped at 200 steps of 16 ms, about 3.2 s of simulated time, so a spring
        // that never settles cannot hang the probe.
        for (var i = 0; i < 200; i++)
        {
            PumpNavRowForVerification(distanceDip, 16);
            if (!_navRowAnimating && _navRowSpring.IsAtRest) break;
        }
    }

    internal string? NavSlotGlyph(int index) =>
        index >= 0 && index < _navSlots.Count ? _navSlots[index].Icon.Text : null;

    internal int NavSlotCount => _navSlots.Count;
    internal bool NavRowAnimating => _navRowAnimating;

    /// <summary>
    /// Verification hook: deliver a real left-button press to slot N's Grid through
    /// the same handler a mouse press uses, proving hit-testing and navigation are
    /// wired without synthesizing an OS input event.
    /// </summary>
    internal bool SimulateNavSlotClickForVerification(int index)
    {
        if (index < 0 || index >= _navSlots.Count) return false;
        var slot = _navSlots[index];
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = MouseLeftButtonDownEvent,
            Source = slot.Host
        };
        slot.Host.RaiseEvent(args);
        return args.Handled;
    }

    internal bool IsPinnedForVerification => _pinned;
    internal bool IsPressedForVerification => _pressed;

    internal string DescribeNavRowLayoutForVerification()
    {
        try
        {
            var rowInSurface = PageDots.TransformToAncestor(IslandSurface).Transform(new Point(0, 0));
            var rowInBody = PageDots.TransformToAncestor(SurfaceRoot).Transform(new Point(0, 0));
            return $"row x={rowInSurface.X:F1} w={PageDots.ActualWidth:F1} " +
                   $"bodyRelX={rowInBody.X:F1} " +
                   $"surface={IslandSurface.ActualWidth:F1} " +
                   $"body={SurfaceRoot.ActualWidth:F1} bodyMargin={SurfaceRoot.Margin.Left:F1} " +
                   $"rowCenter={rowInSurface.X + PageDots.ActualWidth / 2:F1} " +
                   $"bodyCenter={SurfaceRoot.Margin.Left + SurfaceRoot.ActualWidth / 2:F1}";
        }
        catch (InvalidOperationException) { return "row layout: tidak terhubung ke visual tree"; }
    }
    private void UpdateNotificationsPage()
    {
        var entries = AllNotificationEntries;
        var now = DateTimeOffset.Now;
        // The platform is detected once from the source app + text, then every avatar/dot reads it.
        // Unread rows come first.
        var rows = entries.Select(entry => new NotifRow
        {
            Platform = PlatformFor(entry.App, entry.Title, entry.Detail),
            Author = string.IsNullOrWhiteSpace(entry.App) ? "Notifikasi" : entry.App,
            Chat = string.IsNullOrWhiteSpace(entry.Detail) ? string.Empty : entry.Detail,
            Snippet = entry.Title,
            Time = entry.AgeLabel(now),
            Key = KeyFor(entry),
            Unread = !_readNotifications.Contains(KeyFor(entry))
        }).Where(row => _notifFilter is null || row.Platform == _notifFilter)
          .OrderByDescending(row => row.Unread).ToList();
        NotifList.Children.Clear();
        foreach (var row in rows) NotifList.Children.Add(CreateNotifRow(row));
        if (rows.Count == 0)
        {
            // The empty message tells apart having no notifications at all from having only ones
            // the active filter hides.
            var caption = entries.Count == 0
                ? "Belum ada notifikasi. Notifikasi Windows akan muncul di sini."
                : "Tidak ada pesan pada filter ini.";
            NotifList.Children.Add(new TextBlock { Text = caption, FontSize = 13, Foreground = Brush(128, 255, 255, 255), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 12, 2, 0) });
        }
        SyncNotifCount(entries);
    }

    /// <summary>True while at least one notification is still unopened.</summary>
    private bool HasUnreadNotifications => AllNotificationEntries.Any(entry => !_readNotifications.Contains(KeyFor(entry)));

    /// <summary>
    /// Windows notifications and the chat server's messages of this session, newest first. A
    /// message is a row with its author, text and platform.
    /// </summary>
    private IReadOnlyList<NotificationEntry> AllNotificationEntries =>
        (_chatServer?.Entries ?? Array.Empty<Core.Chat.ChatMessage>())
            .Select(message => new NotificationEntry(message.Author, message.Text, message.PlatformLabel, message.SentAt))
            .Concat(_providers?.NotificationEntries ?? Array.Empty<NotificationEntry>())
            .OrderByDescending(entry => entry.ReceivedAt)
            .ToList();
    /// <summary>
    /// The read key joins App, Title and Detail with a unit separator, so field boundaries cannot
    /// shift between fields. Two entries with the same three fields share one read state.
    /// </summary>
    private static string KeyFor(NotificationEntry entry) => $"{entry.App}\u001F{entry.Title}\u001F{entry.Detail}";
}
