/*
 * Drives the island's volume and brightness sliders, its music and lyrics pages, and the switching
 * between expanded pages. Slider drags and progress-bar seeks use mouse capture plus a flag
 * (_draggingLevel, _seekDragging) that mouse up or lost capture clears. UpdateMusicPage copies the
 * current media snapshot into both the music and lyrics pages. Lyrics are fetched once per track
 * key and shown only if that key is still current when the fetch completes. Timed lines are
 * highlighted by a binary search on the playback position. ShowPage refreshes the page deck, picks
 * hover or pinned mode from the pointer position, and either swaps pages or runs the full expand
 * sequence.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.Core;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Music;
using System.Collections.Generic;


namespace DynamicIsland.App.Views;

public partial class OverlayWindow : Window
{
    private void OnLevelTrackDown(object sender, MouseButtonEventArgs e, LevelTrack track)
    {
        // Presses are marked handled even when refused, so a disabled slider still takes the click
        // instead of letting it bubble to the window.
        if (!_allowLevelDrag || !IsLevelAvailable(track))
        {
            e.Handled = true;
            return;
        }

        // Stored so move events know which slider to drive; capture keeps move and up events
        // arriving after the pointer leaves the track.
        _draggingLevel = track;
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
        // The level jumps to the press point at once, not only after the first move.
        SetLevelFromPointer(track, e.GetPosition((IInputElement)sender));
    }

    private void OnLevelTrackMove(object sender, MouseEventArgs e)
    {
        // Checking the button as well means a drag whose up event was missed stops changing the
        // level once the button is released.
        if (_draggingLevel == LevelTrack.None || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        SetLevelFromPointer(_draggingLevel, e.GetPosition((IInputElement)sender));
        e.Handled = true;
    }

    private void OnLevelTrackUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggingLevel == LevelTrack.None)
        {
            return;
        }

        // Capture release also raises LostMouseCapture, which clears the same field, so either
        // path ends the drag.
        _draggingLevel = LevelTrack.None;
        ((UIElement)sender).ReleaseMouseCapture();
        e.Handled = true;
    }

    private void LevelTrack_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Ends a drag that lost capture without a matching up event, so later moves leave the
        // level alone.
        _draggingLevel = LevelTrack.None;
    }

    private void VolumeIcon_Click(object sender, RoutedEventArgs e)
    {
        _providers?.ToggleMute();
        // Refreshed directly rather than waiting for a provider event, so the icon and label
        // follow the click immediately.
        UpdateLevelPage();
    }

    private void SetLevelFromPointer(LevelTrack track, Point position)
    {
        var bounds = track == LevelTrack.Volume ? VolumeTrack : BrightnessTrack;
        var thumb = track == LevelTrack.Volume ? VolumeThumb : BrightnessThumb;
        // The pointer X is relative to the track; LevelSliderMath receives the track width and the
        // thumb width to turn it into a percent.
        SetLevel(track, LevelSliderMath.PercentFromPosition(position.X, bounds.ActualWidth, thumb.Width));
    }

    private void SetLevel(LevelTrack track, int percent)
    {
        if (_providers is null)
        {
            return;
        }

        if (track == LevelTrack.Volume)
        {
            _providers.SetVolume(percent);
            // The label reads the mute state back from the provider after the set, so it reflects
            // whatever SetVolume did to mute; brightness is passed as never muted.
            ApplyLevel(LevelTrack.Volume, percent, LevelSliderMath.Label(percent, _providers.Volume.IsMuted, true), true);
        }
        else
        {
            _providers.SetBrightness(percent);
            ApplyLevel(LevelTrack.Brightness, percent, LevelSliderMath.Label(percent, false, true), true);
        }
    }

    private bool IsLevelAvailable(LevelTrack track)
    {
        // Without providers neither slider is available, so presses are swallowed by
        // OnLevelTrackDown.
        if (_providers is null)
        {
            return false;
        }

        return track == LevelTrack.Volume
            ? _providers.Volume.IsAvailable
            : _providers.Brightness.IsAvailable;
    }

    private void OnLevelChangedFromProvider(object? sender, EventArgs e)
    {
        // Only visible pages are redrawn; hidden ones are refreshed when shown through
        // ShowLevelPanel or PrimeLevelPanel.
        RefreshLevelPanelIfVisible();
        // The Mute chip follows the same volume state.
        if (ControlsPage.Visibility == Visibility.Visible) UpdateControlsPage();
    }

    internal void RefreshLevelPanelIfVisible()
    {
        if (LevelPage.Visibility == Visibility.Visible)
        {
            UpdateLevelPage();
        }
    }

    public void ShowLevelPanel()
    {
        ShowPage(IslandPage.Level);
        // Runs even when ShowPage refused to show the page because the island is hidden, so the
        // slider contents are current when it appears.
        PrimeLevelPanel();
    }

    public void PrimeLevelPanel()
    {
        UpdateLevelPage();
    }

    private bool HasRealMedia
    {
        get
        {
            // These media read-throughs fall back to no track, zero seconds and not playing while
            // _providers is null.
            return _providers?.Media.HasTrack ?? false;
        }
    }

    private double CurrentPosition
    {
        get
        {
            return _providers?.Media.Position.TotalSeconds ?? 0;
        }
    }

    private double CurrentDuration
    {
        get
        {
            return _providers?.Media.Duration.TotalSeconds ?? 0;
        }
    }

    private bool IsPlaying
    {
        get
        {
            return _providers?.Media.IsPlaying ?? false;
        }
    }

    public void ShowMusicPanel()
    {
        ShowPage(IslandPage.Music);
    }

    public void ShowLyricsPanel()
    {
        ShowPage(IslandPage.Lyrics);
    }

    private void UpdateMusicPage()
    {
        // A missing provider is treated like the empty snapshot, which takes the placeholder
        // branch.
        var media = _providers?.Media ?? Core.Providers.MediaSnapshot.Empty;
        if (media.HasTrack)
        {
            MusicTitle.Text = media.Title;
            MusicArtist.Text = MediaArtistLine(media);
            LyricsTitle.Text = media.Title;
            LyricsArtist.Text = MediaArtistLine(media);
            SetTransportEnabled(true);
            ApplyAlbumArt(media);
        }
        else
        {
            // The lyrics page copies these placeholder texts, and disabling the transport also
            // swaps both covers to the neutral gradient.
            MusicTitle.Text = "Tidak ada pemutar";
            MusicArtist.Text = "Putar lagu di aplikasi lain";
            LyricsTitle.Text = MusicTitle.Text;
            LyricsArtist.Text = MusicArtist.Text;
            SetTransportEnabled(false);
        }

        RenderPlayIcons();
        RenderProgress();
        // BuildLyrics returns early while the track key is unchanged, so calling this on every
        // media update does not refetch lyrics.
        BuildLyrics();
        RenderLyricHighlight();
        UpdateCompactMedia();
    }

    private static string MediaArtistLine(Core.Providers.MediaSnapshot media)
    {
        // Whitespace-only artist and album values count as missing, falling through to album and
        // then to an empty line.
        if (!string.IsNullOrWhiteSpace(media.Artist))
        {
            return media.Artist;
        }

        if (!string.IsNullOrWhiteSpace(media.Album))
        {
            return media.Album;
        }

        return string.Empty;
    }

    private void ApplyAlbumArt(Core.Providers.MediaSnapshot media)
    {
        var brush = CoverBrush(media);
        CoverMusic.Background = brush;
        CoverLyrics.Background = brush;
    }

    /// <summary>The album art of the current track, or a fixed gradient from its title.</summary>
    private Brush CoverBrush(Core.Providers.MediaSnapshot media)
    {
        // The art comes from the provider rather than from the snapshot passed in, while the
        // gradient fallback uses the snapshot's title.
        var art = _providers?.MediaArt;
        if (art is null)
        {
            // Fallback: no album art - generate a fixed gradient from the track title.
            return GradientFor(media.Title);
        }
        // A frozen brush can be shared by every cover and costs less to render.
        var brush = new ImageBrush(art) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        return brush;
    }

    private static Brush GradientFor(string seed)
    {
        // Same title always gives the same hue; e.g. "A": 17*31+65 = 592, 592 % 360 = 232.
        // Overflow wraps because of unchecked, and Math.Abs folds negative remainders into 0..359.
        var hash = 17;
        foreach (var ch in seed)
        {
            hash = unchecked(hash * 31 + ch);
        }

        var hue = Math.Abs(hash % 360);
        // Both stops share the hue; the stronger, darker stop sits at the bottom-right end of the
        // diagonal.
        var midTone = FromHsl(hue, 0.55, 0.45);
        var darkTone = FromHsl(hue, 0.65, 0.18);
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop(midTone, 0));
        brush.GradientStops.Add(new GradientStop(darkTone, 1));
        return brush;
    }

    private void SetNeutralCover()
    {
        // A fresh unfrozen brush per call; used when no track is available.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(42, 42, 48), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 18, 22), 1));
        CoverMusic.Background = brush;
        CoverLyrics.Background = brush;
    }

    private static Color FromHsl(double hue, double saturation, double lightness)
    {
        // Standard HSL-to-RGB: chroma is the colour spread, secondary the second-largest component
        // and match lifts all three to the requested lightness. For hue 232, s 0.55, l 0.45:
        // chroma 0.495, secondary about 0.066, match 0.2025, giving RGB (52, 68, 178).
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var scaled = hue / 60.0;
        var secondary = chroma * (1 - Math.Abs(scaled % 2 - 1));
        var match = lightness - chroma / 2;
        // Each 60-degree sector of hue orders the components differently; hue is expected in
        // 0..360, as GradientFor supplies 0..359.
        var (red, green, blue) = hue switch
        {
            < 60 => (chroma, secondary, 0.0),
            < 120 => (secondary, chroma, 0.0),
            < 180 => (0.0, chroma, secondary),
            < 240 => (0.0, secondary, chroma),
            < 300 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary)
        };
        return Color.FromRgb(
            (byte)Math.Round((red + match) * 255),
            (byte)Math.Round((green + match) * 255),
            (byte)Math.Round((blue + match) * 255));
    }

    private void SetTransportEnabled(bool enabled)
    {
        // Transport buttons are recognised by their tooltip text on both pages, so changing a
        // tooltip string in the markup removes that button from enabling and dimming.
        foreach (var button in FindDescendants<Button>(MusicPage))
        {
            var tip = button.ToolTip as string;
            if (tip is "Putar/Jeda" or "Sebelumnya" or "Berikutnya")
            {
                button.IsEnabled = enabled;
                // A disabled button is dimmed to the same opacity as the other unavailable controls.
                button.Opacity = enabled ? 1 : 0.35;
            }
        }

        foreach (var button in FindDescendants<Button>(LyricsPage))
        {
            var tip = button.ToolTip as string;
            if (tip is "Putar/Jeda" or "Sebelumnya" or "Berikutnya")
            {
                button.IsEnabled = enabled;
                button.Opacity = enabled ? 1 : 0.35;
            }
        }

        // Enabling leaves the cover alone; UpdateMusicPage sets the album art right after
        // enabling.
        if (!enabled)
        {
            SetNeutralCover();
        }
    }

    private static System.Collections.Generic.IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first, parent before children, yielded lazily; only elements already in the visual
        // tree are visited.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in FindDescendants<T>(child))
            {
                yield return nested;
            }
        }
    }

    private void RenderProgress()
    {
        // Duration is floored at 1 second to avoid dividing by zero. With 200 s and position 50 s:
        // ratio 0.25, elapsed "0:50", remaining "-2:30", and each fill is a quarter of its track's
        // ActualWidth.
        var duration = Math.Max(1, CurrentDuration);
        var position = Math.Clamp(CurrentPosition, 0, duration);
        var ratio = HasRealMedia ? position / duration : 0;
        MusicElapsed.Text = Fmt(HasRealMedia ? position : 0);
        LyricsElapsed.Text = MusicElapsed.Text;
        MusicRemaining.Text = HasRealMedia ? "-" + Fmt(duration - position) : "-0:00";
        LyricsRemaining.Text = MusicRemaining.Text;
        // ActualWidth is zero before layout, which is why the sample panels queue another
        // RenderProgress at Loaded priority.
        MusicFill.Width = Math.Max(0, MusicTrack.ActualWidth * ratio);
        LyricsFill.Width = Math.Max(0, LyricsTrack.ActualWidth * ratio);
        RenderLyricHighlight();
    }

    private static string Fmt(double seconds)
    {
        // Floors to whole seconds and clamps negatives; 125.9 gives "2:05", minutes are not
        // padded.
        seconds = Math.Max(0, Math.Floor(seconds));
        return (int)(seconds / 60) + ":" + ((int)(seconds % 60)).ToString("00");
    }

    private void RenderPlayIcons()
    {
        var playing = IsPlaying;
        // Play and pause icons are mutually exclusive on both pages.
        MusicPlayIcon.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
        MusicPauseIcon.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        LyricsPlayIcon.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
        LyricsPauseIcon.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildLyrics()
    {
        // "none" is the key for the no-media state, so the no-song message is added once rather
        // than on every update.
        var key = HasRealMedia ? (_providers?.Media.TrackKey ?? string.Empty) : "none";
        if (string.Equals(_lyricKey, key, StringComparison.Ordinal))
        {
            return;
        }

        _lyricKey = key;
        _lyricItems.Clear();
        LyricsList.Items.Clear();
        _activeLyric = -1;

        if (!HasRealMedia)
        {
            SetLyricsMessage("Belum ada lagu yang diputar. Lirik muncul di sini saat lagu dikenal.");
            return;
        }

        // Fire-and-forget; the result is applied later on the UI thread inside FetchAsync's
        // continuation.
        _ = FetchLyricsAsync(key);
    }

    private async Task FetchLyricsAsync(string key)
    {
        // The snapshot is read when the fetch starts, so artist, title and duration match the key
        // being fetched only if the track has not changed in between.
        var media = _providers?.Media ?? Core.Providers.MediaSnapshot.Empty;
        var doc = await EnsureLyricsClient().FetchAsync(
            media.SourceApp, media.Artist, media.Title, media.Duration).ConfigureAwait(true);

        // A newer track replaced the key while the request was running, so this stale result is
        // dropped.
        if (!string.Equals(_lyricKey, key, StringComparison.Ordinal))
        {
            return;
        }

        if (doc.HasLines)
        {
            PopulateLyrics(doc);
        }
        else
        {
            SetLyricsMessage(doc.Instrumental
                ? "Trek ini instrumental — tidak ada baris yang bisa ditampilkan."
                : "Lirik untuk trek ini tidak ditemukan. Judul dan artis yang dilaporkan pemutar mungkin berbeda dari catatan publik.");
        }
    }

    private LyricsClient EnsureLyricsClient()
    {
        return _lyricsClient ?? (_lyricsClient = new LyricsClient());
    }

    private void PopulateLyrics(LyricDocument doc)
    {
        LyricsList.Items.Clear();
        _lyricItems.Clear();
        // Highlighting runs only for timed lines; plain lines have no Tag and stay in the idle
        // colour.
        _lyricsSynced = doc.Lines.Count > 0;

        if (doc.Lines.Count > 0)
        {
            foreach (var line in doc.Lines)
            {
                var item = new ListBoxItem
                {
                    Content = line.Text,
                    Tag = line.At
                };
                LyricsList.Items.Add(item);
                _lyricItems.Add(item);
            }
        }
        else
        {
            foreach (var line in doc.PlainLines)
            {
                var item = new ListBoxItem { Content = line };
                LyricsList.Items.Add(item);
                _lyricItems.Add(item);
            }
        }

        // Reset so the next RenderLyricHighlight recolours every item for the current position.
        _activeLyric = -1;
        RenderLyricHighlight();
        RenderCompactMediaLyrics();
    }

    private void SetLyricsMessage(string message)
    {
        // Messages go into the list but not into _lyricItems, so highlighting and the search never
        // see them.
        LyricsList.Items.Add(new ListBoxItem
        {
            Content = new TextBlock
            {
                Text = message,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(107, 255, 255, 255))
            }
        });
    }

    private void RenderLyricHighlight()
    {
        if (_lyricItems.Count == 0 || !_lyricsSynced)
        {
            return;
        }

        // Returns the last line whose timestamp is at or before the position, or -1 before the
        // first line.
        var active = BinarySearchActive(CurrentPosition);
        // Unchanged active line means no recolouring or scrolling on each progress tick.
        if (active == _activeLyric || active >= _lyricItems.Count)
        {
            return;
        }

        // Both brushes are created once and reused; the idle brush is frozen so it can be shared
        // by every item.
        _lyricActiveBrush ??= (Brush)FindResource("AccentBrush");
        _lyricIdleBrush ??= Freeze(new SolidColorBrush(Color.FromArgb(107, 255, 255, 255)));

        _activeLyric = active;
        for (var index = 0; index < _lyricItems.Count; index++)
        {
            _lyricItems[index].Foreground = index == active ? _lyricActiveBrush : _lyricIdleBrush;
        }

        // At -1 every line is idle and nothing is scrolled.
        if (active >= 0)
        {
            _lyricItems[active].BringIntoView();
        }
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// e.g. stamps 0, 5, 12 and 7 s: mid 1 (5 ≤ 7) sets active 1 and low 2; mid 2 (12 &gt; 7) sets
    /// high 1; the loop ends returning 1.
    /// </summary>
    private int BinarySearchActive(double seconds)
    {
        var target = TimeSpan.FromSeconds(seconds);
        var low = 0;
        var high = _lyricItems.Count - 1;
        var active = -1;
        while (low <= high)
        {
            var mid = low + (high - low) / 2;
            // An item without a Tag counts as time zero.
            var stamp = (TimeSpan?)_lyricItems[mid].Tag ?? TimeSpan.Zero;
            if (stamp <= target)
            {
                active = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return active;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Transport clicks do nothing without a track; the returned tasks are not awaited.
        if (!HasRealMedia) return;
        _providers?.PlayPauseAsync();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (!HasRealMedia) return;
        _providers?.NextAsync();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (!HasRealMedia) return;
        _providers?.PreviousAsync();
    }

    private void OpenLyrics_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(IslandPage.Lyrics);
    }

    private void CloseLyrics_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(IslandPage.Music);
    }

    private void LyricsList_Click(object sender, MouseButtonEventArgs e)
    {
        // Leaves the click unhandled so it keeps routing past the list.
        e.Handled = false;
    }

    private void MusicProgress_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement track)
        {
            return;
        }
        // Dragging stays on until mouse up or lost capture. Each move sends a new seek request.
        // The press is handled so the window does not take the capture and toggle the panel.
        e.Handled = true;
        _seekDragging = true;
        track.CaptureMouse();
        // Seeks to the press point immediately, before any move.
        SeekFrom(e, track);
    }

    private void MusicProgress_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_seekDragging || sender is not FrameworkElement track || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        SeekFrom(e, track);
    }

    private void MusicProgress_LostMouseCapture(object sender, MouseEventArgs e)
    {
        _seekDragging = false;
    }

    private void MusicProgress_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releases only if this track still holds capture; the flag is cleared either way.
        if (sender is FrameworkElement track && Mouse.Captured == track)
        {
            track.ReleaseMouseCapture();
        }
        _seekDragging = false;
    }

    private void SeekFrom(MouseEventArgs e, FrameworkElement track)
    {
        if (!HasRealMedia || _providers is null) return;
        var duration = CurrentDuration;
        if (duration <= 0) return;

        // With width 200, X 50 and duration 240 s the ratio is 0.25 and the seek goes to 60 s; X
        // past either end clamps to 0 or the full duration.
        var width = Math.Max(1, track.ActualWidth);
        var ratio = Math.Clamp(e.GetPosition(track).X / width, 0, 1);
        _providers.SeekAsync(TimeSpan.FromSeconds(ratio * duration));
    }

    public void ShowSampleMediaPanel()
    {
        // Clearing the key forces BuildLyrics to rebuild the list for the current track.
        _lyricKey = string.Empty;
        UpdateMusicPage();
        ShowPage(IslandPage.Music);
        // Queued at Loaded priority so it runs after layout has given the progress tracks a width.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RenderProgress));
    }

    public void ShowSampleLyricsPanel()
    {
        _lyricKey = string.Empty;
        UpdateMusicPage();
        ShowPage(IslandPage.Lyrics);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RenderProgress));
    }

    public bool MediaPanelVisible => MusicPage.Visibility == Visibility.Visible;

    public bool HasRealMediaForVerification => HasRealMedia;

    public string MediaTitleForVerification => MusicTitle.Text;

    public bool NavigatePages(int delta)
    {
        // Page navigation works only while expanded and when the deck allows it; the return value
        // says whether the page changed.
        if (_lastAppliedShape != IslandShape.Expanded || !_deck.CanNavigate)
        {
            return false;
        }

        if (!_deck.Navigate(delta))
        {
            return false;
        }

        TraceNavigation(delta > 0 ? "next" : "prev", _deck.Current);
        ApplyPageChange();
        return true;
    }

    public bool SelectPage(IslandPage page)
    {
        if (_lastAppliedShape != IslandShape.Expanded)
        {
            return false;
        }

        if (!_deck.Select(page))
        {
            return false;
        }

        TraceNavigation("select", _deck.Current);
        ApplyPageChange();
        return true;
    }

    private void ShowPage(IslandPage page)
    {
        if (_state.IsHiddenBySystem)
        {
            // While the island is hidden by the system, page requests are logged and dropped.
            Log.Info($"[FULLSCREEN] halaman {page} ditolak: island sedang tersembunyi");
            return;
        }

        // Available pages are rebuilt before the forced select, so the requested page is chosen
        // against the current set.
        _deck.SetAvailable(BuildAvailablePages());
        _deck.SelectForced(page);
        // With the pointer inside, the page behaves as a hover expansion; otherwise it is pinned
        // and hover collapse is suppressed so it stays open.
        if (IsPointerInsideIsland())
        {
            _suppressHoverCollapse = false;
            _pinned = false;
            _isExpandedByHover = true;
        }
        else
        {
            _suppressHoverCollapse = true;
            _pinned = true;
            _isExpandedByHover = false;
        }
        _holdCollapsedUntilPointerLeaves = false;
        // Already expanded on another page, only the page content changes; the same page, or a
        // collapsed island, runs the full expand sequence below.
        if (_lastAppliedShape == IslandShape.Expanded && _shownPage != page)
        {
            ApplyPageChange();
            _state.Expand();
            return;
        }

        _lastAppliedShape = IslandShape.Expanded;
        ShowOnly(page);
        // Keyboard input is accepted only for pages that need text entry.
        AcceptsKeyboardInput = PageNeedsTextInput(page);
        PopulateCurrentPage();
        UpdateLayerVisibility(IslandShape.Expanded);
        UpdatePageDots();
        SetTargetForShape(IslandShape.Expanded);
        WarmPageLayout();
        StartRenderLoop();
        FadeInPageContent();
        _state.Expand();
    }

    public int FeedWheelForVerification(int delta, TimeSpan elapsed)
    {
        _wheelGate.Advance(elapsed);
        // The gate collects wheel deltas over elapsed time and returns a nonzero step when enough
        // has built up.
        var decision = _wheelGate.Feed(delta);
        if (decision == 0)
        {
            return 0;
        }

        // The step is negated before navigating; 0 is returned when navigation was refused, so
        // callers see only steps that changed the page.
        if (!NavigatePages(-decision))
        {
            return 0;
        }

        return decision;
    }

    public void ResetWheelForVerification()
    {
        _wheelGate.Reset();
    }

    public void SetPagesForVerification(IEnumerable<IslandPage> pages)
    {
        _deck.SetAvailable(pages);
        ShowOnly(_deck.Current);
        UpdatePageDots();
    }

    public IslandPage CurrentPage => _deck.Current;

    public bool PageDotsVisible => PageDots.Visibility == Visibility.Visible;

    internal FrameworkElement? NavRowForAudit =>
        PageDots.Visibility != Visibility.Visible ? null : PageDots;

    public int PageDotCount => _navSlots.Count;

    public int PageCount => _deck.Count;

    public void ShowSamplePages(IslandPage page)
    {
        // Unlike ShowPage, this always pins, uses a non-forced select, skips the hidden check and
        // does not fade in.
        _suppressHoverCollapse = true;
        _pinned = true;
        _isExpandedByHover = false;
        _holdCollapsedUntilPointerLeaves = false;
        _deck.SetAvailable(BuildAvailablePages());
        _deck.Select(page);
        _lastAppliedShape = IslandShape.Expanded;
        UpdateLayerVisibility(IslandShape.Expanded);
        ShowOnly(page);
        PopulateCurrentPage();
        UpdatePageDots();
        SetTargetForShape(IslandShape.Expanded);
        StartRenderLoop();
        _state.Expand();
    }

    internal void OpenPageForAudit(IslandPage page) => ShowPage(page);

    internal FrameworkElement? IslandSurfaceForRender => IslandSurface;

    internal FrameworkElement? SurfaceBodyForAudit => SurfaceRoot;

    internal FrameworkElement? VisiblePageForAudit =>
        AllPages().FirstOrDefault(p => p.Visibility == Visibility.Visible);

    public void CaptureFocusForVerification()
    {
        Focusable = true;
        Focus();
        Keyboard.Focus(this);
    }

    public string DescribeShapeForVerification() => _lastAppliedShape.ToString();

    private void ApplyPageChange()
    {
        // Page changes go through one routine so both callers run the same completion steps.
        CompletePageChange();
    }


    private void FadeInPageContent()
    {
        if (_reducedMotion)
        {
            // Removing the animation returns opacity to its base value with no fade.
            SurfaceRoot.BeginAnimation(UIElement.OpacityProperty, null);
            return;
        }

        var fadeIn = new DoubleAnimation
        {
            From = 0.5,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        SurfaceRoot.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    private void CancelPageTransitions()
    {
        // Clears opacity and slide animations on every page and puts each slide back at X = 0, so
        // no page is left mid-transition.
        foreach (var page in AllPages())
        {
            page.BeginAnimation(UIElement.OpacityProperty, null);
            if (page.RenderTransform is TranslateTransform translate)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.X = 0;
            }
        }
    }
}
