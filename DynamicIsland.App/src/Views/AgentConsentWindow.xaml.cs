using System;
using System.Windows;
using System.Windows.Media.Animation;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Views;

/// <summary>
/// Dialog izin agent yang berdiri sendiri: bisa ditampilkan dengan atau tanpa
/// jendela pemilik, lalu mengembalikan keputusan pengguna.
/// </summary>
public partial class AgentConsentWindow : Window
{
    private bool _decided;

    public AgentConsentWindow(AgentAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        InitializeComponent();
        PromptText.Text = action.ConfirmationPrompt();
        // With no scope nothing can be remembered, so Always is hidden and only a one-time or
        // denied result is possible.
        if (AgentConsent.ScopeOf(action) is null)
        {
            // Aksi ini tidak punya cakupan izin yang bermakna — tidak ada yang disimpan,
            // jadi pilihan "selamanya" justru menyesatkan (tidak ada apa pun yang diingat).
            AlwaysButton.Visibility = Visibility.Collapsed;
            ScopeHint.Text = "Izin ini hanya berlaku untuk permintaan sekarang.";
        }
        else
        {
            ScopeHint.Text = action.Kind == AgentActionKind.OpenUrl
                ? "Dengan “Selalu izinkan”, situs ini tidak akan ditanyakan lagi."
                : action.Kind == AgentActionKind.OpenFolder
                    ? "Dengan “Selalu izinkan”, folder ini tidak akan ditanyakan lagi."
                    : "Dengan “Selalu izinkan”, aksi ini tidak akan ditanyakan lagi.";
        }

        Loaded += (_, _) =>
        {
            PlaceOnCursorScreen();
            FadeIn();
        };
    }

    /// <summary>
    /// Starts as Deny, so any way of closing without a button press returns Deny.
    /// </summary>
    public AgentConsentDecision Decision { get; private set; } = AgentConsentDecision.Deny;

    public static AgentConsentDecision Ask(Window owner, AgentAction action)
    {
        var window = new AgentConsentWindow(action);
        // Owner is set only when one is given; without an owner the dialog is still modal through
        // ShowDialog.
        if (owner is not null && owner != window)
        {
            window.Owner = owner;
        }
        window.ShowDialog();
        return window.Decision;
    }

    private void OnDeny(object sender, RoutedEventArgs e) => Close(AgentConsentDecision.Deny);

    private void OnAllow(object sender, RoutedEventArgs e) => Close(AgentConsentDecision.AllowOnce);

    private void OnAlways(object sender, RoutedEventArgs e) => Close(AgentConsentDecision.AllowAlways);

    /// <summary>
    /// _decided is set before Close so OnClosed keeps the chosen result instead of resetting it to
    /// Deny.
    /// </summary>
    private void Close(AgentConsentDecision decision)
    {
        _decided = true;
        Decision = decision;
        Close();
    }

    /// <summary>
    /// Closing by any path other than the three buttons counts as Deny.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (!_decided)
        {
            Decision = AgentConsentDecision.Deny;
        }
        base.OnClosed(e);
    }

    private void PlaceOnCursorScreen()
    {
        try
        {
            // Tempatkan dialog di tengah area kerja layar target; bila gagal,
            // dialog tetap tampil di posisi default.
            var screen = MonitorLayout.ResolveTargetScreen();
            double scale = MonitorLayout.ScaleFor(screen);
            var area = screen.WorkingArea;
            // WorkingArea is in device pixels and Left and Top are in WPF units; at scale 1.5, a
            // 2880 px wide area becomes 1920 units.
            double areaLeft = area.Left / scale;
            double areaTop = area.Top / scale;
            double areaWidth = area.Width / scale;
            double areaHeight = area.Height / scale;
            double width = ActualWidth > 0 ? ActualWidth : Width;
            // Height can be 0 before the first layout pass, because SizeToContent sets it, so 220
            // is used as an estimate for centring.
            double height = ActualHeight > 0 ? ActualHeight : 220d;
            Left = areaLeft + ((areaWidth - width) / 2d);
            Top = areaTop + ((areaHeight - height) / 2d);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or DllNotFoundException)
        {
            Log.Warn($"[AGENT] penempatan dialog izin gagal: {ex.Message}");
        }
    }

    private void FadeIn()
    {
        try
        {
            var animation = new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            BeginAnimation(OpacityProperty, animation);
        }
        catch (InvalidOperationException)
        {
            // Gagal memulai animasi (Dispatcher/visual tree belum siap) — cukup tampilkan
            // dialog tanpa animasi masuk alih-alih membatalkan/crash.
            Opacity = 1d;
        }

        Activate();
        // Focus starts on Deny so that pressing Enter without looking does not grant the action.
        DenyButton.Focus();
    }

    /// <summary>
    /// Posisi dialog (kiri, atas) untuk verifikasi headless.
    /// </summary>
    internal (double Left, double Top) PlacementForVerification => (Left, Top);
}
