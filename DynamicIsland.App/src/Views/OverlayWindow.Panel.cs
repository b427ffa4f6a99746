/*
 * Collects the window's coordinate helpers, keyboard-focus handling and the launcher page. Screen
 * bounds are converted to DIP through _placement.Scale and feed the offset and floating clamps
 * used by gestures. Click toggling expands or collapses the island state and takes or releases
 * keyboard focus. The launcher subscribes to catalog changes, requests one scan per window, and
 * rebuilds up to eight search results whenever the query or catalog changes; Enter launches the
 * selected or first row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DynamicIsland.App.Interop;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    public bool ChatAiEnabled { get; set; }

    private Point ToScreenDip(MouseEventArgs e)
    {
        var local = e.GetPosition(this);
        // The local pointer position is offset by the window's Left and Top to give a position in
        // the same screen DIP space as the window.
        return new Point(Left + local.X, Top + local.Y);
    }

    private (double leftDip, double topDip, double widthDip, double heightDip) ScreenBoundsDip()
    {
        // A non-positive scale is treated as 1 so the division cannot flip signs or fail. With no
        // screen resolved, fixed 1920×1080 bounds are returned.
        var scale = _placement.Scale <= 0 ? 1d : _placement.Scale;
        if (_screen is not { } screen)
        {
            return (0d, 0d, 1920d, 1080d);
        }

        // Example: a physical width of 3840 at scale 2 gives 1920 DIP.
        return (
            screen.Bounds.Left / scale,
            screen.Bounds.Top / scale,
            screen.Bounds.Width / scale,
            screen.Bounds.Height / scale);
    }

    private double ClampAttachedOffset(double offset)
    {
        var bounds = ScreenBoundsDip();
        double windowWidth = Width > 0 && !double.IsNaN(Width)
            ? Width
            : IslandGeometry.Idle.Width + 32;
        // The window may shift at most half the spare screen width either way. Example: 1920 DIP
        // screen and 432 DIP window give ±744. A window wider than the screen gets zero, forcing
        // the centre.
        double maxOffset = Math.Max(0d, (bounds.widthDip - windowWidth) / 2);
        return Math.Clamp(offset, -maxOffset, maxOffset);
    }

    internal double AttachedOffset => _attachedOffsetX;

    private static double Clamp(double value, double min, double max)
    {
        // Math.Clamp throws when min exceeds max, so an inverted range, such as a window larger
        // than the screen, returns min instead.
        return max < min ? min : Math.Clamp(value, min, max);
    }

    private void TogglePanelFromClick()
    {
        // Collapsing clears the pin, hover flags and keyboard focus. Expanding marks the panel as
        // hover-expanded, so hover leave can collapse it, and takes focus.
        if (_lastAppliedShape == IslandShape.Expanded)
        {
            _pinned = false;
            _suppressHoverCollapse = false;
            _isExpandedByHover = false;
            ReleaseKeyboardFocus();
            _state.Collapse();
            return;
        }

        _pinned = false;
        _suppressHoverCollapse = false;
        _isExpandedByHover = true;
        _holdCollapsedUntilPointerLeaves = false;
        _state.Expand();
        CaptureKeyboardFocus();
    }

    /// <summary>
    /// InvalidOperationException from focusing is swallowed so a focus request cannot abort the
    /// calling input path.
    /// </summary>
    internal void CaptureKeyboardFocusForInput()
    {
        try
        {
            Focusable = true;
            Focus();
            Keyboard.Focus(this);
            ActivateWindowForInput();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void CaptureKeyboardFocus()
    {
        try
        {
            Focusable = true;
            Focus();
            Keyboard.Focus(this);
            ActivateWindowForInput();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Temporarily attaches this thread's input to the foreground window's thread so
    /// SetForegroundWindow and SetFocus can take effect. Attaching is skipped when there is no
    /// foreground thread or it is this thread. The finally block detaches only if attaching
    /// succeeded. Without a window handle nothing happens.
    /// </summary>
    private void ActivateWindowForInput()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var foreground = NativeMethods.GetForegroundWindow();
        uint foregroundThread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
        uint currentThread = NativeMethods.GetCurrentThreadId();
        bool attached = foregroundThread != 0
            && foregroundThread != currentThread
            && NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);

        try
        {
            NativeMethods.SetForegroundWindow(handle);
            NativeMethods.SetFocus(handle);
        }
        finally
        {
            if (attached)
            {
                NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }

    private void ReleaseKeyboardFocus()
    {
        if (IsKeyboardFocusWithin)
        {
            Keyboard.ClearFocus();
        }
    }

    public void AttachLauncher(LauncherService launcher)
    {
        // The handler is detached from the launcher it was attached to, before that one is replaced.
        if (_launcher is not null && _launcherCatalogHandler is not null)
        {
            _launcher.CatalogChanged -= _launcherCatalogHandler;
        }
        _launcher = launcher;

        // CatalogChanged may be raised off the UI thread, so the refresh is marshalled to the
        // dispatcher before touching controls.
        _launcherCatalogHandler = (_, _) =>
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(RefreshLauncherResults);
                return;
            }

            RefreshLauncherResults();
        };
        _launcher.CatalogChanged += _launcherCatalogHandler;
    }

    public void EnsureLauncherCatalog()
    {
        if (_launcher is null || _launcherCatalogRequested)
        {
            return;
        }

        // The flag is set before Refresh, so the scan is requested at most once per window even if
        // Refresh re-enters.
        _launcherCatalogRequested = true;
        _launcher.Refresh();
    }

    private void UpdateLauncherPage()
    {
        EnsureLauncherCatalog();
        RefreshLauncherResults();
        LauncherHint.Text = "Enter untuk membuka";
    }

    /// <summary>
    /// Shows at most eight rows. The count text still reports the full number of matches, or, with
    /// an empty query, the catalog size or a scanning message while the catalog is still empty.
    /// </summary>
    private void RefreshLauncherResults()
    {
        var query = LauncherQuery.Text.Trim();
        LauncherPlaceholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var matches = _launcher?.Catalog is { } catalog
            ? Core.Launcher.LauncherSearch.Search(catalog.Entries, query)
            : Array.Empty<Core.Launcher.LauncherMatch>();
        LauncherList.ItemsSource = matches
            .Take(8)
            .Select(match => new LauncherRow { Name = match.Entry.CleanName, Entry = match.Entry })
            .ToList();

        int catalogCount = _launcher?.Catalog.Count ?? 0;
        LauncherCount.Text = query.Length == 0
            ? (_launcher?.IsScanning == true && catalogCount == 0 ? "Memindai aplikasi…" : $"{catalogCount} aplikasi")
            : $"{matches.Count} hasil";
    }

    private void LauncherQuery_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // LauncherList may not yet be assigned when the query first raises TextChanged.
        if (LauncherList is not null)
        {
            RefreshLauncherResults();
        }
    }

    private void LauncherList_ItemClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListBox { SelectedItem: LauncherRow row })
        {
            return;
        }

        // The click is marked handled only when the launch reports success.
        if (_launcher?.Launch(row.Entry) == true)
        {
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Enter is handled only while the expanded island shows the launcher page. It launches the
        // selected row, or else the first row; an empty list leaves the key unhandled.
        if (_lastAppliedShape != IslandShape.Expanded
            || LauncherPage.Visibility != Visibility.Visible)
        {
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        if (LauncherList.SelectedItem is LauncherRow selected)
        {
            _launcher?.Launch(selected.Entry);
            e.Handled = true;
            return;
        }

        if (LauncherList.Items.Count > 0 && LauncherList.Items[0] is LauncherRow first)
        {
            _launcher?.Launch(first.Entry);
            e.Handled = true;
        }
    }

    public void ShowLauncherPanel()
    {
        if (_state.IsHiddenBySystem)
        {
            return;
        }

        ShowPage(IslandPage.Launcher);
        AcceptsKeyboardInput = true;
        CaptureKeyboardFocusForInput();
        // Focus moves to the query box at Loaded priority, after the newly shown page has been
        // laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            LauncherQuery.Focus();
            Keyboard.Focus(LauncherQuery);
        });
    }

    public int LauncherResultCount => LauncherList.Items.Count;

    public int LauncherCatalogCount => _launcher?.Catalog.Count ?? 0;

    public System.Windows.Controls.TextBox LauncherQueryBox => LauncherQuery;

    public void ShowSampleLauncherPanel()
    {
        EnsureLauncherCatalog();
        UpdateLauncherPage();
        ShowPage(IslandPage.Launcher);
    }
}
