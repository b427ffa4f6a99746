/*
 * Holds the island's user settings as an immutable record whose defaults come from the property
 * initializers. Normalized repairs values loaded from elsewhere: it resets enum values that name
 * no member, validates the accent colour and URLs, trims secrets, clamps the clipboard capacity,
 * and normalizes the install id and teleprompter settings. Static helpers turn enum choices into a
 * scale factor, a polling period in seconds and a start page. IsDefault compares a normalized copy
 * with a fresh default record using record value equality.
 */
namespace DynamicIsland.Core.Settings;

public sealed record IslandSettings
{
    public const string DefaultAccentColor = "#58A6FF"; // app default: calm cool blue
    public const string CreamAccentColor = "#F5F1E8";   // warm cream accent option
    public const string PurpleAccentColor = "#B18CFF";  // violet accent preset
    /// <summary>
    /// NormalizeAccent never keeps this colour. It is replaced by DefaultAccentColor whatever its
    /// letter case.
    /// </summary>
    public const string LegacyGoldAccentColor = "#E9C46A";

    public MochiPaletteChoice MochiPalette { get; init; } = MochiPaletteChoice.Black;
    public bool MochiEnabled { get; init; } = true;
    public IslandSizeChoice IslandSize { get; init; } = IslandSizeChoice.Medium;
    public bool SpringAnimation { get; init; } = true;
    public bool RimLight { get; init; } = true;
    public bool BlinkEyes { get; init; } = true;
    public string AccentColor { get; init; } = DefaultAccentColor;
    public bool HoverToExpand { get; init; } = true;
    public bool MessageAlert { get; init; } = true;
    public bool NotificationSound { get; init; } = true;
    public bool AutoStart { get; init; } = false;
    public IslandHomePage HomePage { get; init; } = IslandHomePage.Music;
    public BatteryCheckInterval BatteryInterval { get; init; } = BatteryCheckInterval.Minute1;
    public bool ReducedMotion { get; init; } = false;
    public bool HideOnFullscreen { get; init; } = true;
    public IslandDensity Density { get; init; } = IslandDensity.Comfortable;
    public bool ShowLevelOverlay { get; init; } = true;
    public bool AllowLevelDrag { get; init; } = true;
    public TaskbarStyleMode TaskbarStyle { get; init; } = TaskbarStyleMode.Default;
    public IslandObstructionMode ObstructionMode { get; init; } = IslandObstructionMode.ClickThrough;
    public int ObstructionZoneDip { get; init; } = 34;

    /// <summary>
    /// These are the bounds Normalized clamps ClipboardCapacity to. For example, 25 becomes 20 and
    /// 0 becomes 3.
    /// </summary>
    public const int MinClipboardCapacity = 3;
    public const int MaxClipboardCapacity = 20;

    /// <summary>
    /// Number of clipboard history entries the island retains (3–20). Defaults to 8.
    /// </summary>
    public int ClipboardCapacity { get; init; } = 8;
    /// <summary>
    /// This is stored as given. Normalized either cuts it down to scheme, host and path or blanks
    /// it.
    /// </summary>
    public string ChatServerUrl { get; init; } = string.Empty;
    public string ChatToken { get; init; } = string.Empty;
    public bool ChatEnabled { get; init; } = false;
    /// <summary>Enable the assistant: a ChatAi page that calls the configured AI gateway.
    /// Off by default.</summary>
    public bool ChatAiEnabled { get; init; } = false;
    /// <summary>Let the assistant run actions. Off = chat-only.</summary>
    public bool ChatAiFullAccess { get; init; } = false;
    /// <summary>Ask-then-do confirmation for AI actions.
    /// Applied when <see cref="ChatAiFullAccess"/> is on; on by default.</summary>
    public bool ChatAiFullAccessAskLock { get; init; } = true;
    /// <summary>OpenAI-compatible AI gateway base URL.</summary>
    public string AiGatewayUrl { get; init; } = string.Empty;
    /// <summary>Bearer key for the AI gateway.</summary>
    public string AiGatewayApiKey { get; init; } = string.Empty;
    public string AiGatewayModel { get; init; } = string.Empty;
    /// <summary>Stable, non-secret per-install id, normalized by <see cref="InstallIdentity"/>
    /// when <see cref="Normalized"/> runs.</summary>
    public string InstallId { get; init; } = string.Empty;

    /// <summary>Notify when a newer release is available. On by default.</summary>
    public bool AutoUpdateCheck { get; init; } = true;

    /// <summary>When the last automatic update check ran. Null if never checked.</summary>
    public DateTimeOffset? UpdateCheckedAtUtc { get; init; }

    /// <summary>Teleprompter settings.</summary>
    public DynamicIsland.Core.Teleprompter.TeleprompterSettings Teleprompter { get; init; } = DynamicIsland.Core.Teleprompter.TeleprompterSettings.Default;

    /// <summary>
    /// The with expression builds a copy and leaves this instance unchanged. Enum.IsDefined catches
    /// integers cast to an enum that match no member, and each such value falls back to its
    /// initializer default. The ?? guards cover nulls a deserializer may write despite the
    /// non-nullable types. The bool fields, ObstructionZoneDip and UpdateCheckedAtUtc pass through
    /// unchanged.
    /// </summary>
    public IslandSettings Normalized() => this with
    {
        MochiPalette = Enum.IsDefined(MochiPalette) ? MochiPalette : MochiPaletteChoice.Black,
        IslandSize = Enum.IsDefined(IslandSize) ? IslandSize : IslandSizeChoice.Medium,
        HomePage = Enum.IsDefined(HomePage) ? HomePage : IslandHomePage.Music,
        BatteryInterval = Enum.IsDefined(BatteryInterval) ? BatteryInterval : BatteryCheckInterval.Minute1,
        AccentColor = NormalizeAccent(AccentColor),
        Density = Enum.IsDefined(Density) ? Density : IslandDensity.Comfortable,
        TaskbarStyle = Enum.IsDefined(TaskbarStyle) ? TaskbarStyle : TaskbarStyleMode.Default,
        ObstructionMode = Enum.IsDefined(ObstructionMode) ? ObstructionMode : IslandObstructionMode.ClickThrough,
        ClipboardCapacity = Math.Clamp(ClipboardCapacity, MinClipboardCapacity, MaxClipboardCapacity),
        ChatServerUrl = NormalizeUrl(ChatServerUrl),
        ChatToken = (ChatToken ?? string.Empty).Trim(),
        AiGatewayUrl = NormalizeUrl(AiGatewayUrl),
        AiGatewayApiKey = (AiGatewayApiKey ?? string.Empty).Trim(),
        AiGatewayModel = (AiGatewayModel ?? string.Empty).Trim(),
        InstallId = InstallIdentity.Normalize(InstallId),
        Teleprompter = (Teleprompter ?? DynamicIsland.Core.Teleprompter.TeleprompterSettings.Default).Normalized(),
    };

    /// <summary>
    /// Only "#" followed by six hex digits, after trimming, is accepted. Shorthand such as "#FFF"
    /// or an eight-digit value returns the default. " #b18cff " becomes "#B18CFF", and "#e9c46a"
    /// matches the legacy gold, so it returns "#58A6FF".
    /// </summary>
    public static string NormalizeAccent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DefaultAccentColor;
        var candidate = value.Trim();
        if (candidate.Length != 7 || candidate[0] != '#') return DefaultAccentColor;
        for (var i = 1; i < candidate.Length; i++)
        {
            if (!Uri.IsHexDigit(candidate[i])) return DefaultAccentColor;
        }

        return string.Equals(candidate, LegacyGoldAccentColor, StringComparison.OrdinalIgnoreCase)
            ? DefaultAccentColor
            : candidate.ToUpperInvariant();
    }

    /// <summary>
    /// Only absolute http or https URLs survive, so any other scheme or unparsable text gives an
    /// empty string. GetLeftPart(UriPartial.Path) drops the query and fragment, and the trailing
    /// slash is trimmed. A URL ending in "/api/?x=1#top" therefore comes back ending in "/api".
    /// </summary>
    public static string NormalizeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) return string.Empty;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return string.Empty;
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// An empty value counts as secure, since no server is set. HTTPS always passes, plain HTTP
    /// passes only for a loopback host, and unparsable text fails. NormalizeUrl would instead blank
    /// that text.
    /// </summary>
    public static bool IsSecureServerUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    /// <summary>
    /// Medium and any undefined value both map to 1.0.
    /// </summary>
    public static double ScaleFor(IslandSizeChoice size) => size switch
    {
        IslandSizeChoice.Small => 0.9,
        IslandSizeChoice.Large => 1.1,
        _ => 1.0
    };

    /// <summary>
    /// Minute1 and any undefined value both give 60 seconds.
    /// </summary>
    public static int SecondsFor(BatteryCheckInterval interval) => interval switch
    {
        BatteryCheckInterval.Seconds30 => 30,
        BatteryCheckInterval.Minutes5 => 300,
        _ => 60
    };

    /// <summary>
    /// Chat opens the ChatAi page. Every value other than Chat and Notifications opens Music.
    /// </summary>
    public static DynamicIsland.Core.State.IslandPage PageFor(IslandHomePage page) => page switch
    {
        IslandHomePage.Chat => DynamicIsland.Core.State.IslandPage.ChatAi,
        IslandHomePage.Notifications => DynamicIsland.Core.State.IslandPage.Notifications,
        _ => DynamicIsland.Core.State.IslandPage.Music
    };

    /// <summary>
    /// A new instance is built on each read, with every value taken from the initializers.
    /// </summary>
    public static IslandSettings Default => new();

    /// <summary>All user-facing settings back to factory defaults. <see cref="InstallId"/> is
    /// preserved.</summary>
    public IslandSettings ResetToDefaults() => Default with { InstallId = InstallId };

    /// <summary>
    /// This checks the raw lengths without trimming, so a token that is only whitespace still
    /// counts as stored.
    /// </summary>
    public bool HasStoredSecrets => ChatToken.Length > 0 || AiGatewayApiKey.Length > 0;

    /// <summary>
    /// Normalizing first means out-of-range values that fall back to defaults still compare as
    /// default. UpdateCheckedAtUtc is untouched by Normalized, so any recorded check time makes
    /// this false.
    /// </summary>
    public bool IsDefault => Normalized() == Default;
}
