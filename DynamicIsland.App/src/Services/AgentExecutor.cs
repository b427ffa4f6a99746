/*
 * Turns an already validated AgentAction into an effect on the desktop and reports the result as
 * an AgentActionOutcome. Execute is the entry point: it runs the permission gate (stored allowance
 * first, then a prompt) and dispatches on the action kind to one private handler per kind.
 * Services are reached through factory delegates read on each call, so a handler sees whatever
 * provider, launcher or controls instance exists at that moment and returns a failure while it is
 * still null. Exceptions thrown synchronously by a handler become failure outcomes, while
 * background media work logs its own errors.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Controls;
using DynamicIsland.Core.Launcher;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Executes validated agent actions against the running shell. Actions that
/// need confirmation ask first unless they are already allowed.
/// </summary>
public sealed class AgentExecutor
{
    /// <summary>
    /// Each service is fetched through a delegate at the moment of use rather than held directly,
    /// so every handler must cope with a null result while that service is not running yet.
    /// </summary>
    private readonly Func<ProviderHost?> _providers;
    private readonly Func<LauncherService?> _launcher;
    private readonly Func<SystemControlsProvider?> _controls;
    /// <summary>
    /// Both timer delegates report whether the operation took effect, and Timer maps false to a
    /// failure outcome.
    /// </summary>
    private readonly Func<TimeSpan, bool> _startTimer;
    private readonly Func<bool> _cancelTimer;
    /// <summary>
    /// Receives one of the canonical page keys produced by OpenPage, never the raw page text from
    /// the action.
    /// </summary>
    private readonly Func<string, bool> _showPage;
    /// <summary>
    /// _confirm asks the user about one action, while _isAllowed checks a standing permission;
    /// Execute consults _isAllowed first so an allowed action never prompts.
    /// </summary>
    private readonly Func<AgentAction, bool> _confirm;
    private readonly Func<AgentAction, bool> _isAllowed;

    public AgentExecutor(
        Func<ProviderHost?> providers,
        Func<LauncherService?> launcher,
        Func<SystemControlsProvider?> controls,
        Func<TimeSpan, bool> startTimer,
        Func<bool> cancelTimer,
        Func<string, bool> showPage,
        Func<AgentAction, bool>? confirm = null,
        Func<AgentAction, bool>? isAllowed = null)
    {
        _providers = providers;
        _launcher = launcher;
        _controls = controls;
        _startTimer = startTimer;
        _cancelTimer = cancelTimer;
        _showPage = showPage;
        // Without a confirm delegate the executor falls back to a blocking message box, so an
        // executor built with the defaults must run where a dialog can be shown.
        _confirm = confirm ?? DefaultConfirm;
        _isAllowed = isAllowed ?? AgentPermissionStore.Allows;
    }

    public AgentActionOutcome Execute(AgentAction action)
    {
        // Short-circuit order matters: actions without NeedsConfirmation skip both checks, an
        // allowed action skips the prompt, and only when both checks fail is the user asked; a
        // refusal returns before any handler runs.
        if (action.NeedsConfirmation && !_isAllowed(action) && !_confirm(action))
        {
            Log.Info($"[AGENT] {action.Kind} dibatalkan pengguna");
            return AgentActionOutcome.Failure("dibatalkan pengguna");
        }

        // Only the dispatch is inside the try, so an exception from the permission delegates above
        // is not converted into an outcome here.
        try
        {
            // Any kind without a case here falls through to the default arm and yields a failure
            // instead of throwing.
            return action.Kind switch
            {
                AgentActionKind.FindApps => FindApps(action),
                AgentActionKind.SystemInfo => SystemInfo(),
                AgentActionKind.OpenApp => OpenApp(action),
                AgentActionKind.Media => Media(action),
                AgentActionKind.Volume => SetVolume(action),
                AgentActionKind.Brightness => SetBrightness(action),
                AgentActionKind.Mute => SetMute(action),
                AgentActionKind.DarkMode => SetToggle(SystemToggleKind.DarkMode, action),
                AgentActionKind.NightLight => SetToggle(SystemToggleKind.NightLight, action),
                AgentActionKind.Timer => Timer(action),
                AgentActionKind.OpenPage => OpenPage(action),
                AgentActionKind.OpenFolder => OpenFolder(action),
                AgentActionKind.OpenUrl => OpenUrl(action),
                AgentActionKind.PlayMusic => PlayMusic(action),
                AgentActionKind.CopyText => CopyText(action),
                AgentActionKind.Lock => Lock(),
                _ => AgentActionOutcome.Failure("aksi tidak dikenal"),
            };
        }
        catch (Exception error)
        {
            // A handler exception is logged and its message is appended to the failure text, so
            // the caller still receives an outcome.
            Log.Warn($"[AGENT] aksi {action.Kind} gagal: {error.Message}");
            return AgentActionOutcome.Failure("gagal: " + error.Message);
        }
    }

    /// <summary>
    /// The default button is No, so pressing Enter on the dialog refuses; only an explicit Yes
    /// returns true.
    /// </summary>
    private static bool DefaultConfirm(AgentAction action) =>
        MessageBox.Show(
            action.ConfirmationPrompt(),
            "Mochi meminta izin",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Lists up to 12 catalog entries whose search text contains every word of the target, giving a
    /// short name list and a detailed list with each entry's launch target.
    /// </summary>
    private AgentActionOutcome FindApps(AgentAction action)
    {
        var launcher = _launcher();
        var catalog = launcher?.Catalog;
        if (catalog is null)
        {
            return AgentActionOutcome.Failure("katalog aplikasi belum siap");
        }

        // An empty catalog triggers a refresh and still returns success, with detail text telling
        // the caller to have the user open the launcher once.
        if (catalog.Count == 0)
        {
            // The null-forgiving operator holds because a non-null catalog could only come from a
            // non-null launcher.
            launcher!.Refresh();
            return AgentActionOutcome.Success(
                "katalog aplikasi masih dipindai",
                "Tidak ada aplikasi yang bisa diperiksa saat ini. Minta pengguna membuka Launcher sekali.");
        }

        // Splitting on spaces lets words match in any order and case; for example "visual code"
        // becomes ["visual", "code"] and an entry matches only if its search text contains both.
        // An all-blank target yields no terms, All over no terms is true, so the first 12 entries
        // are returned.
        var terms = action.Target.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var matches = catalog.Entries
            .Where(entry => terms.All(term => entry.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Take(12)
            .ToList();
        if (matches.Count == 0)
        {
            return AgentActionOutcome.Success("tidak ada aplikasi yang cocok", "Tidak ada aplikasi yang cocok dengan \"" + action.Target + "\".");
        }

        // The short summary carries names only, while the detailed text puts one entry per line
        // with its target.
        var names = string.Join(", ", matches.Select(entry => entry.CleanName));
        var detailed = string.Join("\n", matches.Select(entry => $"- {entry.CleanName} (target: {entry.Target})"));
        return AgentActionOutcome.Success($"{matches.Count} aplikasi cocok: {names}", "Aplikasi yang cocok dengan \"" + action.Target + "\":\n" + detailed);
    }

    /// <summary>
    /// Builds a one-line-per-reading snapshot; the battery line doubles as the short summary and
    /// all lines joined form the detail.
    /// </summary>
    private AgentActionOutcome SystemInfo()
    {
        var providers = _providers();
        if (providers is null)
        {
            return AgentActionOutcome.Failure("provider sistem belum aktif");
        }

        var battery = providers.Battery;
        var volume = providers.Volume;
        var brightness = providers.Brightness;
        var media = providers.Media;
        var lines = new List<string>
        {
            "Baterai: " + DescribeBattery(battery),
            "Volume: " + (volume.IsAvailable ? $"{volume.Percent}%{(volume.IsMuted ? " (bisu)" : string.Empty)}" : "tidak diketahui"),
            "Kecerahan: " + (brightness.IsAvailable ? $"{brightness.Percent}%" : "tidak diketahui"),
            media.HasSession
                ? $"Media: {media.Title} — {media.Artist} ({(media.IsPlaying ? "berputar" : "dijeda")})"
                : "Media: tidak ada yang diputar",
            $"Notifikasi tersimpan: {providers.NotificationEntries.Count}",
        };
        return AgentActionOutcome.Success(lines[0], string.Join("\n", lines));
    }

    private static string DescribeBattery(BatterySnapshot battery)
    {
        // A negative percent is treated the same as an unavailable battery.
        if (!battery.IsAvailable || battery.Percent < 0)
        {
            return "tidak ada baterai (desktop) atau tidak terbaca";
        }

        var charging = battery.IsCharging ? "sedang diisi" : "memakai baterai";
        return $"{battery.Percent}% ({charging})";
    }

    /// <summary>
    /// Opens an installed app found by fuzzy name through
    /// <see cref="LauncherService.Launch"/>, the same path as the launcher UI.
    /// </summary>
    private AgentActionOutcome OpenApp(AgentAction action)
    {
        var launcher = _launcher();
        if (launcher is null)
        {
            return AgentActionOutcome.Failure("launcher belum siap");
        }

        var catalog = launcher.Catalog;
        if (catalog.Count == 0)
        {
            launcher.Refresh();
            return AgentActionOutcome.Failure("katalog aplikasi masih dipindai; minta pengguna mencoba lagi sebentar");
        }

        // BestMatch returns null for a blank target or no hit, which this handler reports as not
        // found rather than launching anything.
        var entry = BestMatch(catalog, action.Target);
        if (entry is null)
        {
            return AgentActionOutcome.Failure("aplikasi \"" + action.Target + "\" tidak ditemukan di Start Menu");
        }

        return launcher.Launch(entry)
            ? AgentActionOutcome.Success(entry.CleanName + " dibuka")
            : AgentActionOutcome.Failure(entry.CleanName + " gagal dibuka");
    }

    private static LauncherEntry? BestMatch(LauncherCatalog catalog, string wanted)
    {
        // Whitespace-only input trims to empty and is rejected before searching.
        var needle = wanted.Trim();
        if (needle.Length == 0)
        {
            return null;
        }

        // Tiers run from strictest to loosest: exact name, then name prefix, then substring of the
        // search text (the launcher panel's own tiers), then alias. The first hit in catalog order
        // wins within a tier. For example, "note" would pick a prefix match before any substring
        // match.
        return LauncherSearch.Search(catalog.Entries, needle, limit: 1).FirstOrDefault()?.Entry
            ?? catalog.Entries.FirstOrDefault(entry => MatchesCommonAlias(entry, needle));
    }

    /// <summary>
    /// Maps local-language words to the start of an installed app's English name: the lowered
    /// request must contain the alias and the entry's CleanName must begin with the paired name.
    /// For example "buka kalkulator" contains "kalkulator", so an entry named "Calculator" matches.
    /// Alias containment is ordinal on lowered text, while the name prefix test ignores case.
    /// </summary>
    private static bool MatchesCommonAlias(LauncherEntry entry, string wanted)
    {
        var lowered = wanted.ToLowerInvariant();
        (string Alias, string Installed)[] aliases =
        {
            ("kalkulator", "calculator"),
            ("jam", "clock"),
            ("kalender", "calendar"),
            ("kamera", "camera"),
            ("catatan", "notepad"),
            ("penjelajah", "file explorer"),
            ("pengaturan", "settings"),
        };
        foreach (var (alias, installed) in aliases)
        {
            if (lowered.Contains(alias, StringComparison.Ordinal)
                && entry.CleanName.StartsWith(installed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Media control through the same provider the music card uses. Without a
    /// media session the global media keys are sent instead.
    /// </summary>
    private AgentActionOutcome Media(AgentAction action)
    {
        var providers = _providers();
        if (providers is null)
        {
            return AgentActionOutcome.Failure("provider media belum aktif");
        }

        // With no registered media session the command is sent as a global key instead: "next" and
        // "previous" each pick their own key and any other command shares the third key.
        if (!providers.Media.HasSession)
        {
            byte virtualKey = action.Command switch
            {
                "next" => 0xB0,
                "previous" => 0xB1,
                _ => 0xB3,
            };
            NativeMethods.keybd_event(virtualKey, 0, 0, UIntPtr.Zero);
            // A key-down is followed by a key-up so the key is not left logically held after the
            // event.
            NativeMethods.keybd_event(virtualKey, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
            return AgentActionOutcome.Success("tombol media global dikirim; belum ada pemutar yang terdaftar di sistem");
        }

        // With a session, each command is queued in the background and the outcome is returned
        // without waiting for it to finish.
        switch (action.Command)
        {
            case "next":
                RunMediaCommand(providers.NextAsync, "berikutnya");
                return AgentActionOutcome.Success("lagu berikutnya");
            case "previous":
                RunMediaCommand(providers.PreviousAsync, "sebelumnya");
                return AgentActionOutcome.Success("lagu sebelumnya");
            default:
                RunMediaCommand(providers.PlayPauseAsync, "putar/jeda");
                // IsPlaying is read right after the toggle is queued, so a session seen as playing
                // is reported as being paused and vice versa.
                return AgentActionOutcome.Success(providers.Media.IsPlaying ? "musik dijeda" : "musik diputar");
        }
    }

    /// <summary>
    /// Runs the command on the thread pool and discards the task; because Execute has already
    /// returned by then, failures are only logged, with the exception type name included.
    /// </summary>
    private static void RunMediaCommand(Func<Task> command, string label)
    {
        _ = Task.Run(async () =>
        {
            try { await command().ConfigureAwait(false); }
            catch (Exception error) { Log.Warn($"Perintah media {label} gagal: {error.GetType().Name}: {error.Message}"); }
        });
    }

    /// <summary>
    /// The volume provider is used only to test availability; the level is applied through
    /// ProviderHost.SetVolume as given, with no clamping here.
    /// </summary>
    private AgentActionOutcome SetVolume(AgentAction action)
    {
        var providers = _providers();
        var volume = providers?.GetVolumeProvider();
        if (volume is null)
        {
            return AgentActionOutcome.Failure("kontrol volume tidak tersedia di mesin ini");
        }

        if (!volume.Current.IsAvailable)
        {
            return AgentActionOutcome.Failure("volume tidak bisa dibaca mesin ini (tidak ada perangkat keluaran?)");
        }

        // The null-forgiving operator holds because a non-null volume provider could only come
        // from a non-null host.
        providers!.SetVolume(action.Level);
        return AgentActionOutcome.Success($"volume disetel ke {action.Level}%");
    }

    /// <summary>
    /// Checks readability first so a machine without brightness support gets a failure instead of a
    /// silent no-op.
    /// </summary>
    private AgentActionOutcome SetBrightness(AgentAction action)
    {
        var providers = _providers();
        if (providers is null)
        {
            return AgentActionOutcome.Failure("provider sistem belum aktif");
        }

        if (!providers.Brightness.IsAvailable)
        {
            return AgentActionOutcome.Failure("kecerahan tidak bisa diatur di mesin ini (monitor tidak mendukung WMI/DDC?)");
        }

        providers.SetBrightness(action.Level);
        return AgentActionOutcome.Success($"kecerahan disetel ke {action.Level}%");
    }

    /// <summary>
    /// Only a toggle is available, so the current mute state is compared with the wanted one and
    /// toggled only on mismatch; for example, already muted with On true returns success without
    /// calling ToggleMute.
    /// </summary>
    private AgentActionOutcome SetMute(AgentAction action)
    {
        var providers = _providers();
        var volume = providers?.GetVolumeProvider();
        if (volume is null)
        {
            return AgentActionOutcome.Failure("kontrol volume tidak tersedia di mesin ini");
        }

        if (!volume.Current.IsAvailable)
        {
            return AgentActionOutcome.Failure("volume tidak bisa dibaca mesin ini (tidak ada perangkat keluaran?)");
        }

        if (volume.Current.IsMuted == action.On)
        {
            return AgentActionOutcome.Success(action.On ? "suara sudah bisu" : "suara sudah menyala");
        }

        providers!.ToggleMute();
        return AgentActionOutcome.Success(action.On ? "suara dibisukan" : "suara dinyalakan");
    }

    /// <summary>
    /// IsOn returns a nullable flag where null means the setting cannot be read; like SetMute, the
    /// switch is flipped only when the current state differs from the wanted one, so repeated
    /// requests do nothing extra.
    /// </summary>
    private AgentActionOutcome SetToggle(SystemToggleKind kind, AgentAction action)
    {
        var controls = _controls();
        if (controls is null)
        {
            return AgentActionOutcome.Failure("kontrol sistem belum aktif");
        }

        var current = controls.IsOn(kind);
        var label = kind switch
        {
            SystemToggleKind.DarkMode => "mode gelap",
            SystemToggleKind.NightLight => "cahaya malam",
            _ => kind.ToString(),
        };
        if (current is null)
        {
            return AgentActionOutcome.Failure(label + " tidak bisa dibaca di mesin ini");
        }

        if (current == action.On)
        {
            return AgentActionOutcome.Success(label + " sudah " + (action.On ? "aktif" : "nonaktif"));
        }

        return controls.Toggle(kind)
            ? AgentActionOutcome.Success(label + " " + (action.On ? "diaktifkan" : "dimatikan"))
            : AgentActionOutcome.Failure(label + " gagal diubah");
    }

    private AgentActionOutcome Timer(AgentAction action)
    {
        // The command must be exactly "cancel" to stop a timer; any other command starts one.
        if (action.Command == "cancel")
        {
            return _cancelTimer()
                ? AgentActionOutcome.Success("timer dibatalkan")
                : AgentActionOutcome.Failure("tidak ada timer yang berjalan");
        }

        // Minutes is converted directly, e.g. 5 becomes a five-minute TimeSpan passed to the start
        // delegate.
        var duration = TimeSpan.FromMinutes(action.Minutes);
        return _startTimer(duration)
            ? AgentActionOutcome.Success($"timer {action.Minutes} menit dimulai")
            : AgentActionOutcome.Failure("timer gagal dimulai");
    }

    private AgentActionOutcome OpenPage(AgentAction action)
    {
        // Trims and lower-cases the request and maps local and English synonyms to one canonical
        // key, e.g. " Lagu " becomes "music"; anything unrecognised becomes empty and is rejected
        // with the list of accepted names.
        var page = action.Page.Trim().ToLowerInvariant() switch
        {
            "musik" or "music" or "lagu" => "music",
            "salinan" or "clipboard" => "clipboard",
            "notifikasi" or "notification" or "notifications" => "notifications",
            "pengaturan" or "setelan" or "settings" => "settings",
            "teleprompter" => "teleprompter",
            "kontrol" or "controls" => "controls",
            "perangkat" or "devices" => "devices",
            "ringkasan" or "widget" or "widgets" => "widgets",
            "semat" or "shelf" => "shelf",
            "lirik" or "lyrics" => "lyrics",
            _ => string.Empty,
        };
        if (page.Length == 0)
        {
            return AgentActionOutcome.Failure("halaman \"" + action.Page + "\" tidak dikenal. Yang ada: musik, clipboard, notifikasi, pengaturan, teleprompter, kontrol, perangkat, widget, shelf, lirik");
        }

        return _showPage(page) ? AgentActionOutcome.Success("halaman " + page + " dibuka") : AgentActionOutcome.Failure("halaman " + page + " tidak bisa dibuka sekarang");
    }

    /// <summary>
    /// Opens a local folder in Explorer; network paths are refused.
    /// </summary>
    private static AgentActionOutcome OpenFolder(AgentAction action)
    {
        // Path is preferred and Target is the fallback; ResolveFolderPath returns empty for a
        // refused location, which is reported before any existence check.
        var raw = action.Path.Length > 0 ? action.Path : action.Target;
        var path = AgentAction.ResolveFolderPath(raw);
        if (path.Length == 0)
        {
            return AgentActionOutcome.Failure("folder jaringan tidak diizinkan; sebutkan folder lokal di komputer ini");
        }

        if (!Directory.Exists(path))
        {
            return AgentActionOutcome.Failure("folder tidak ditemukan: " + path);
        }

        // The path is wrapped in quotes so a folder name containing spaces reaches the process as
        // a single argument.
        var explorer = new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + path + "\"", UseShellExecute = true };
        Process.Start(explorer);
        return AgentActionOutcome.Success("folder dibuka: " + path);
    }

    /// <summary>
    /// Opens a YouTube search for the requested song in the browser, then tries
    /// to start playback with the media play/pause command.
    /// </summary>
    private AgentActionOutcome PlayMusic(AgentAction action)
    {
        // Target is the song query, with Text as a fallback when Target is blank; both blank
        // yields a failure before anything is opened.
        var query = action.Target.Trim();
        if (query.Length == 0)
        {
            query = action.Text.Trim();
        }

        if (query.Length == 0)
        {
            return AgentActionOutcome.Failure("judul lagu tidak disebutkan");
        }

        // The query is escaped as URL data, e.g. "lagu cinta" becomes "lagu%20cinta".
        var searchUrl = "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query);
        var browser = new ProcessStartInfo { FileName = searchUrl, UseShellExecute = true };
        Process.Start(browser);
        // The playback attempt is not awaited, so success is returned immediately with wording
        // that covers the case where playback never starts.
        _ = PlayAfterBrowserStartAsync(query);
        return AgentActionOutcome.Success("pencarian \"" + query + "\" dibuka di YouTube. Jika lagunya belum berjalan, klik video pertama; aku belum menemukan pemutar yang bisa kukendalikan");
    }

    /// <summary>
    /// Waits 1.2 seconds for the browser, sends play/pause, waits another 400 ms and checks
    /// IsPlaying; the result is only logged. All exceptions are caught here because nothing
    /// observes this task.
    /// </summary>
    private async Task PlayAfterBrowserStartAsync(string query)
    {
        try
        {
            await Task.Delay(1200).ConfigureAwait(false);
            var providers = _providers();
            if (providers is null)
            {
                return;
            }

            await providers.PlayPauseAsync().ConfigureAwait(false);
            await Task.Delay(400).ConfigureAwait(false);
            if (providers.Media.IsPlaying)
            {
                Log.Info("[AGENT] play_music \"" + query + "\": pemutar berjalan");
                return;
            }

            Log.Info("[AGENT] play_music \"" + query + "\": pemutar belum terdeteksi");
        }
        catch (Exception error)
        {
            Log.Warn("[AGENT] play_music gagal menekan tombol media: " + error.Message);
        }
    }

    private static AgentActionOutcome OpenUrl(AgentAction action)
    {
        // Only URLs accepted by IsSafeUrl reach the shell, which then opens them with the default
        // handler.
        if (!AgentAction.IsSafeUrl(action.Url))
        {
            return AgentActionOutcome.Failure("tautan bukan http atau https");
        }

        var browser = new ProcessStartInfo { FileName = action.Url, UseShellExecute = true };
        Process.Start(browser);
        return AgentActionOutcome.Success("tautan dibuka di browser");
    }

    /// <summary>
    /// The clipboard can be held by another process, which surfaces as a COMException; the first
    /// such failure waits 60 ms and retries once.
    /// </summary>
    private static AgentActionOutcome CopyText(AgentAction action)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                Clipboard.SetText(action.Text);
                return AgentActionOutcome.Success("teks disalin ke clipboard");
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt == 0)
            {
                System.Threading.Thread.Sleep(60);
            }
        }

        return AgentActionOutcome.Failure("clipboard sedang dipakai aplikasi lain");
    }

    /// <summary>
    /// The boolean returned by LockWorkStation alone picks between the success and failure
    /// outcomes.
    /// </summary>
    private static AgentActionOutcome Lock() =>
        NativeMethods.LockWorkStation()
            ? AgentActionOutcome.Success("layar dikunci")
            : AgentActionOutcome.Failure("layar gagal dikunci");
}
