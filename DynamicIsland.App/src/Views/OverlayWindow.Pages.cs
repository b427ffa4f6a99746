/*
 * Builds and drives the overlay's expanded pages: notification rows with platform icons, read
 * tracking and filter chips, a switch that shows one page and hides the rest, and the refresh path
 * that fills whichever page the deck has selected. Unread counts are always recomputed from the
 * notification entries against the _readNotifications set, so row clicks, mark-all and the tray
 * count all read the same set. RefreshExpandedContent fixes the deck's pages, home page and any
 * event-preferred page, then shows, populates and updates the dots. The mochi portraits on page
 * hosts are rebuilt from the shared palette and given the current gaze.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Controls;
using DynamicIsland.Core.Robot;
using Point = System.Windows.Point;

namespace DynamicIsland.App.Views;

// Page-specific panels.
public partial class OverlayWindow
{
    // Klasifikasi sumber notifikasi memakai classifier platform-independent
    // (DynamicIsland.Core).
    private static NotifPlatform PlatformFor(string app, string title = null, string detail = null) =>
        NotificationPlatforms.Detect(app, title, detail) switch
        {
            NotificationPlatform.Discord => NotifPlatform.Discord,
            NotificationPlatform.Telegram => NotifPlatform.Telegram,
            _ => NotifPlatform.Other
        };

    /// <summary>
    /// Unread is counted from the entries against the read set, not from the row objects,
    /// so the count stays correct after any rebuild; with no providers the count is zero.
    /// </summary>
    private void SyncNotifCount(IReadOnlyList<NotificationEntry>? entries = null)
    {
        // Falls back to all entries when none are passed. An entry is unread when its key is
        // absent from the read set. For example, 5 entries with 2 read keys gives a count of 3 and
        // the "3 belum dibaca" label.
        int unread = (entries ?? AllNotificationEntries)
            .Count(entry => !_readNotifications.Contains(KeyFor(entry)));
        // At zero unread the label switches to the all-read text. The mark-read button is disabled
        // and dimmed to 0.45 opacity rather than hidden, so the header layout does not shift.
        NotifCount.Text = unread > 0 ? $"{unread} belum dibaca" : "Semua sudah dibaca";
        NotifMarkReadBtn.IsEnabled = unread > 0;
        NotifMarkReadBtn.Opacity = unread > 0 ? 1 : 0.45;
    }

    /// <summary>
    /// Builds one clickable row with a platform icon, an author and chat line, a snippet, and a
    /// right-hand time and unread dot. The row's Tag holds the NotifRow. A click marks it read in
    /// place by restyling this row's snippet and dot, so the list is not rebuilt.
    /// </summary>
    private Border CreateNotifRow(NotifRow notification)
    {
        // Only Discord and Telegram get branded icons; every other platform value gets the generic
        // icon.
        Border icon = notification.Platform switch
        {
            NotifPlatform.Discord => CreateDiscordIcon(),
            NotifPlatform.Telegram => CreateTelegramIcon(),
            _ => CreateGenericIcon()
        };

        var author = new TextBlock { Text = notification.Author, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(0xFF, 0xFF, 0xFF, 0xFF), TextTrimming = TextTrimming.CharacterEllipsis };
        // An empty chat name shows nothing. Otherwise the name gets a separator prefix so it reads
        // as a continuation of the author on the same line.
        var chat = new TextBlock { Text = notification.Chat.Length == 0 ? string.Empty : " · " + notification.Chat,
            FontSize = 12.5, Foreground = Brush(0x7A, 0xFF, 0xFF, 0xFF), TextTrimming = TextTrimming.CharacterEllipsis };

        // The author sits in an Auto column and the chat in the star column, so the chat name only
        // gets the width the author leaves and is the part trimmed with an ellipsis.
        var meta = new Grid();
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(author, 0);
        meta.Children.Add(author);
        Grid.SetColumn(chat, 1);
        meta.Children.Add(chat);

        // Unread snippets use a brighter brush than read ones. MarkNotificationRead applies the
        // same read brush later, so the two values must stay in step or a clicked row will look
        // different from a rebuilt one.
        TextBlock snippet = new()
        {
            Text = notification.Snippet,
            FontSize = 12.5,
            Foreground = notification.Unread ? Brush(0xD9, 0xFF, 0xFF, 0xFF) : Brush(0x8C, 0xFF, 0xFF, 0xFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var body = new StackPanel
        {
            Margin = new Thickness(11, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        body.Children.Add(meta);
        body.Children.Add(snippet);

        var time = new TextBlock { Text = notification.Time, FontSize = 11,
            Foreground = Brush(0x73, 0xFF, 0xFF, 0xFF), HorizontalAlignment = HorizontalAlignment.Right };
        // For read rows the dot is collapsed rather than hidden, so it takes no height in the
        // trailing column.
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = Brush(0xFF, 0x58, 0xA6, 0xFF),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0),
            Visibility = notification.Unread ? Visibility.Visible : Visibility.Collapsed
        };
        var trailing = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        trailing.Children.Add(time);
        trailing.Children.Add(dot);

        // There are three columns: an Auto column for the icon, a star column for the body, which
        // absorbs the remaining width, and an Auto column for the time and dot.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        // The transparent background, rather than no background, makes the whole padded area
        // hit-testable, so clicks between the texts still reach the handler.
        var row = new Border
        {
            Padding = new Thickness(2, 10, 2, 10),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = grid,
            Tag = notification
        };
        row.MouseLeftButtonDown += (_, e) =>
        {
            // Marking the press handled stops it from routing on to ancestor elements that also
            // listen for mouse presses.
            e.Handled = true;
            MarkNotificationRead(notification, snippet, dot);
        };
        return row;
    }

    private static Border CreateTelegramIcon()
    {
        var container = new Border
        {
            Width = 32,
            Height = 32,
            Background = Brush(0xFF, 0x22, 0x9E, 0xD9),
            CornerRadius = new CornerRadius(9)
        };
        // The path is stroked only, because its fill is transparent. It is scaled uniformly into a
        // 16x16 box centred in the 32x32 tile.
        Path plane = new()
        {
            Data = Geometry.Parse("M22 2L11 13 M22 2l-7 20-4-9-9-4 20-7z"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Stroke = Brush(0xFF, 0xFF, 0xFF, 0xFF),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        container.Child = plane;
        return container;
    }

    private static Border CreateDiscordIcon()
    {
        // Drawn on a 24x24 canvas inside the 32x32 tile, which leaves a margin around the glyph.
        var stage = new Canvas { Width = 24, Height = 24 };
        stage.Children.Add(new Rectangle
        {
            Width = 19,
            Height = 13,
            RadiusX = 6.5,
            RadiusY = 6.5,
            Fill = Brush(0xFF, 0xFF, 0xFF, 0xFF)
        });
        // The 19-wide body is centred on the 24-wide stage.
        Canvas.SetLeft(stage.Children[0], 2.5);
        // The body is 13 tall at top 6, so it spans y 6 to 19.
        Canvas.SetTop(stage.Children[0], 6);
        // Two 3.8-wide eyes at x 6.7 and 13.5, top 10.7, sit inside that body. They are filled
        // with the tile's own background brush so they read as holes.
        foreach (double eyeLeft in new[] { 6.7, 13.5 })
        {
            var eye = new Ellipse { Width = 3.8, Height = 3.8, Fill = Brush(0xFF, 0x58, 0x65, 0xF2) };
            Canvas.SetLeft(eye, eyeLeft);
            Canvas.SetTop(eye, 10.7);
            stage.Children.Add(eye);
        }
        return new Border
        {
            Width = 32,
            Height = 32,
            Background = Brush(0xFF, 0x58, 0x65, 0xF2),
            CornerRadius = new CornerRadius(9),
            Child = stage
        };
    }

    private static Border CreateGenericIcon()
    {
        var stage = new Canvas { Width = 24, Height = 24 };
        stage.Children.Add(new Rectangle
        {
            Width = 18,
            Height = 14,
            RadiusX = 3,
            RadiusY = 3,
            Fill = Brush(0xFF, 0xFF, 0xFF, 0xFF)
        });
        // The 18x14 body at (3,5) spans x 3 to 21, centred on the 24-wide stage.
        Canvas.SetLeft(stage.Children[0], 3);
        Canvas.SetTop(stage.Children[0], 5);
        // Three 12-wide lines run from x 6 to 18, with tops at 9, 12.2 and 15.4, all inside the
        // body's y 5 to 19 range.
        for (int i = 0; i < 3; i++)
        {
            Rectangle line = new()
            {
                Width = 12,
                Height = 1.6,
                RadiusX = 0.8,
                RadiusY = 0.8,
                Fill = Brush(0xFF, 0x50, 0x50, 0x58)
            };
            Canvas.SetLeft(line, 6);
            Canvas.SetTop(line, 9 + i * 3.2);
            stage.Children.Add(line);
        }
        return new Border
        {
            Width = 32,
            Height = 32,
            Background = Brush(0xFF, 0x3A, 0x3A, 0x42),
            CornerRadius = new CornerRadius(9),
            Child = stage
        };
    }

    private void MarkNotificationRead(NotifRow notification, TextBlock snippet, Ellipse dot)
    {
        // Already-read rows return early, so repeated clicks do no extra work and restyle nothing.
        if (!notification.Unread) return;
        notification.Unread = false;
        // The flag, the read set and the visuals are updated together. The count that follows is
        // recomputed from the entries, not decremented.
        _readNotifications.Add(notification.Key);
        dot.Visibility = Visibility.Collapsed;
        snippet.Foreground = Brush(0x8C, 0xFF, 0xFF, 0xFF);
        SyncNotifCount();
    }

    private void NotifChip_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not buttons with a string tag. Any tag other than "discord" or
        // "telegram", such as the All chip's, clears the filter to null.
        if (sender is not Button chip || chip.Tag is not string tag) return;
        _notifFilter = tag switch
        {
            "discord" => NotifPlatform.Discord,
            "telegram" => NotifPlatform.Telegram,
            _ => null
        };
        // All three chips are reset to the off style before the clicked one is set on, so the
        // previously active chip loses its highlight.
        foreach (Button button in new[] { NotifChipAll, NotifChipDiscord, NotifChipTelegram })
            button.Style = (Style)FindResource("ChipButton");
        chip.Style = (Style)FindResource("ChipButtonOn");
        UpdateNotificationsPage();
    }

    private void NotifMarkRead_Click(object sender, RoutedEventArgs e)
    {
        // Every entry is marked read, chat server messages included, even entries hidden by the
        // current filter.
        foreach (NotificationEntry entry in AllNotificationEntries)
            _readNotifications.Add(KeyFor(entry));
        // The page is rebuilt so that row styling and the count both reflect the enlarged read
        // set.
        UpdateNotificationsPage();
    }

    private void PlayNotificationSound()
    {
        // A failure to play is logged and swallowed, so a sound error does not abort the caller.
        try { System.Media.SystemSounds.Asterisk.Play(); }
        catch (Exception ex) { Log.Warn("Bunyi notifikasi gagal: " + ex.Message); }
    }

    internal void AddServerNotification(ChatMessage message)
    {
        // Jangan ambil alih panel utama hanya karena penerimaan.
        Log.Info($"[NOTIF] pesan server: {message.PlatformLabel} · {message.Author}");
        // The list is rebuilt only while the island is expanded and this page is visible.
        // Otherwise it is refreshed the next time the Notifications page is populated.
        if (_lastAppliedShape == IslandShape.Expanded &&
            NotificationsPage.Visibility == Visibility.Visible)
            UpdateNotificationsPage();
    }

    public void ShowNotificationsPanel() => ShowPage(IslandPage.Notifications);

    /// <summary>Jumlah notifikasi yang belum dibaca — untuk badge tray.</summary>
    public int UnreadNotificationCount
        => AllNotificationEntries
            .Count(entry => !_readNotifications.Contains(KeyFor(entry)));

    public void ShowSampleNotificationPanel()
    {
        // The page is populated before it is shown, so it appears already filled.
        UpdateNotificationsPage();
        ShowPage(IslandPage.Notifications);
    }

    private IEnumerable<FrameworkElement> PageMochiHosts()
    {
        // Only these six elements receive mochi portraits. InstallPageMochi and RefreshPageMochi
        // both iterate this list.
        yield return ClipMochi; yield return TeleMochi; yield return ControlsMochi;
        yield return DevicesMochi; yield return NotifMochi; yield return SettingsMochi;
    }

    private IEnumerable<FrameworkElement> AllPages()
    {
        // Lists every page element. A new page must be added here, in PageElement and in ShowOnly
        // together.
        yield return MusicPage; yield return LyricsPage; yield return ChatPage; yield return ClipboardPage;
        yield return TeleprompterPage; yield return ControlsPage; yield return DevicesPage;
        yield return NotificationsPage; yield return SettingsPage; yield return LevelPage;
        yield return LauncherPage; yield return WidgetsPage; yield return ShelfPage; yield return GenericPage;
    }

    /// <summary>
    /// Any page value not listed, including Generic, maps to GenericPage.
    /// </summary>
    private FrameworkElement PageElement(IslandPage page) => page switch
    {
        IslandPage.Music => MusicPage, IslandPage.Lyrics => LyricsPage,
        IslandPage.ChatAi => ChatPage, IslandPage.Clipboard => ClipboardPage,
        IslandPage.Teleprompter => TeleprompterPage, IslandPage.Controls => ControlsPage,
        IslandPage.Devices => DevicesPage, IslandPage.Notifications => NotificationsPage,
        IslandPage.Settings => SettingsPage, IslandPage.Level => LevelPage,
        IslandPage.Launcher => LauncherPage, IslandPage.Widgets => WidgetsPage,
        IslandPage.Shelf => ShelfPage, _ => GenericPage
    };

    /// <summary>Satu UI per ruang: halaman yang diminta ditampilkan dan
    /// semua pod lain disembunyikan.</summary>
    private void ShowOnly(IslandPage page)
    {
        // The requested page is cached before the visibility switch, and other caches are released
        // only afterwards, so the target page keeps its cache throughout the switch.
        _shownPage = page;
        CachePageForRender(PageElement(page));
        // Each page is set explicitly. A page missing from this list would keep whatever
        // visibility it had before.
        MusicPage.Visibility = page == IslandPage.Music ? Visibility.Visible : Visibility.Collapsed;
        LyricsPage.Visibility = page == IslandPage.Lyrics ? Visibility.Visible : Visibility.Collapsed;
        ChatPage.Visibility = page == IslandPage.ChatAi ? Visibility.Visible : Visibility.Collapsed;
        ClipboardPage.Visibility = page == IslandPage.Clipboard ? Visibility.Visible : Visibility.Collapsed;
        TeleprompterPage.Visibility = page == IslandPage.Teleprompter ? Visibility.Visible : Visibility.Collapsed;
        ControlsPage.Visibility = page == IslandPage.Controls ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = page == IslandPage.Devices ? Visibility.Visible : Visibility.Collapsed;
        NotificationsPage.Visibility = page == IslandPage.Notifications ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == IslandPage.Settings ? Visibility.Visible : Visibility.Collapsed;
        LevelPage.Visibility = page == IslandPage.Level ? Visibility.Visible : Visibility.Collapsed;
        LauncherPage.Visibility = page == IslandPage.Launcher ? Visibility.Visible : Visibility.Collapsed;
        WidgetsPage.Visibility = page == IslandPage.Widgets ? Visibility.Visible : Visibility.Collapsed;
        ShelfPage.Visibility = page == IslandPage.Shelf ? Visibility.Visible : Visibility.Collapsed;
        GenericPage.Visibility = page == IslandPage.Generic ? Visibility.Visible : Visibility.Collapsed;
        ReleaseCacheExcept(PageElement(page));
    }

    private IReadOnlyList<IslandPage> BuildAvailablePages()
    {
        var pages = new List<IslandPage>();
        // Level is only offered when level dragging is allowed or the level bar is on, and Shelf
        // only when the shelf has items; Launcher and Widgets are always offered.
        if (_allowLevelDrag || _levelBarEnabled) pages.Add(IslandPage.Level);
        pages.Add(IslandPage.Launcher);
        pages.Add(IslandPage.Widgets);
        // An empty shelf is not offered as a page, so it cannot be swiped to.
        if (_shelf.Count > 0) pages.Add(IslandPage.Shelf);
        return pages;
    }

    private static IslandPage? PreferredPageFor(IslandEvent? evt)
    {
        // A null event makes evt?.Kind null, so neither pattern matches and no page is forced.
        // Volume and brightness changes map to Level.
        if (evt?.Kind is IslandEventKind.VolumeChanged or IslandEventKind.BrightnessChanged)
            return IslandPage.Level;
        // Notifikasi (termasuk chat mirror) diarahkan ke halaman Notifikasi.
        if (evt?.Kind is IslandEventKind.SocialMessage or IslandEventKind.Notification)
            return IslandPage.Notifications;
        // Null means the deck keeps its own choice of current page.
        return null;
    }

    /// <summary>Mengisi halaman yang sedang aktif.</summary>
    private void PopulateCurrentPage()
    {
        // Any page not listed, including Generic, uses the generic panel filled with the state's
        // current event and pending count.
        switch (_deck.Current)
        {
            case IslandPage.Music:
            // Music and Lyrics share one refresh because both draw from the same music data.
            case IslandPage.Lyrics: UpdateMusicPage(); break;
            case IslandPage.ChatAi: PopulateChatPage(); break;
            case IslandPage.Clipboard: UpdateClipboardPage(); break;
            case IslandPage.Teleprompter: UpdateTeleprompterPage(); break;
            case IslandPage.Controls: UpdateControlsPage(); break;
            case IslandPage.Devices: UpdateDevicesPage(); break;
            case IslandPage.Notifications: UpdateNotificationsPage(); break;
            case IslandPage.Settings: UpdateSettingsPage(); break;
            case IslandPage.Level: UpdateLevelPage(); break;
            case IslandPage.Launcher: UpdateLauncherPage(); break;
            case IslandPage.Widgets: UpdateWidgetsPage(); break;
            case IslandPage.Shelf: UpdateShelfPage(); break;
            default: PopulateGenericPage(_state.Current, _state.Pending.Count); break;
        }
    }

    private void RefreshExpandedContent(IslandEvent? evt)
    {
        // The available pages are set first, then the home page, then any preferred page. Showing
        // and populating read _deck.Current only after all three have been applied.
        _deck.SetAvailable(BuildAvailablePages());
        _deck.ApplyHomePage(HomePage);
        IslandPage? preferred = PreferredPageFor(evt);
        if (preferred is { } forced) _deck.Prefer(forced);
        ShowOnly(_deck.Current);
        PopulateCurrentPage();
        UpdatePageDots();
    }

    /// <summary>Segarkan Expanded agar data provider terkini muncul tanpa
    /// mengubah posisi swipe secara paksa. Dipakai saat ada snapshot media,
    /// pemutarlagu, chat, atau kartu event baru.</summary>
    public void RefreshFromProviders()
    {
        // Does nothing unless the island is expanded. It repopulates the current page without
        // touching the deck, so the swipe position is kept.
        if (_lastAppliedShape != IslandShape.Expanded) return;
        PopulateCurrentPage();
        SetTargetForShape(IslandShape.Expanded);
        StartRenderLoop();
    }

    /// <summary>Segarkan panel terbuka tanpa menyela navigasi yang sedang
    /// berlangsung. Berguna saat data musik/chat berubah sementara pengguna
    /// tetap di halaman yang sama.</summary>
    private void RefreshOpenPanel() => RefreshFromProviders();

    private void PopulateGenericPage(IslandEvent? evt, int pendingCount)
    {
        // A null event shows the idle text and clears the footer and queue lines, so nothing from
        // a previous event remains on screen.
        if (evt is null)
        {
            ExpandedTitle.Text = "LOKA";
            ExpandedSubtitle.Text = "Tidak ada aktivitas";
            ExpandedBody.Text = "Belum ada event. Coba ubah volume, atau tekan Ctrl+Alt+Space untuk demo.";
            ExpandedFooter.Text = string.Empty;
            QueueText.Text = string.Empty;
            ExpandedAccentText.Text = "IDLE";
            return;
        }

        // An empty title falls back to the event kind's name. The same name, upper-cased, becomes
        // the accent text.
        ExpandedTitle.Text = string.IsNullOrEmpty(evt.Title) ? evt.Kind.ToString() : evt.Title;
        ExpandedSubtitle.Text = $"{evt.Source} · {evt.Priority}";
        ExpandedBody.Text = string.IsNullOrEmpty(evt.Detail)
            ? "Tidak ada detail tambahan untuk event ini."
            : evt.Detail;
        // The timestamp is converted to local time, so an event at 14:05:09 local shows "Masuk
        // 14:05:09".
        ExpandedFooter.Text = $"Masuk {evt.Timestamp.ToLocalTime():HH:mm:ss}";
        // The queue line is blank when no events are pending. A pending count of 3 shows "3
        // menunggu".
        QueueText.Text = pendingCount > 0 ? $"{pendingCount} menunggu" : string.Empty;
        ExpandedAccentText.Text = evt.Kind.ToString().ToUpperInvariant();
    }

    /// <summary>Menampilkan panel generik dengan isi contoh.</summary>
    public void ShowSampleGenericPanel(string title, string subtitle, string body)
    {
        ExpandedTitle.Text = title;
        ExpandedSubtitle.Text = subtitle;
        ExpandedBody.Text = body;
        ExpandedFooter.Text = string.Empty;
        QueueText.Text = string.Empty;
        ExpandedAccentText.Text = "NOTIFIKASI";
        // The text is filled before the page is shown, so the generic panel never appears with
        // stale content.
        ShowOnly(IslandPage.Generic);
        _lastAppliedShape = IslandShape.Expanded; // panel contoh selalu penuh
        // Because the shape is already recorded as Expanded, later calls that check
        // _lastAppliedShape, such as RefreshFromProviders and AddServerNotification, treat this
        // panel as open.
        UpdateLayerVisibility(IslandShape.Expanded);
        SetTargetForShape(IslandShape.Expanded);
        StartRenderLoop();
        ExpandPanel();
    }

    private void InstallPageMochi()
    {
        // Hosts that are not ContentControls are skipped, because a portrait can only be placed as
        // content.
        foreach (FrameworkElement element in PageMochiHosts())
            if (element is ContentControl host) AttachPageMochi(host);
    }

    private void AttachPageMochi(ContentControl host)
    {
        // Creates a new live portrait at size 70 with the shared palette, replacing any earlier
        // content of the host.
        MochiPortraitView portrait = MochiPortrait.CreateLive(MochiMood.Happy, _mochiPalette, 70);
        host.Content = portrait.Element;
        // Any earlier entry for this host is removed first, so repeated attaching keeps one
        // tracked portrait per host in _pageFaces.
        _pageFaces.RemoveAll(entry => ReferenceEquals(entry.Host, host));
        _pageFaces.Add((host, portrait));
        // A NaN gaze means no gaze has been applied yet. Otherwise the new portrait starts looking
        // where the previous one did.
        if (!double.IsNaN(_appliedGazeX)) portrait.Look(_appliedGazeX, _appliedGazeY);
    }

    private void RefreshPageMochi()
    {
        // The chat face is recoloured in place, while the page portraits are recreated. Gaze
        // tracking and the render cache are then resynced because the page portrait elements have
        // been replaced.
        _chatFace?.SetPalette(_mochiPalette);
        foreach (FrameworkElement element in PageMochiHosts())
            if (element is ContentControl host) AttachPageMochi(host);
        SyncGazeTracking();
        RefreshPageRenderCache();
    }
}
