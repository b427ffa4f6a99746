using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Controls;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

// The resting pill's extras (agent dot, media view, click-through) and the clipboard and
// controls pages.
public partial class OverlayWindow
{
    // How long the done colour stays on the pill after a turn finishes.
    private const double AgentDoneSeconds = 2.4;

    // Runs while the done colour shows; a one-shot timer is stopped before its tick calls back.
    private DispatcherTimer? _agentDoneTimer;

    // ----- Agent activity dot on the resting pill -----

    /// <summary>A turn has started: the pill dot takes the working colour while it runs.</summary>
    private void NoteAgentActive()
    {
        _agentStateColor = Color.FromRgb(88, 166, 255);
        _agentDoneTimer?.Stop();
        SyncAgentPillDot();
    }

    /// <summary>A turn has answered: the pill dot turns green for a moment.</summary>
    private void FlashAgentDone()
    {
        _agentStateColor = Color.FromRgb(51, 224, 122);
        _agentDoneTimer ??= NewOneShot(SyncAgentPillDot);
        _agentDoneTimer.Stop();
        _agentDoneTimer.Interval = TimeSpan.FromSeconds(AgentDoneSeconds);
        _agentDoneTimer.Start();
        SyncAgentPillDot();
    }

    /// <summary>
    /// Shows the dot on the pet or clock pill while a turn is live or just finished; the alert and
    /// media views have their own content on that side.
    /// </summary>
    private void SyncAgentPillDot()
    {
        var active = _liveTurnIndex >= 0 || _agentDoneTimer?.IsEnabled == true;
        var small = PetLayer.Visibility == Visibility.Visible || ClockLayer.Visibility == Visibility.Visible;
        AgentPillDot.Fill = new SolidColorBrush(_agentStateColor);
        AgentPillDot.Visibility = active && small ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- Click-through -----

    /// <summary>
    /// A hidden island (full-screen video, system hide) must not catch the clicks meant for the
    /// window under it; every visible shape takes clicks.
    /// </summary>
    private void SyncClickThrough(IslandShape shape)
    {
        _hiddenShapeWantsClickThrough = shape == IslandShape.Hidden;
        RefreshClickThrough();
    }

    // ----- Media on the resting pill -----

    /// <summary>While resting, the pill shows media when a track is known and the pet otherwise.</summary>
    private void SyncMediaSmallView()
    {
        if (_lastAppliedShape != IslandShape.Idle || _smallView is not (SmallView.Pet or SmallView.Media))
        {
            return;
        }
        var wanted = HasRealMedia ? SmallView.Media : SmallView.Pet;
        if (wanted == _smallView)
        {
            return;
        }
        ShowSmallView(wanted);
        SetTargetForShape(IslandShape.Idle);
        StartRenderLoop();
    }

    /// <summary>Fills the media pill: cover, title, then the current lyric line.</summary>
    private void UpdateCompactMedia()
    {
        var media = _providers?.Media ?? MediaSnapshot.Empty;
        if (!media.HasTrack)
        {
            return;
        }
        CompactTitle.Text = media.Title;
        var coverKey = media.TrackKey + (_providers?.MediaArt is null ? string.Empty : "\u001Fart");
        if (!string.Equals(coverKey, _compactCoverKey, StringComparison.Ordinal))
        {
            _compactCoverKey = coverKey;
            CompactCover.Background = CoverBrush(media);
        }
        // Lyrics are fetched for the pill too; BuildLyrics does nothing while the track is the same.
        BuildLyrics();
        RenderCompactMediaLyrics();
    }

    /// <summary>The lyric line at the current position, or the artist when no timed lyrics are known.</summary>
    private void RenderCompactMediaLyrics()
    {
        var media = _providers?.Media ?? MediaSnapshot.Empty;
        var lyricsOfTrack = media.HasTrack && _lyricsSynced && _lyricItems.Count > 0
            && string.Equals(_lyricKey, media.TrackKey, StringComparison.Ordinal);
        var index = lyricsOfTrack ? BinarySearchActive(CurrentPosition) : -1;
        var key = lyricsOfTrack ? _lyricKey : media.TrackKey;
        if (string.Equals(key, _compactLyricKey, StringComparison.Ordinal) && index == _compactLyricIndex)
        {
            return;
        }
        _compactLyricKey = key;
        _compactLyricIndex = index;
        CompactLyric.Text = index >= 0 && index < _lyricItems.Count && _lyricItems[index].Content is string line
            ? line
            : MediaArtistLine(media);
    }

    // ----- Clipboard page -----

    /// <summary>Lists the copied entries, newest first; clicking one copies it back.</summary>
    private void UpdateClipboardPage()
    {
        var entries = _clipboardSample ?? _providers?.ClipboardEntries ?? Array.Empty<ClipboardEntry>();
        ClipList.Children.Clear();
        if (entries.Count == 0)
        {
            ClipList.Children.Add(new TextBlock
            {
                Text = "Belum ada salinan. Teks atau gambar yang kamu salin muncul di sini.",
                FontSize = 13,
                Foreground = Brush(128, 255, 255, 255),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
            return;
        }
        foreach (var entry in entries)
        {
            var caption = new TextBlock
            {
                Text = entry.CapturedAt.ToLocalTime().ToString("HH:mm") + (entry.CanCopy ? string.Empty : " · tidak bisa disalin ulang"),
                FontSize = 10.5,
                Foreground = Brush(115, 255, 255, 255),
            };
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = entry.Preview,
                FontSize = 12.5,
                Foreground = Brush(255, 255, 255, 255),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(caption);
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush(20, 255, 255, 255),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = entry.CanCopy ? Cursors.Hand : null,
                ToolTip = entry.CanCopy ? "Salin lagi" : null,
                Child = text,
            };
            if (entry.CanCopy)
            {
                // Handled on the press, like the notification rows: an unhandled press reaches the
                // window, which captures the mouse and treats the click as a panel toggle.
                row.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    caption.Text = CopyClipboardEntry(entry) ? "Disalin" : "Clipboard sedang dipakai aplikasi lain";
                };
            }
            ClipList.Children.Add(row);
        }
    }

    private static bool CopyClipboardEntry(ClipboardEntry entry)
    {
        try
        {
            if (entry.IsImage && entry.ImagePng is { Length: > 0 } png)
            {
                using var stream = new MemoryStream(png);
                Clipboard.SetImage(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
            else
            {
                Clipboard.SetText(entry.Text);
            }
            return true;
        }
        catch (Exception ex) when (ex is COMException or ExternalException or NotSupportedException)
        {
            Log.Warn("Salin ulang clipboard gagal: " + ex.Message);
            return false;
        }
    }

    // ----- Controls page -----

    public void AttachControls(SystemControlsProvider controls)
    {
        _controls = controls;
        if (ControlsPage.Visibility == Visibility.Visible)
        {
            UpdateControlsPage();
        }
    }

    public void ShowControlsPanel() => ShowPage(IslandPage.Controls);

    /// <summary>Summary of the controls page, e.g. "controls=Senyap:off,Mode gelap:on".</summary>
    public string DescribeControls()
    {
        if (_controls is null)
        {
            return "controls=(kosong)";
        }
        return "controls=" + string.Join(",", _controls.Available.Select(toggle =>
            toggle.Label + ":" + (_controls.IsOn(toggle.Kind) switch { true => "on", false => "off", null => "?" })));
    }

    /// <summary>One chip per system toggle, lit while it is on; a click flips it.</summary>
    private void UpdateControlsPage()
    {
        ControlsList.Children.Clear();
        var toggles = _controls?.Available ?? Array.Empty<SystemToggle>();
        if (toggles.Count == 0)
        {
            ControlsList.Children.Add(new TextBlock
            {
                Text = "Kontrol sistem tidak tersedia di perangkat ini.",
                FontSize = 13,
                Foreground = Brush(128, 255, 255, 255),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        foreach (var toggle in toggles)
        {
            var on = _controls!.IsOn(toggle.Kind);
            var chip = new Button
            {
                Style = (Style)FindResource(on == true ? "ChipButtonOn" : "ChipButton"),
                Content = toggle.Label,
                Tag = toggle.Kind,
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = on is null ? "Status tidak terbaca" : on == true ? "Aktif" : "Mati",
            };
            chip.Click += ControlChip_Click;
            ControlsList.Children.Add(chip);
        }
    }

    private void ControlChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SystemToggleKind kind } || _controls is null)
        {
            return;
        }
        // Mute is applied later on the audio thread; the providers report it through LevelChanged,
        // which draws this page again.
        _controls.Toggle(kind);
        UpdateControlsPage();
    }
}
