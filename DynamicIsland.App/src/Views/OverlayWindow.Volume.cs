/*
 * Drives the volume and brightness level page. Values come from sample overrides, then the
 * providers, then LevelSnapshot.Unknown. ApplyLevel maps each percent onto a fill width and thumb
 * offset along its track, deferring once when the track has no width yet. The mouse handlers for
 * both tracks forward to shared handlers with the track they belong to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Settings;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    /// <summary>Izinkan geser batang volume/kecerahan.</summary>
    public bool AllowLevelDrag
    {
        get => _allowLevelDrag;
        set
        {
            // Setting the same value does nothing; otherwise both track cursors and the hint text
            // follow the new value.
            if (_allowLevelDrag == value) return;
            _allowLevelDrag = value;
            foreach (var track in new Grid[] { VolumeTrack, BrightnessTrack })
            {
                track.Cursor = value ? Cursors.Hand : Cursors.Arrow;
            }
            LevelHint.Text = value
                ? "Klik atau geser batang untuk mengubah"
                : "Slider dikunci di Pengaturan. Nilai tetap ditampilkan.";
        }
    }

    /// <summary>Override snapshot untuk uji visual.</summary>
    public void SetSampleLevels(int volumePercent, bool muted, int brightnessPercent)
    {
        // Inputs are clamped to 0–100. These samples take precedence over provider values in
        // UpdateLevelPage.
        _levelVolumeSample = new LevelSnapshot
        {
            IsAvailable = true,
            Percent = Math.Clamp(volumePercent, 0, 100),
            IsMuted = muted,
            DeviceName = "Speaker",
        };
        _levelBrightnessSample = new LevelSnapshot
        {
            IsAvailable = true,
            Percent = Math.Clamp(brightnessPercent, 0, 100),
            DeviceName = "Display",
        };
        UpdateLevelPage();
    }

    private void UpdateLevelPage()
    {
        var volume = _levelVolumeSample ?? _providers?.Volume ?? LevelSnapshot.Unknown;
        var brightness = _levelBrightnessSample ?? _providers?.Brightness ?? LevelSnapshot.Unknown;

        // Volume fills by EffectivePercent, or 0 when unavailable, while its label uses the raw
        // Percent and mute state. Brightness fills by its Percent and is never labelled muted.
        ApplyLevel(
            LevelTrack.Volume,
            volume.IsAvailable ? volume.EffectivePercent : 0,
            LevelSliderMath.Label(volume.Percent, volume.IsMuted, volume.IsAvailable),
            volume.IsAvailable);
        ApplyLevel(
            LevelTrack.Brightness,
            brightness.Percent,
            LevelSliderMath.Label(brightness.Percent, false, brightness.IsAvailable),
            brightness.IsAvailable);

        VolumeIcon.Text = LevelSliderMath.Glyph(volume.IsMuted, volume.IsAvailable);
        VolumeIconButton.IsEnabled = volume.IsAvailable;
        // An unavailable volume source disables the mute icon button and dims it to 35%.
        VolumeIconButton.Opacity = volume.IsAvailable ? 1 : 0.35;
    }

    private void ApplyLevel(LevelTrack track, int percent, string label, bool available)
    {
        var (fill, thumb, bar, value) = track == LevelTrack.Volume
            ? (VolumeFill, VolumeThumb, VolumeTrack, VolumeValue)
            : (BrightnessFill, BrightnessThumb, BrightnessTrack, BrightnessValue);
        value.Text = label;

        double trackWidth = bar.ActualWidth;
        double thumbWidth = thumb.Width;
        double fraction = LevelSliderMath.FractionFor(percent);

        // Before layout, ActualWidth is 0; the update runs again at Loaded priority, but only if
        // the level page is still visible. Both tracks share one retry, and the retry itself queues
        // none, so a window that stays unlaid-out waits for the next update instead of looping.
        if (trackWidth <= 0)
        {
            if (_levelRetryQueued) return;
            _levelRetryQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (LevelPage.Visibility == Visibility.Visible) UpdateLevelPage();
                _levelRetryQueued = false;
            });
            return;
        }

        // The thumb travels the track width minus its own width, and the fill reaches the thumb's
        // centre. Example: track 200, thumb 16, fraction 0.5 give travel 184, thumb at x 92 and
        // fill width 100.
        double travel = Math.Max(0, trackWidth - thumbWidth);
        fill.Width = Math.Max(0, (travel * fraction) + (thumbWidth / 2));
        thumb.RenderTransform = new TranslateTransform(travel * fraction, 0);

        // An unavailable level is dimmed and its track stops receiving hit tests, so it cannot be
        // dragged.
        double opacity = available ? 1 : 0.35;
        fill.Opacity = opacity;
        thumb.Opacity = opacity;
        bar.IsHitTestVisible = available;
    }

    /// <summary>
    /// The track handlers only tag the event with its track; down, move and up logic is shared.
    /// </summary>
    private void VolumeTrack_MouseDown(object sender, MouseButtonEventArgs e)
        => OnLevelTrackDown(sender, e, LevelTrack.Volume);

    private void VolumeTrack_MouseMove(object sender, MouseEventArgs e) => OnLevelTrackMove(sender, e);

    private void VolumeTrack_MouseUp(object sender, MouseButtonEventArgs e) => OnLevelTrackUp(sender, e);

    private void BrightnessTrack_MouseDown(object sender, MouseButtonEventArgs e)
        => OnLevelTrackDown(sender, e, LevelTrack.Brightness);

    private void BrightnessTrack_MouseMove(object sender, MouseEventArgs e) => OnLevelTrackMove(sender, e);

    private void BrightnessTrack_MouseUp(object sender, MouseButtonEventArgs e) => OnLevelTrackUp(sender, e);
}
