/*
 * Edits the teleprompter script and its settings. The controls are filled from TeleprompterHost
 * while the _loading flag is set, so the change handlers ignore those updates. A change to any
 * setting is applied right away to the host and to the applySettings callback. A script edit only
 * marks the text as unsaved and refreshes the stats. The script is written through
 * TeleprompterStore and then pushed to the host, either when reading starts or when the window
 * closes. Starting to read saves, closes the window and then calls requestStart.
 */
using System.ComponentModel;
using System.Windows;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Teleprompter;
using Forms = System.Windows.Forms;

namespace DynamicIsland.App.Views;

/// <summary>
/// Editor Prompter — jendela untuk naskah + setelan.
/// </summary>
public partial class TeleprompterWindow : Window
{
    private readonly TeleprompterHost _host;
    private readonly Action<TeleprompterSettings> _applySettings;
    /// <summary>
    /// Called after the window has closed following a successful save in OnStartReading.
    /// </summary>
    private readonly Action _requestStart;
    /// <summary>
    /// While this is true, OnScriptChanged and OnSettingChanged return at once, so filling the
    /// controls from code does not count as a user edit.
    /// </summary>
    private bool _loading;

    public TeleprompterWindow(
        TeleprompterHost host,
        Action<TeleprompterSettings> applySettings,
        Action requestStart)
    {
        _host = host;
        _applySettings = applySettings;
        _requestStart = requestStart;
        // The flag is set before InitializeComponent in case control initialization raises change
        // events.
        _loading = true;

        InitializeComponent();

        LoadInto(host);

        // Batasi tinggi jendela ke `WorkingArea` layar setelah jendela punya handle.
        SourceInitialized += (_, _) => ClampToWorkArea();
    }

    // Work area dihitung dalam piksel fisik, WPF bekerja dalam DIP — bagi dengan
    // skala DPI supaya hasilnya konsisten di layar 100%/150%/200%.
    private void ClampToWorkArea()
    {
        var screen = Forms.Screen.FromHandle(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (screen == null) return;

        var source = PresentationSource.FromVisual(this);
        double scaleFactor = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        if (scaleFactor <= 0) scaleFactor = 1.0;

        // A 1400 px working area at a 1.5 scale is about 933.3 DIP, so MaxHeight becomes about
        // 917.3 unless MinHeight is larger.
        double usableHeightDip = screen.WorkingArea.Height / scaleFactor;
        MaxHeight = Math.Max(MinHeight, usableHeightDip - 16);
        if (Height > MaxHeight) Height = MaxHeight;
    }

    private void LoadInto(TeleprompterHost host)
    {
        _loading = true;
        try
        {
            ScriptBox.Text = host.Script;
            var settings = host.Player.Settings.Normalized();
            SpeedSlider.Value = settings.WordsPerMinute;
            SizeSlider.Value = settings.TextSizeDip;
            LineHeightSlider.Value = settings.LineHeightMultiplier;
            CountdownSlider.Value = settings.CountdownSeconds;
            MirrorToggle.IsChecked = settings.Mirror;
            UpdateValueLabels();
            UpdateStats();
        }
        finally
        {
            // The finally block clears the flag even if filling a control throws, so later edits
            // are still handled.
            _loading = false;
        }
    }

    private void UpdateValueLabels()
    {
        // Returns quietly if any label element has not been created yet.
        if (SpeedValue == null || SizeValue == null || LineHeightValue == null || CountdownValue == null) return;
        SpeedValue.Text = $"{(int)Math.Round(SpeedSlider.Value)} kpm";
        SizeValue.Text = $"{(int)Math.Round(SizeSlider.Value)} DIP";
        LineHeightValue.Text = $"{LineHeightSlider.Value:0.0}×";
        CountdownValue.Text = $"{(int)Math.Round(CountdownSlider.Value)} dtk";
    }

    private void UpdateStats()
    {
        // The stats use the current slider values, so the duration estimate follows settings the
        // user is still adjusting.
        var settings = CurrentSettings();
        string text = ScriptBox.Text;
        int words = TeleprompterScript.CountWords(text);
        var duration = TeleprompterScript.EstimateDuration(text, settings);
        StatsText.Text = words == 0
            ? "Belum ada naskah. Tulis atau tempel di bawah."
            : $"{words} kata · perkiraan {TeleprompterScript.FormatDuration(duration)}";

        // At the length limit, the footer's earlier status is replaced with the limit warning.
        if (TeleprompterScript.IsAtLimit(text))
        {
            FooterStatus.Text = $"Naskah mencapai batas {TeleprompterScript.MaxLength:N0} karakter.";
        }
    }

    /// <summary>
    /// WordsPerMinute and CountdownSeconds are rounded from the slider doubles. Mirror is true only
    /// when the toggle is checked, not when it is unchecked or indeterminate.
    /// </summary>
    private TeleprompterSettings CurrentSettings() => new()
    {
        WordsPerMinute = (int)Math.Round(SpeedSlider.Value),
        TextSizeDip = SizeSlider.Value,
        LineHeightMultiplier = LineHeightSlider.Value,
        CountdownSeconds = (int)Math.Round(CountdownSlider.Value),
        Mirror = MirrorToggle.IsChecked == true,
    };

    private void OnScriptChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loading) return;
        // The status is set first, so the limit warning from UpdateStats stays visible.
        FooterStatus.Text = "Belum tersimpan";
        UpdateStats();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        UpdateValueLabels();
        UpdateStats();
        var normalized = CurrentSettings().Normalized();
        _host.ApplySettings(normalized);
        _applySettings(normalized);
        FooterStatus.Text = "Setelan tersimpan";
    }

    private bool SaveScript()
    {
        // The host gets the new script only after the store save succeeds; on failure it keeps the
        // old script.
        if (!TeleprompterStore.Save(ScriptBox.Text))
        {
            FooterStatus.Text = "Naskah gagal disimpan — periksa izin folder";
            return false;
        }

        _host.SetScript(ScriptBox.Text);
        FooterStatus.Text = "Tersimpan";
        return true;
    }

    /// <summary>
    /// True jika edisi di window ini diarahkan langsung ke Wajah Prompter.
    /// </summary>
    public bool RequestedReading { get; private set; }

    private void OnStartReading(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ScriptBox.Text))
        {
            FooterStatus.Text = "Naskah kosong";
            return;
        }

        // If the save fails, the window stays open and shows the error message.
        if (!SaveScript()) return;
        RequestedReading = true;
        Close();
        _requestStart();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The result of SaveScript is ignored here, so the window closes even if saving fails.
        base.OnClosing(e);
        // Safety net: simpan naskah yang sudah diketik saat jendela ditutup.
        SaveScript();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
