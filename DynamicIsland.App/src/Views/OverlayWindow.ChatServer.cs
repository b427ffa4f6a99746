/*
 * Handles chat-server events for the overlay window and holds the colours and timing used by its
 * page navigation. Either event may be raised off the UI thread, so each handler re-posts itself
 * onto the window's Dispatcher before touching any state. A received message is passed to
 * OnServerChatMessage. A connection change is logged and may refresh the notifications page.
 * NavSlot groups the grid, dot and icon of one navigation entry.
 */
using System;
using System.Media;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using WinForms = System.Windows.Forms;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Chat;
using DynamicIsland.App.Interop;
using WinBrushes = System.Windows.Media.Brushes;
using WinColor = System.Windows.Media.Color;
using WinMessageBox = System.Windows.MessageBox;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinPanel = System.Windows.Controls.Panel;
using WinPoint = System.Windows.Point;
using WinTextBox = System.Windows.Controls.TextBox;
using WinUserControl = System.Windows.Controls.UserControl;

namespace DynamicIsland.App.Views;

public sealed partial class OverlayWindow
{
    private static readonly TimeSpan PageSlideDuration = TimeSpan.FromMilliseconds(260);
    private static readonly WinColor NavDotActiveColor = WinColor.FromRgb(245, 241, 232);
    private static readonly WinColor NavDotIdleColor = WinColor.FromArgb(89, 255, 255, 255);
    private static readonly WinColor NavIconIdleColor = WinColor.FromRgb(140, 140, 140);
    private static readonly WinColor NavIconActiveColor = WinColor.FromRgb(245, 241, 232);
    /// <summary>
    /// Brushes are built once from the colours above when the type initialises, not on each
    /// navigation update.
    /// </summary>
    private static readonly Brush NavDotActiveBrush = IslandTheme.Brush(NavDotActiveColor);
    private static readonly Brush NavDotIdleBrush = IslandTheme.Brush(NavDotIdleColor);
    private static readonly Brush NavIconIdleBrush = IslandTheme.Brush(NavIconIdleColor);
    private static readonly Brush NavIconActiveBrush = IslandTheme.Brush(NavIconActiveColor);
    /// <summary>
    /// Tracing is on only when LOKA_FRAME_TRACE equals exactly "1"; the variable is read once per
    /// process, so changing it later has no effect.
    /// </summary>
    private static readonly bool _frameTraceEnabled = Environment.GetEnvironmentVariable("LOKA_FRAME_TRACE") == "1";

    private void ChatServer_MessageReceived(object? sender, ChatMessage message)
    {
        if (!Dispatcher.CheckAccess())
        {
            // BeginInvoke queues the same call on the UI thread and returns at once without
            // blocking the raising thread; the re-run then passes CheckAccess.
            Dispatcher.BeginInvoke(() => ChatServer_MessageReceived(sender, message));
            return;
        }

        OnServerChatMessage(message);
    }

    private void ChatServer_ConnectionChanged(object? sender, bool connected)
    {
        if (!Dispatcher.CheckAccess())
        {
            // The same marshalling ensures the shape and visibility checks below read UI state on
            // its own thread.
            Dispatcher.BeginInvoke(() => ChatServer_ConnectionChanged(sender, connected));
            return;
        }

        Log.Info("Chat server: " + (connected ? "tersambung" : "terputus"));
        // Only refresh when the island is in the Expanded shape and the notifications page is
        // actually showing; otherwise the page is rebuilt the next time it opens.
        if (_lastAppliedShape == IslandShape.Expanded
            && NotificationsPage.Visibility == Visibility.Visible)
            UpdateNotificationsPage();
    }

    private sealed partial class NavSlot
    {
        public required System.Windows.Controls.Grid Host { get; init; }

        public required Ellipse Dot { get; init; }

        public required System.Windows.Controls.TextBlock Icon { get; init; }
    }
}
