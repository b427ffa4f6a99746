using System;
using System.Text.Json;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// A single thing Mochi can do with the user's PC when they ask it to in chat (or by voice):
/// launch an app, play or pause music, turn the volume or brightness up or down, mute, toggle
/// dark mode or Night light, set a timer, open a piece of the app's own UI, or just look at what is
/// going on.
///
/// <para>
/// The provider never gets to hand a shell command to the app. It names one of a handful of verbs
/// and a few short arguments; whatever executes it is a switch over a fixed list of code that is
/// already in the app. A missing argument or anything that is not a recognised verb becomes
/// <see cref="AgentActionKind.Unknown"/> and is dropped.
/// </para>
/// </summary>
public enum AgentActionKind
{
    /// <summary>Not a real action: a reply with nothing to do, a refused request, or anything off-list.</summary>
    Unknown = 0,
    /// <summary>Look up installed desktop apps by name so the model can pick a correct target.</summary>
    FindApps,
    /// <summary>Read a tiny snapshot of battery, volume, brightness, and active media.</summary>
    SystemInfo,
    /// <summary>Launch an installed desktop app by name, something found on the Start menu.</summary>
    OpenApp,
    /// <summary>Play, pause, skip, or rewind whatever is playing: play/pause/next/previous.</summary>
    Media,
    /// <summary>Play a song in the browser (YouTube search) close to <see cref="AgentAction.Target"/>.</summary>
    PlayMusic,
    /// <summary>Set the system volume to <see cref="AgentAction.Level"/> percent, 0-100.</summary>
    Volume,
    /// <summary>Set the display brightness to <see cref="AgentAction.Level"/> percent, 0-100.</summary>
    Brightness,
    /// <summary>Mute or un-mute the system volume: <see cref="AgentAction.On"/> means muted.</summary>
    Mute,
    /// <summary>Switch Windows onto or off the dark theme: <see cref="AgentAction.On"/> means dark.</summary>
    DarkMode,
    /// <summary>Turn the Windows Night light on or off: <see cref="AgentAction.On"/> means on.</summary>
    NightLight,
    /// <summary>Start a countdown of <see cref="AgentAction.Minutes"/> minutes, or cancel a running one.</summary>
    Timer,
    /// <summary>Open an http or https address in the user's browser.</summary>
    OpenUrl,
    /// <summary>Put a short piece of text the assistant already has on the clipboard. Nothing is sent anywhere.</summary>
    CopyText,
    /// <summary>Open one of the island's own pages: widgets, shelf, music, teleprompter, lyrics, settings.</summary>
    OpenPage,
    /// <summary>Open a folder in File Explorer.</summary>
    OpenFolder,
    /// <summary>Lock the screen, the shortcut, for the person who just asked for it out loud.</summary>
    Lock,
}

public readonly record struct AgentAction(
    AgentActionKind Kind,
    string Command = "",
    string Target = "",
    string Text = "",
    string Url = "",
    string Path = "",
    string Page = "",
    // A volume or brightness percentage. -1 means the model did not give one; FromJson clamps it
    // into range, so the model can never ask for more than 100% or less than 0.
    int Level = -1,
    // Mute and dark-mode and Night-light are plain switches.
    bool On = false,
    // A timer, in minutes. 0 or negative on a "cancel" just cancels whatever is running.
    int Minutes = 0)
{
    /// <summary>
    /// These caps bound what the model can put into Text, Target, Url and Path. Longer values are
    /// cut in FromJson, not refused, except URLs, which IsSafeUrl also rejects above MaxUrlLength.
    /// </summary>
    public const int MaxCopyLength = 4000;
    public const int MaxTargetLength = 120;
    public const int MaxUrlLength = 2048;

    /// <summary>
    /// Look actions only read state. ChangesSomething excludes them, as well as Unknown.
    /// </summary>
    public bool IsLook => Kind is AgentActionKind.FindApps or AgentActionKind.SystemInfo;

    /// <summary>
    /// Opening a link or a folder, replacing the clipboard, and locking the screen ask the user
    /// before they run.
    /// </summary>
    public bool NeedsConfirmation => Kind is AgentActionKind.OpenUrl or AgentActionKind.CopyText
        or AgentActionKind.OpenFolder or AgentActionKind.Lock;

    /// <summary>
    /// What the confirmation asks before it runs. <see cref="AgentActionKind.OpenUrl"/> names the address in full,
    /// so a long one cannot be waved through on trust; everything else is the app's own words.
    /// </summary>
    public string ConfirmationPrompt() => Kind switch
    {
        AgentActionKind.Lock => "Kunci layar sekarang?",
        AgentActionKind.OpenUrl => "Buka tautan ini di browser?\n\n" + Url,
        AgentActionKind.CopyText => "Ganti isi clipboard dengan teks dari Mochi?",
        AgentActionKind.OpenFolder => "Buka folder ini di Explorer?\n\n" + (Path.Length > 0 ? Path : Target),
        _ => $"Jalankan {Kind}?",
    };

    /// <summary>
    /// Reads one assistant "action" object. Anything too small or unrecognised becomes
    /// <c>Kind = Unknown</c>, which is what tells the caller there is nothing to run, so the reply can
    /// simply go on as plain text.
    /// </summary>
    public static AgentAction FromJson(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            // A default AgentAction has Kind Unknown, the single signal callers use for "nothing
            // to run".
            return default;
        }

        // Verbs are matched after trimming and lower-casing, so " Open_App " and "open_app" are
        // the same verb.
        string type = ReadString(element, "type").Trim().ToLowerInvariant();
        // The word the model used, before it collapses onto another one. "open_settings" becomes
        // "open_page", but it also remembers that it meant the Settings page.
        string? alias = null;
        // Alias verbs are folded onto a canonical verb before the kind lookup, so the kind switch
        // below only lists canonical names.
        switch (type)
        {
            case "open_settings": alias = "settings"; type = "open_page"; break;
            case "open_notifications": alias = "notifications"; type = "open_page"; break;
            case "open_music": alias = "music"; type = "open_page"; break;
            case "open_clipboard": alias = "clipboard"; type = "open_page"; break;
            case "open_devices": alias = "devices"; type = "open_page"; break;
            case "open_controls": alias = "controls"; type = "open_page"; break;
            case "open_teleprompter": alias = "teleprompter"; type = "open_page"; break;
            case "open_lyrics": alias = "lyrics"; type = "open_page"; break;
            case "open_widgets": alias = "widgets"; type = "open_page"; break;
            case "open_shelf": alias = "shelf"; type = "open_page"; break;
            case "clipboard_set": case "clipboard": type = "copy"; break;
            // play and pause are both just the media key, and one verb for it is easier to keep
            // honest than two that can only ever do the same thing.
            case "play" or "pause": type = "media"; break;
            // All of these collapse onto play_music, which still needs a Target or Text further
            // down or it is dropped.
            case "play_track" or "music_play" or "search_music" or "play_youtube" or "open_youtube" or "play_song": type = "play_music"; break;
        }

        AgentActionKind kind = type switch
        {
            "find_apps" => AgentActionKind.FindApps,
            "system_info" => AgentActionKind.SystemInfo,
            "open_app" => AgentActionKind.OpenApp,
            "media" => AgentActionKind.Media,
            "volume" => AgentActionKind.Volume,
            "brightness" => AgentActionKind.Brightness,
            "mute" => AgentActionKind.Mute,
            "dark_mode" => AgentActionKind.DarkMode,
            "night_light" => AgentActionKind.NightLight,
            "timer" => AgentActionKind.Timer,
            "open_page" => AgentActionKind.OpenPage,
            "open_folder" => AgentActionKind.OpenFolder,
            "open_url" => AgentActionKind.OpenUrl,
            "play_music" => AgentActionKind.PlayMusic,
            "copy" => AgentActionKind.CopyText,
            "lock" => AgentActionKind.Lock,
            _ => AgentActionKind.Unknown,
        };
        if (kind == AgentActionKind.Unknown)
        {
            return default;
        }

        // "app", "target" and "query" are tried in that order. The first one that is not blank
        // becomes Target, so an empty "app" does not hide a real "target".
        string target = FirstNonEmpty(ReadString(element, "app"), ReadString(element, "target"), ReadString(element, "query"));
        target = Trim(target, MaxTargetLength);
        string command = ReadString(element, "command").Trim().ToLowerInvariant();
        string text = Trim(ReadString(element, "text"), MaxCopyLength);
        string path = Trim(ReadString(element, "path"), MaxUrlLength);
        string page = ReadString(element, "page").Trim().ToLowerInvariant();
        // An explicit "page" field wins over the page implied by an alias verb. "open_music" with
        // page "lyrics" opens lyrics.
        if (page.Length == 0 && kind == AgentActionKind.OpenPage && alias != null)
        {
            page = alias;
        }

        int level = ReadInt(element, "level");
        int minutes = ReadInt(element, "minutes");
        bool on = ReadBool(element, "on");

        // A volume with no number to go with it is a request the model could not finish.
        if (kind == AgentActionKind.Volume && level < 0)
        {
            return default;
        }

        // The same for brightness, which has nothing sensible to do without one.
        if (kind == AgentActionKind.Brightness && level < 0)
        {
            return default;
        }

        // "media" with no word for what to do with it is just the play/pause key.
        if (kind == AgentActionKind.Media && command.Length == 0)
        {
            command = "play_pause";
        }

        // A timer with no length is only good for cancelling one that is already running.
        if (kind == AgentActionKind.Timer)
        {
            if (command.Length == 0)
            {
                // "timer" with minutes 5 becomes start, and with no minutes it becomes cancel. An
                // explicit "start" with no positive length is refused just below.
                command = minutes > 0 ? "start" : "cancel";
            }
            if (command == "start" && minutes <= 0)
            {
                return default;
            }
        }

        // A URL action returns here with only Kind, Command and Url, so any target, text or path
        // the model sent never travels with a link.
        if (kind == AgentActionKind.OpenUrl)
        {
            string raw = ReadString(element, "url").Trim();
            if (!IsSafeUrl(raw))
            {
                return default;
            }

            // Url is only ever set on this path, and only after IsSafeUrl accepted it.
            return new AgentAction(kind, Command: command, Url: raw);
        }

        if (kind == AgentActionKind.OpenApp && target.Length == 0)
        {
            return default;
        }

        // A song request needs something to search for, either a name in Target or free text.
        if (kind == AgentActionKind.PlayMusic && target.Length == 0 && text.Length == 0)
        {
            return default;
        }

        if (kind == AgentActionKind.FindApps && target.Length == 0)
        {
            return default;
        }

        // A folder can come from "path" or fall back to the app/target/query text, and Describe
        // and ConfirmationPrompt show Path first, then Target.
        if (kind == AgentActionKind.OpenFolder && path.Length == 0 && target.Length == 0)
        {
            return default;
        }

        if (kind == AgentActionKind.CopyText && text.Length == 0)
        {
            return default;
        }

        if (kind == AgentActionKind.OpenPage && page.Length == 0)
        {
            return default;
        }

        return new AgentAction(
            kind,
            Command: command,
            Target: target,
            Text: text,
            Url: string.Empty,
            Path: path,
            Page: page,
            Level: Math.Clamp(level, 0, 100),
            On: on,
            Minutes: Math.Clamp(minutes, 0, 24 * 60));
    }

    // Only an outright http or https address gets through. A bare "google.com", a "javascript:" one,
    // and a relative path are all refused, because the whole point of this list is that the only
    // thing Mochi is ever allowed to make the browser do is go to a page the user could have typed.
    public static bool IsSafeUrl(string? url)
    {
        // Length is checked before trimming, so padded input near the limit is refused rather than
        // trimmed to fit.
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxUrlLength)
        {
            return false;
        }

        // Only absolute URIs parse here. "google.com" is relative and fails, and "javascript:"
        // parses but fails the scheme test.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? parsed))
        {
            return false;
        }

        return parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps;
    }

    public static bool IsSafeFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string trimmed = path.Trim();
        if (trimmed.Length > MaxUrlLength)
        {
            return false;
        }

        foreach (char ch in trimmed)
        {
            if (char.IsControl(ch))
            {
                return false;
            }
        }

        if (IsNetworkOrDevicePath(trimmed))
        {
            return false;
        }

        // This check runs twice, on the raw text and on its expanded form, because an environment
        // variable can expand into a UNC path that the unexpanded text does not show.
        string expanded = Environment.ExpandEnvironmentVariables(trimmed);
        return !IsNetworkOrDevicePath(expanded);
    }

    public static string ResolveFolderPath(string? path)
    {
        if (!IsSafeFolderPath(path))
        {
            return string.Empty;
        }

        // Expanding again and re-checking keeps the returned path on the same rule as the checked
        // one, since the expanded string is what Explorer will receive.
        string expanded = Environment.ExpandEnvironmentVariables(path!.Trim());
        if (!IsSafeFolderPath(expanded))
        {
            return string.Empty;
        }

        if (System.IO.Path.IsPathRooted(expanded))
        {
            return expanded;
        }

        // Natural language usually means User profile folders. Keep relative names under the signed
        // Windows account instead of asking Explorer to resolve them relative to the executable.
        string profileChild = expanded.TrimStart('~', '\\', '/');
        string candidate = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            profileChild);
        // The joined profile path is checked once more, so every non-empty return has passed the
        // same test.
        if (!IsSafeFolderPath(candidate))
        {
            return string.Empty;
        }

        return candidate;
    }

    // Keep the check on the forward-slash form too, so a Windows-style UNC path is rejected no matter
    // what separator the model used.
    private static bool IsNetworkOrDevicePath(string path) =>
        path.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal);

    // The line shown while Mochi is still doing the thing.
    public string Describe()
    {
        return Kind switch
        {
            AgentActionKind.FindApps => $"Mencari aplikasi “{Target}”…",
            AgentActionKind.SystemInfo => "Membaca keadaan sistem…",
            AgentActionKind.OpenApp => $"Membuka {Target}…",
            AgentActionKind.Media => Command switch { "next" => "Lagu berikutnya…", "previous" => "Lagu sebelumnya…", _ => "Memutar atau menjeda musik…" },
            AgentActionKind.PlayMusic => Target.Length > 0 ? $"Memutar \"{Target}\" di YouTube…" : "Memutar lagu di YouTube…",
            AgentActionKind.Volume => $"Menyetel volume ke {Level}%…",
            AgentActionKind.Brightness => $"Menyetel kecerahan ke {Level}%…",
            AgentActionKind.Mute => On ? "Membisukan suara…" : "Menyalakan suara…",
            AgentActionKind.DarkMode => On ? "Mengaktifkan mode gelap…" : "Mematikan mode gelap…",
            AgentActionKind.NightLight => On ? "Mengaktifkan cahaya malam…" : "Mematikan cahaya malam…",
            AgentActionKind.Timer => Command == "cancel" ? "Membatalkan timer…" : $"Memulai timer {Minutes} menit…",
            AgentActionKind.OpenPage => $"Membuka halaman {Page}…",
            AgentActionKind.OpenFolder => $"Membuka folder {Shorten(Path.Length > 0 ? Path : Target)}…",
            AgentActionKind.OpenUrl => "Membuka tautan…",
            AgentActionKind.CopyText => "Menyalin teks…",
            AgentActionKind.Lock => "Mengunci layar…",
            _ => "Bekerja…",
        };
    }

    public bool ChangesSomething => Kind != AgentActionKind.Unknown && !IsLook;

    private static string Shorten(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length <= 34)
        {
            return trimmed;
        }

        // The search runs forward from 34 characters before the end, so the kept tail is at most
        // 34 characters. A 50-character path with a separator at index 20 becomes "…" plus the
        // last 30 characters, starting at that separator.
        int slash = trimmed.IndexOfAny(new[] { '\\', '/' }, trimmed.Length - 34);
        if (slash <= 8)
        {
            // When no separator sits within the last 34 characters, it falls back to the last 30
            // characters. A 50-character path with its last separator at index 3 shows as "…"
            // plus characters 20 to 49.
            return "…" + trimmed[^30..];
        }

        return "…" + trimmed[slash..];
    }

    /// <summary>
    /// Whitespace-only values are skipped the same as empty ones. The returned value is not trimmed
    /// here, so callers trim it.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// A blank or whitespace-only value becomes empty. Otherwise the trimmed text is cut to at most
    /// max characters, so a 5000-character copy text keeps its first 4000.
    /// </summary>
    private static string Trim(string value, int max) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim()[..Math.Min(value.Trim().Length, max)];

    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        // A string-typed element normally yields a non-null value here. The fallback keeps the
        // non-null contract of every caller.
        return value.GetString() ?? string.Empty;
    }

    // "level": 30 or "level": "30". Surrounding spaces in the string form are allowed; anything that
    // is not a whole number counts as no value at all.
    private static int ReadInt(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value))
        {
            return -1;
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                // A fractional or out-of-range number such as 30.5 or 1e12 fails TryGetInt32 and
                // counts as missing (-1), the same as an absent field.
                return value.TryGetInt32(out int number) ? number : -1;
            case JsonValueKind.String:
                // The string form is parsed with the invariant culture, so a user locale never
                // changes how "30" is read. Leading and trailing spaces are allowed by
                // NumberStyles.Integer.
                return int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed : -1;
            default:
                return -1;
        }
    }

    // Mute and dark mode arrive as true or "true", and anything else is simply "off".
    private static bool ReadBool(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value))
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(value.GetString(), out bool parsed) && parsed,
            _ => false,
        };
    }
}
