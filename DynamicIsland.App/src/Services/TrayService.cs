/*
 * Builds the menu once in the constructor, using Add to create each item and attach its click
 * action. The toggle items never set their own check mark: a click reads the item's current
 * Checked and raises the opposite value, and the marks change only when SyncTo is called. The
 * _disposed flag makes Visible, ShowInfo, SyncTo and Dispose do nothing, or fall back, once the
 * icon is gone.
 */
using DynamicIsland.Core.Settings;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace DynamicIsland.App.Services;

/// <summary>
/// The notification-area icon and its menu: the one place the island can always be reached, even
/// while it is hidden. It only raises events; App applies them and calls <see cref="SyncTo"/> so
/// the check marks follow the saved settings. The icon is created on the UI thread, so the menu
/// events arrive there too.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu;
    /// <summary>
    /// Kept apart from _icon.Icon so that Dispose releases only an icon this class extracted
    /// itself. It is null when extraction failed, and the shared system icon is then used and never
    /// disposed.
    /// </summary>
    private readonly Drawing.Icon? _ownedIcon;
    private readonly Forms.ToolStripMenuItem _robot;
    private readonly Forms.ToolStripMenuItem _paletteBlack;
    private readonly Forms.ToolStripMenuItem _paletteCream;
    private readonly Forms.ToolStripMenuItem _levelOverlay;
    private readonly Forms.ToolStripMenuItem _levelDrag;
    private readonly Forms.ToolStripMenuItem _autoStart;
    /// <summary>
    /// Filled in the constructor with one item per listed mode, so SyncTo can check the item whose
    /// key matches the saved style.
    /// </summary>
    private readonly Dictionary<TaskbarStyleMode, Forms.ToolStripMenuItem> _taskbarItems = new();
    private bool _disposed;

    public TrayService()
    {
        _menu = new Forms.ContextMenuStrip();

        // The first item and a left click on the icon (see the MouseClick handler below) both
        // raise ExpandRequested.
        Add(_menu.Items, "Buka island", () => ExpandRequested?.Invoke(this, EventArgs.Empty));
        Add(_menu.Items, "Tampilkan / sembunyikan island", () => ToggleRequested?.Invoke(this, EventArgs.Empty));

        var pages = new Forms.ToolStripMenuItem("Halaman");
        Add(pages.DropDownItems, "Musik", () => MediaRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Volume && kecerahan", () => LevelPanelRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Teleprompter", () => TeleprompterRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Kontrol", () => ControlsRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Widget", () => WidgetsRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Rak", () => ShelfRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Perangkat", () => DevicesRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Notifikasi", () => NotificationsRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Peluncur aplikasi", () => LauncherRequested?.Invoke(this, EventArgs.Empty));
        Add(pages.DropDownItems, "Pengaturan cepat", () => SettingsPanelRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(pages);

        var timer = new Forms.ToolStripMenuItem("Timer");
        foreach (var minutes in new[] { 1, 5, 10, 25 })
        {
            // Each lambda captures its own value, so the "25 menit" item raises
            // TimerStartRequested(25).
            var value = minutes;
            Add(timer.DropDownItems, $"{value} menit", () => TimerStartRequested?.Invoke(value));
        }
        timer.DropDownItems.Add(new Forms.ToolStripSeparator());
        Add(timer.DropDownItems, "Batalkan timer", () => TimerCancelRequested?.Invoke());
        _menu.Items.Add(timer);

        var look = new Forms.ToolStripMenuItem("Tampilan");
        // The lambda reads _robot when clicked, after the constructor has assigned it, so the
        // null-forgiving ! holds. If the item is checked, a click raises RobotToggled(false); the
        // mark stays as it is until SyncTo applies the new setting.
        _robot = Add(look.DropDownItems, "Mochi", () => RobotToggled?.Invoke(!_robot!.Checked));
        look.DropDownItems.Add(new Forms.ToolStripSeparator());
        // The two palette items raise fixed values instead of toggling. SyncTo checks at most one
        // of them, by comparing MochiPalette.
        _paletteBlack = Add(look.DropDownItems, "Palet hitam", () => PaletteSelected?.Invoke(false));
        _paletteCream = Add(look.DropDownItems, "Palet krem", () => PaletteSelected?.Invoke(true));
        look.DropDownItems.Add(new Forms.ToolStripSeparator());
        // Same pattern as the Mochi item: the handler raises the negation of the current mark.
        _levelOverlay = Add(look.DropDownItems, "Overlay volume/kecerahan",
            () => VolumeOverlayToggled?.Invoke(!_levelOverlay!.Checked));
        _levelDrag = Add(look.DropDownItems, "Geser bilah level",
            () => LevelDragToggled?.Invoke(!_levelDrag!.Checked));
        look.DropDownItems.Add(new Forms.ToolStripSeparator());
        foreach (var (mode, label) in new[]
                 {
                     (TaskbarStyleMode.Default, "Taskbar bawaan"),
                     (TaskbarStyleMode.Clear, "Taskbar bening"),
                     (TaskbarStyleMode.Blur, "Taskbar blur"),
                 })
        {
            var value = mode;
            // The dictionary keeps each item so the check mark can follow TaskbarStyle later,
            // while the lambda raises the captured mode.
            _taskbarItems[mode] = Add(look.DropDownItems, label, () => TaskbarStyleSelected?.Invoke(value));
        }
        _menu.Items.Add(look);

        _menu.Items.Add(new Forms.ToolStripSeparator());
        // The new auto-start state is raised, not applied. SyncTo takes the real state as a
        // separate argument because it does not come from IslandSettings.
        _autoStart = Add(_menu.Items, "Mulai saat login", () => AutoStartToggleRequested?.Invoke(!_autoStart!.Checked));
        Add(_menu.Items, "Cek pembaruan", () => UpdateCheckRequested?.Invoke(this, EventArgs.Empty));
        Add(_menu.Items, "Pengaturan…", () => SettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        Add(_menu.Items, "Keluar", () => ExitRequested?.Invoke(this, EventArgs.Empty));

        // The executable's own icon is preferred, with the generic application icon as the
        // fallback when it cannot be loaded.
        _ownedIcon = LoadAppIcon();
        _icon = new Forms.NotifyIcon
        {
            Icon = _ownedIcon ?? Drawing.SystemIcons.Application,
            Text = "Dynamic Island",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // Only the left button is handled here; the right button opens ContextMenuStrip through
        // NotifyIcon.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                ExpandRequested?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public event EventHandler? ExpandRequested;
    public event EventHandler? ToggleRequested;
    public event EventHandler? LevelPanelRequested;
    public event EventHandler? TeleprompterRequested;
    public event EventHandler? ControlsRequested;
    public event EventHandler? WidgetsRequested;
    public event EventHandler? ShelfRequested;
    public event EventHandler? DevicesRequested;
    public event EventHandler? NotificationsRequested;
    public event EventHandler? SettingsPanelRequested;
    public event EventHandler? MediaRequested;
    public event EventHandler? UpdateCheckRequested;
    public event EventHandler? LauncherRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    public event Action<bool>? RobotToggled;

    /// <summary>
    /// True selects the cream palette, false the black one.
    /// </summary>
    public event Action<bool>? PaletteSelected;

    public event Action<bool>? VolumeOverlayToggled;
    public event Action<bool>? LevelDragToggled;
    public event Action<bool>? AutoStartToggleRequested;
    public event Action<TaskbarStyleMode>? TaskbarStyleSelected;

    /// <summary>
    /// The timer length in minutes.
    /// </summary>
    public event Action<int>? TimerStartRequested;

    public event Action? TimerCancelRequested;

    public bool Visible
    {
        // Reports false after Dispose, and the setter is ignored then, so callers never touch a
        // disposed NotifyIcon.
        get => !_disposed && _icon.Visible;
        set
        {
            if (!_disposed)
            {
                _icon.Visible = value;
            }
        }
    }

    public void ShowInfo(string title, string text)
    {
        // A balloon needs a visible icon, so when it is hidden or disposed the message goes to the
        // log instead.
        if (_disposed || !_icon.Visible)
        {
            Log.Info($"[TRAY] {title}: {text}");
            return;
        }

        // Shown as an info balloon with a 4000 ms timeout.
        _icon.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Puts the check marks where the applied settings and the real registry state are.
    /// </summary>
    public void SyncTo(IslandSettings values, bool autoStartEnabled)
    {
        // SyncTo can be called after shutdown has begun; the guard stops it from writing to
        // disposed menu items.
        if (_disposed)
        {
            return;
        }

        _robot.Checked = values.MochiEnabled;
        _paletteBlack.Checked = values.MochiPalette == MochiPaletteChoice.Black;
        _paletteCream.Checked = values.MochiPalette == MochiPaletteChoice.Cream;
        _levelOverlay.Checked = values.ShowLevelOverlay;
        _levelDrag.Checked = values.AllowLevelDrag;
        // Exactly one taskbar item ends up checked when TaskbarStyle is one of the three listed
        // modes; none is checked for any other value.
        foreach (var (mode, item) in _taskbarItems)
        {
            item.Checked = values.TaskbarStyle == mode;
        }
        _autoStart.Checked = autoStartEnabled;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a repeated Dispose returns early and the other members stop using the
        // icon.
        _disposed = true;
        // Hiding first removes the icon from the notification area at once instead of leaving a
        // ghost until the mouse passes over it.
        _icon.Visible = false;
        // The menu is disposed separately because it was created here and only assigned to the
        // icon.
        _icon.Dispose();
        _menu.Dispose();
        _ownedIcon?.Dispose();
    }

    /// <summary>
    /// Wraps the click handler so callers pass a plain Action, and returns the item so toggles can
    /// be stored in fields.
    /// </summary>
    private static Forms.ToolStripMenuItem Add(Forms.ToolStripItemCollection items, string text, Action onClick)
    {
        var item = new Forms.ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        items.Add(item);
        return item;
    }

    private static Drawing.Icon? LoadAppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            // An empty or null process path gives null without a call. ArgumentException or
            // IOException from the extraction also gives null, and the constructor then uses the
            // fallback icon.
            return string.IsNullOrEmpty(path) ? null : Drawing.Icon.ExtractAssociatedIcon(path);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException)
        {
            return null;
        }
    }
}
