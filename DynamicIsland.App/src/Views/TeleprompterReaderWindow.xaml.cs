/*
 * Shows the script as a scrolling text column for the presenter, drawing the scroll offset,
 * progress, countdown and hints that TeleprompterHost reports. When the window loads it subscribes
 * to the host's Changed event. Two queued dispatcher passes follow: the first loads text and font
 * settings, and the second measures layout, passes the content and viewport heights to the host
 * through SetLayout, and starts playback. Host changes are sent to the UI thread and redrawn
 * through UpdateUi, while keys, the mouse wheel and buttons call host methods and then redraw
 * directly. Closing unsubscribes and pauses the host.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Teleprompter;

namespace DynamicIsland.App.Views;

/// <summary>
/// Wajah Prompter — jendela naskah berjalan untuk dibaca penyampai.
///
/// - Semua state (putar/jeda, kecepatan, posisi gulir) hidup di Core
///   `TeleprompterPlayer` — jendela ini cuma lapisan WPF yang "me-render" posisi.
/// </summary>
public partial class TeleprompterReaderWindow : Window
{
    /// <summary>
    /// TeleprompterHost, through the Core TeleprompterPlayer it holds, owns play, pause, speed and
    /// scroll position; this window only renders the offset and progress it reports.
    /// </summary>
    private readonly TeleprompterHost _host;
    /// <summary>
    /// Receives the normalized settings after each speed change, in addition to
    /// _host.ApplySettings.
    /// </summary>
    private readonly Action<TeleprompterSettings> _applySettings;

    /// <summary>
    /// Both transforms are created on the first UpdateUi call and reused after that, so each
    /// refresh changes existing objects instead of allocating new ones.
    /// </summary>
    private ScaleTransform? _mirrorScale;
    private TranslateTransform? _scrollTranslate;

    public TeleprompterReaderWindow(
        TeleprompterHost host,
        Action<TeleprompterSettings> applySettings)
    {
        _host = host;
        _applySettings = applySettings;

        InitializeComponent();

        // SourceInitialized is the first point where the window handle exists, and FitToWorkArea
        // needs that handle for Screen.FromHandle.
        SourceInitialized += (_, _) => FitToWorkArea();

        Loaded += (_, _) =>
        {
            // Subscribing only after load means host changes cannot reach UpdateUi before the
            // named elements exist; Closed removes the handler again.
            _host.Changed += OnHostChanged;
            Activate();
            Focus();
            System.Windows.Input.Keyboard.Focus(this);

            // Layout teks baru ready setelah Viewport punya ukuran riil; bikin ulang render
            // setelah dispatch berat di elemen render supaya baris pertama tidak tumpang tindih
            // dengan tepi atas kaca.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new System.Action(() =>
                {
                    LoadInto();
                    // The second pass is queued at Loaded priority from inside the first, so it
                    // runs after the layout that the new text and font size trigger. Viewport then
                    // has real sizes to measure.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        new System.Action(() =>
                        {
                            UpdateLayoutMetrics();
                            UpdateUi();
                            // Playback starts only after SetLayout has given the host the content
                            // and viewport heights.
                            StartReading();
                        }));
                }));
        };

        Closed += (_, _) =>
        {
            _host.Changed -= OnHostChanged;
            // Tutup jangan biarkan animasi/timer jalan di background.
            _host.Pause();
        };

        KeyDown += OnKeyDown;
        MouseWheel += OnMouseWheel;
        SizeChanged += (_, _) => UpdateLayoutMetrics();
    }

    // Pakai work area, bukan lebar/tinggi layar penuh.
    private void FitToWorkArea()
    {
        // WorkingArea is in physical pixels. For example, 2560×1400 at a 1.5 scale becomes about
        // 1706.7×933.3 DIP.
        var screen = System.Windows.Forms.Screen.FromHandle(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        var source = PresentationSource.FromVisual(this);
        double scaleFactor = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        if (scaleFactor <= 0) scaleFactor = 1.0;

        var workArea = screen != null
            ? new Rect(
                screen.WorkingArea.Left / scaleFactor,
                screen.WorkingArea.Top / scaleFactor,
                screen.WorkingArea.Width / scaleFactor,
                screen.WorkingArea.Height / scaleFactor)
            : SystemParameters.WorkArea;

        // The window takes 80% of the width and 70% of the height, capped at 1400 and 900 and
        // never below the minimums. For a 1706.7×933.3 area that gives about 1365.3×653.3, centred
        // by the next two lines.
        Width = Math.Max(MinWidth, Math.Min(workArea.Width * 0.8, 1400));
        Height = Math.Max(MinHeight, Math.Min(workArea.Height * 0.7, 900));
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }

    private void StartReading()
    {
        // With no script, a status message is shown and the host is never told to play.
        if (!_host.HasScript)
        {
            StatusText.Text = "Naskah kosong.";
            StatusText.Visibility = Visibility.Visible;
            return;
        }

        StatusText.Visibility = Visibility.Collapsed;
        _host.Play();
        UpdateUi();
    }

    private void LoadInto()
    {
        var settings = _host.Player.Settings.Normalized();
        // Hanya kalau bener-bener berubah.
        if (!string.Equals(ScriptText.Text, _host.Script, StringComparison.Ordinal))
            ScriptText.Text = _host.Script;
        ScriptText.FontSize = settings.TextSizeDip;
        ScriptText.LineHeight = settings.LineHeightDip;
        UpdateLayoutMetrics();
        UpdateUi();
    }

    private void UpdateLayoutMetrics()
    {
        // Before the first layout Viewport has zero size, so nothing is measured; SizeChanged
        // calls this again once sizes exist.
        if (Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0) return;
        var settings = _host.Player.Settings;

        // The text column is as wide as the viewport but no wider than 900 DIP.
        double width = Math.Min(Viewport.ActualWidth, 900);
        ScriptText.Width = width;
        ScrollHost.Width = width;
        double textHeight = MeasureTextHeight(_host.Script, settings, width);
        // One line height of padding sits above and below the text. For example, 1200 DIP of text
        // with 60 DIP lines gives a 1320 DIP scroll host, and that total goes to SetLayout.
        double edgePad = settings.LineHeightDip;
        ScrollHost.Height = textHeight + edgePad * 2;
        ScrollHost.Padding = new Thickness(0, edgePad, 0, edgePad);
        _host.SetLayout(textHeight + edgePad * 2, Viewport.ActualHeight);
    }

    private double MeasureTextHeight(
        string text,
        TeleprompterSettings settings,
        double width)
    {
        // An empty script or a zero width measures as 0 height.
        if (string.IsNullOrEmpty(text) || width <= 0) return 0;
        var typeface = new Typeface(
            ScriptText.FontFamily,
            ScriptText.FontStyle,
            ScriptText.FontWeight,
            ScriptText.FontStretch);
        // This measures with the same font, size, line height, width and centre alignment as
        // ScriptText, so the height matches the text drawn on screen.
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            settings.TextSizeDip,
            Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = width,
            TextAlignment = TextAlignment.Center,
            LineHeight = settings.LineHeightDip,
        };
        return formatted.Height;
    }

    private void OnHostChanged(object? sender, EventArgs e)
    {
        // Selalu balik ke UI thread.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new System.Action(UpdateUi));
    }

    private void UpdateUi()
    {
        var player = _host.Player;

        if (_mirrorScale == null)
        {
            _mirrorScale = new ScaleTransform(-1, 1);
            _scrollTranslate = new TranslateTransform();
            ScriptText.RenderTransform = Transform.Identity;
        }

        if (player.Settings.Mirror)
        {
            // Setting CenterX to half the scroll host width makes the horizontal flip turn around
            // the middle of the text column, so the text stays in place.
            _mirrorScale!.CenterX = ScrollHost.Width / 2;
            ScriptText.RenderTransform = _mirrorScale;
        }
        else if (!ReferenceEquals(ScriptText.RenderTransform, Transform.Identity))
        {
            ScriptText.RenderTransform = Transform.Identity;
        }

        // A positive scroll offset moves the content up; an offset of 300 gives Y = -300.
        _scrollTranslate!.Y = -player.ScrollOffset;
        ScrollHost.RenderTransform = _scrollTranslate;

        bool countingDown = player.State == TeleprompterState.CountingDown;
        CountdownText.Text = countingDown ? player.CountdownLabel : string.Empty;
        CountdownText.Visibility = countingDown ? Visibility.Visible : Visibility.Collapsed;

        // Teks redup saat hitung mundur, terang saat baca — sinyal visual
        // "sekarang sedang membaca sungguhan".
        ScriptText.Opacity = countingDown ? 0.3 : 1.0;

        PlayGlyph.Text = _host.IsActive ? "\uE769" : "\uE768";
        SpeedText.Text = $"{player.Settings.WordsPerMinute} kpm";
        // The fill is the track width times the progress, so a 400 DIP track at 0.25 gives 100
        // DIP. Math.Max keeps the width from going negative.
        ProgressFill.Width = Math.Max(0, ProgressTrack.ActualWidth * player.Progress);

        HintText.Text = player.State switch
        {
            TeleprompterState.Idle => _host.Finished
                ? "Selesai · Esc untuk keluar"
                : "Spasi untuk mulai · roda untuk gulir · Esc untuk keluar",
            TeleprompterState.Paused => "Dijeda · Spasi untuk lanjut",
            _ => "Spasi untuk jeda · roda untuk gulir · Esc untuk keluar",
        };

        // The "Selesai" status appears only when the player is Idle and the host reports Finished.
        bool finished = player.State == TeleprompterState.Idle && _host.Finished;
        StatusText.Text = finished ? "Selesai" : string.Empty;
        StatusText.Visibility = finished ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        _host.TogglePlayPause();
        UpdateUi();
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        // Restart is Stop followed by Play, so playback begins again from the state that Stop
        // leaves.
        _host.Stop();
        _host.Play();
        UpdateUi();
    }

    private void OnSlowerClick(object sender, RoutedEventArgs e) => AdjustSpeed(-10);
    private void OnFasterClick(object sender, RoutedEventArgs e) => AdjustSpeed(10);

    private void AdjustSpeed(int delta)
    {
        // The with expression copies the settings record and shifts only WordsPerMinute, for
        // example 150 to 160. The host and the callback both receive the normalized result.
        var updated = _host.Player.Settings with { WordsPerMinute = _host.Player.Settings.WordsPerMinute + delta };
        var normalized = updated.Normalized();
        _host.ApplySettings(normalized);
        _applySettings(normalized);
        UpdateUi();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
            app.OpenTeleprompterEditor();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnDragBarDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is pressed, because it throws otherwise.
        if (e.LeftButton != MouseButtonState.Pressed) return;
        DragMove();
        e.Handled = true;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // One wheel notch (a Delta of 120) counts as 3 lines. Scrolling up gives +3 lines, which
        // with 60 DIP lines becomes ScrollBy(-180), moving back toward the start.
        double lines = e.Delta / 120.0 * 3;
        _host.ScrollBy(-lines * _host.Player.Settings.LineHeightDip);
        UpdateUi();
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Space:
                _host.TogglePlayPause();
                UpdateUi();
                e.Handled = true;
                break;
            case Key.Up:
            case Key.PageUp:
                // Arrow keys and page keys both step by two line heights.
                _host.ScrollBy(-_host.Player.Settings.LineHeightDip * 2);
                UpdateUi();
                e.Handled = true;
                break;
            case Key.Down:
            case Key.PageDown:
                _host.ScrollBy(_host.Player.Settings.LineHeightDip * 2);
                UpdateUi();
                e.Handled = true;
                break;
            case Key.Home:
                // Home calls Stop on the host instead of scrolling.
                _host.Stop();
                UpdateUi();
                e.Handled = true;
                break;
        }
    }
}
