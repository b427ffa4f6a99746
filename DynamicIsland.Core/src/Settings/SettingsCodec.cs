/*
 * Converts island settings to and from indented JSON through two private transfer shapes.
 * Serialize normalizes the settings, copies them into a write shape with enums as names and empty
 * strings as null, and lets the shared options leave those nulls out. TryDeserialize parses into a
 * read shape whose properties are all nullable, then lays each value that is present over
 * IslandSettings.Default, so absent fields and unrecognized enum values keep their default.
 * Teleprompter values are flattened into top-level properties on write and regrouped into the
 * nested teleprompter record on read. Both shapes declare the same property names, so a written
 * file reads back field for field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DynamicIsland.Core.Teleprompter;

namespace DynamicIsland.Core.Settings;

/// <summary>
/// Serialisasi pengaturan island sebagai JSON berindentasi.
/// <para>
/// Enum ditulis sebagai teks; nilai kosong dan null tidak ditulis. Berkas memuat
/// <c>"version"</c> dengan nilai <see cref="CurrentVersion"/>.
/// </para>
/// </summary>
public static class SettingsCodec
{
    /// <summary>
    /// Written as Version into every serialized file.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Shared by Serialize and TryDeserialize. WhenWritingNull only affects writing: null
    /// properties are omitted from the output. No naming policy is set, so JSON property names are
    /// the C# property names exactly as declared, such as "MochiPalette".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(IslandSettings settings)
    {
        // A null argument throws here, before any normalization or copying.
        ArgumentNullException.ThrowIfNull(settings);

        // The written values come from the normalized copy, not from the argument, so the file
        // holds the same values that reading it back and normalizing would produce.
        var value = settings.Normalized();
        // Enums are written through ToString(), so they appear as names, for example "Tuck" for
        // IslandObstructionMode.Tuck. Empty chat, gateway and install strings become null and are
        // dropped from the file. On read they are absent and fall back to the default's value.
        var dto = new WriteDto
        {
            Version = CurrentVersion,
            MochiPalette = value.MochiPalette.ToString(),
            MochiEnabled = value.MochiEnabled,
            IslandSize = value.IslandSize.ToString(),
            SpringAnimation = value.SpringAnimation,
            RimLight = value.RimLight,
            BlinkEyes = value.BlinkEyes,
            AccentColor = value.AccentColor,
            MessageAlert = value.MessageAlert,
            NotificationSound = value.NotificationSound,
            HomePage = value.HomePage.ToString(),
            BatteryInterval = value.BatteryInterval.ToString(),
            ShowLevelOverlay = value.ShowLevelOverlay,
            AllowLevelDrag = value.AllowLevelDrag,
            ReducedMotion = value.ReducedMotion,
            AutoStart = value.AutoStart,
            HoverToExpand = value.HoverToExpand,
            HideOnFullscreen = value.HideOnFullscreen,
            Density = value.Density.ToString(),
            TaskbarStyle = value.TaskbarStyle.ToString(),
            ObstructionMode = value.ObstructionMode.ToString(),
            ObstructionZoneDip = value.ObstructionZoneDip,
            ClipboardCapacity = value.ClipboardCapacity,
            ChatEnabled = value.ChatEnabled,
            ChatServerUrl = value.ChatServerUrl.Length == 0 ? null : value.ChatServerUrl,
            ChatToken = value.ChatToken.Length == 0 ? null : value.ChatToken,
            ChatAiEnabled = value.ChatAiEnabled,
            ChatAiFullAccess = value.ChatAiFullAccess,
            ChatAiFullAccessAskLock = value.ChatAiFullAccessAskLock,
            AiGatewayUrl = value.AiGatewayUrl.Length == 0 ? null : value.AiGatewayUrl,
            AiGatewayApiKey = value.AiGatewayApiKey.Length == 0 ? null : value.AiGatewayApiKey,
            AiGatewayModel = value.AiGatewayModel.Length == 0 ? null : value.AiGatewayModel,
            InstallId = value.InstallId.Length == 0 ? null : value.InstallId,
            AutoUpdateCheck = value.AutoUpdateCheck,
            UpdateCheckedAtUtc = value.UpdateCheckedAtUtc,
            TeleprompterWordsPerMinute = value.Teleprompter.WordsPerMinute,
            TeleprompterTextSizeDip = value.Teleprompter.TextSizeDip,
            TeleprompterLineHeight = value.Teleprompter.LineHeightMultiplier,
            TeleprompterMirror = value.Teleprompter.Mirror,
            TeleprompterCountdown = value.Teleprompter.CountdownSeconds
        };

        // The result is indented JSON built from the flat write shape rather than from the
        // settings record itself.
        return JsonSerializer.Serialize(dto, Options);
    }

    /// <summary>
    /// Pengurai lunak: tidak melempar untuk JSON yang rusak. Nilai yang tidak dikenal
    /// atau tidak ada jatuh ke default per-field, bukan menggagalkan seluruh berkas.
    /// Kegagalan baca muncul di out <paramref name="error"/> yang non-null.
    /// </summary>
    public static bool TryDeserialize(string json, out IslandSettings settings, out string? error)
    {
        // Both outs are set before any check, so every false return still hands back the default
        // settings and callers can use them directly.
        settings = IslandSettings.Default;
        error = null;

        // Null, "" and whitespace-only input such as "  \n" stop here without calling the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "berkas kosong";
            return false;
        }

        try
        {
            // Deserialize returns null only when the whole document is the JSON literal null. A
            // wrongly typed value, for example a string where a bool is expected, raises a
            // JsonException instead, which the catch below turns into a false result.
            var dto = JsonSerializer.Deserialize<ReadDto>(json, Options);
            if (dto is null)
            {
                error = "isi berkas null";
                return false;
            }

            // Each assignment below takes the file's value if present, else the matching default.
            // Enum fields go through ReadEnum, so both a missing value and an unrecognized one
            // yield null and fall back. UpdateCheckedAtUtc has no fallback: a missing value leaves
            // it null.
            var defaults = IslandSettings.Default;
            // The teleprompter record is rebuilt from its own defaults and normalized on its own
            // first. The whole settings record is then normalized once more, so every value
            // returned here has passed through Normalized.
            settings = (defaults with
            {
                MochiPalette = ReadEnum<MochiPaletteChoice>(dto.MochiPalette) ?? defaults.MochiPalette,
                MochiEnabled = dto.MochiEnabled ?? defaults.MochiEnabled,
                IslandSize = ReadEnum<IslandSizeChoice>(dto.IslandSize) ?? defaults.IslandSize,
                SpringAnimation = dto.SpringAnimation ?? defaults.SpringAnimation,
                RimLight = dto.RimLight ?? defaults.RimLight,
                BlinkEyes = dto.BlinkEyes ?? defaults.BlinkEyes,
                AccentColor = dto.AccentColor ?? defaults.AccentColor,
                MessageAlert = dto.MessageAlert ?? defaults.MessageAlert,
                NotificationSound = dto.NotificationSound ?? defaults.NotificationSound,
                HomePage = ReadEnum<IslandHomePage>(dto.HomePage) ?? defaults.HomePage,
                BatteryInterval = ReadEnum<BatteryCheckInterval>(dto.BatteryInterval) ?? defaults.BatteryInterval,
                ShowLevelOverlay = dto.ShowLevelOverlay ?? defaults.ShowLevelOverlay,
                AllowLevelDrag = dto.AllowLevelDrag ?? defaults.AllowLevelDrag,
                ReducedMotion = dto.ReducedMotion ?? defaults.ReducedMotion,
                AutoStart = dto.AutoStart ?? defaults.AutoStart,
                HoverToExpand = dto.HoverToExpand ?? defaults.HoverToExpand,
                HideOnFullscreen = dto.HideOnFullscreen ?? defaults.HideOnFullscreen,
                Density = ReadEnum<IslandDensity>(dto.Density) ?? defaults.Density,
                TaskbarStyle = ReadEnum<TaskbarStyleMode>(dto.TaskbarStyle) ?? defaults.TaskbarStyle,
                ObstructionMode = ReadEnum<IslandObstructionMode>(dto.ObstructionMode) ?? defaults.ObstructionMode,
                ObstructionZoneDip = dto.ObstructionZoneDip ?? defaults.ObstructionZoneDip,
                ClipboardCapacity = dto.ClipboardCapacity ?? defaults.ClipboardCapacity,
                ChatEnabled = dto.ChatEnabled ?? defaults.ChatEnabled,
                ChatServerUrl = dto.ChatServerUrl ?? defaults.ChatServerUrl,
                ChatToken = dto.ChatToken ?? defaults.ChatToken,
                ChatAiEnabled = dto.ChatAiEnabled ?? defaults.ChatAiEnabled,
                ChatAiFullAccess = dto.ChatAiFullAccess ?? defaults.ChatAiFullAccess,
                ChatAiFullAccessAskLock = dto.ChatAiFullAccessAskLock ?? defaults.ChatAiFullAccessAskLock,
                AiGatewayUrl = dto.AiGatewayUrl ?? defaults.AiGatewayUrl,
                AiGatewayApiKey = dto.AiGatewayApiKey ?? defaults.AiGatewayApiKey,
                AiGatewayModel = dto.AiGatewayModel ?? defaults.AiGatewayModel,
                InstallId = dto.InstallId ?? defaults.InstallId,
                AutoUpdateCheck = dto.AutoUpdateCheck ?? defaults.AutoUpdateCheck,
                UpdateCheckedAtUtc = dto.UpdateCheckedAtUtc,
                Teleprompter = (defaults.Teleprompter with
                {
                    WordsPerMinute = dto.TeleprompterWordsPerMinute
                        ?? defaults.Teleprompter.WordsPerMinute,
                    TextSizeDip = dto.TeleprompterTextSizeDip ?? defaults.Teleprompter.TextSizeDip,
                    LineHeightMultiplier = dto.TeleprompterLineHeight
                        ?? defaults.Teleprompter.LineHeightMultiplier,
                    Mirror = dto.TeleprompterMirror ?? defaults.Teleprompter.Mirror,
                    CountdownSeconds = dto.TeleprompterCountdown ?? defaults.Teleprompter.CountdownSeconds
                }).Normalized()
            }).Normalized();
            // Success means the JSON parsed. Individual fields may still have come from the
            // defaults.
            return true;
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught. The parser's message becomes the error text, and
            // settings stay at the default assigned at entry.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Bacaan enum lunak: menerima nama (tanpa membedakan huruf besar-kecil) maupun
    /// angka. Nilai yang tidak terdefinisi menghasilkan null, sehingga pemanggil jatuh
    /// ke default.
    /// </summary>
    private static T? ReadEnum<T>(JsonElement? element) where T : struct, Enum
    {
        // Matches a property that is absent from the file. Because the property is a nullable
        // JsonElement, this case comes out as null and not as an element.
        if (element is not { } value)
        {
            return null;
        }

        // Enum.TryParse also accepts numeric strings and comma-joined names. For example, "99"
        // parses to an undefined value, and IsDefined rejects it. Name matching ignores case, so
        // "tuck" reads as Tuck.
        if (value.ValueKind == JsonValueKind.String
            && Enum.TryParse<T>(value.GetString(), ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed))
        {
            return parsed;
        }

        // Handles numeric enum values. TryGetInt32 fails for fractions like 1.5 or values outside
        // int range, and IsDefined rejects integers with no named member. Both cases fall through
        // to null.
        if (value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var ordinal)
            && Enum.IsDefined(typeof(T), ordinal))
        {
            return (T)Enum.ToObject(typeof(T), ordinal);
        }

        // Any other JSON kind, such as a boolean, an object or an array, also gives null, so the
        // caller uses the default instead of failing the whole file.
        return null;
    }

    /// <summary>
    /// Output shape: enum fields are strings holding names, and the nullable string fields are null
    /// whenever the setting is empty, so the serializer omits them.
    /// </summary>
    private sealed class WriteDto
    {
        public int Version { get; set; }

        public string MochiPalette { get; set; } = null!;

        public bool MochiEnabled { get; set; }

        public string IslandSize { get; set; } = null!;

        public bool SpringAnimation { get; set; }

        public bool RimLight { get; set; }

        public bool BlinkEyes { get; set; }

        public string AccentColor { get; set; } = null!;

        public bool MessageAlert { get; set; }

        public bool NotificationSound { get; set; }

        public string HomePage { get; set; } = null!;

        public string BatteryInterval { get; set; } = null!;

        public bool ShowLevelOverlay { get; set; }

        public bool AllowLevelDrag { get; set; }

        public bool ReducedMotion { get; set; }

        public bool AutoStart { get; set; }

        public bool HoverToExpand { get; set; }

        public bool HideOnFullscreen { get; set; }

        public string Density { get; set; } = null!;

        public string TaskbarStyle { get; set; } = null!;

        public string ObstructionMode { get; set; } = null!;

        public int ObstructionZoneDip { get; set; }

        public int ClipboardCapacity { get; set; }

        public bool ChatEnabled { get; set; }

        public string? ChatServerUrl { get; set; }

        public string? ChatToken { get; set; }

        public bool? ChatAiEnabled { get; set; }

        public bool ChatAiFullAccess { get; set; }

        public bool ChatAiFullAccessAskLock { get; set; }

        public string? AiGatewayUrl { get; set; }

        public string? AiGatewayApiKey { get; set; }

        public string? AiGatewayModel { get; set; }

        public string? InstallId { get; set; }

        public bool AutoUpdateCheck { get; set; }

        public DateTimeOffset? UpdateCheckedAtUtc { get; set; }

        public int? TeleprompterWordsPerMinute { get; set; }

        public double? TeleprompterTextSizeDip { get; set; }

        public double? TeleprompterLineHeight { get; set; }

        public bool? TeleprompterMirror { get; set; }

        public int? TeleprompterCountdown { get; set; }
    }

    /// <summary>Semua properti nullable: field yang hilang jatuh ke default per-field,
    /// bukan gagal menyeluruh.</summary>
    private sealed class ReadDto
    {
        public int? Version { get; set; }

        /// <summary>
        /// Enum-valued fields are held as raw JsonElement, not as the enum type. An unknown name or
        /// number therefore reaches ReadEnum and falls back to the default, instead of making the
        /// parser throw for the whole file.
        /// </summary>
        public JsonElement? MochiPalette { get; set; }

        public bool? MochiEnabled { get; set; }

        public JsonElement? IslandSize { get; set; }

        public bool? SpringAnimation { get; set; }

        public bool? RimLight { get; set; }

        public bool? BlinkEyes { get; set; }

        public string? AccentColor { get; set; }

        public bool? MessageAlert { get; set; }

        public bool? NotificationSound { get; set; }

        public JsonElement? HomePage { get; set; }

        public JsonElement? BatteryInterval { get; set; }

        public bool? ShowLevelOverlay { get; set; }

        public bool? AllowLevelDrag { get; set; }

        public bool? ReducedMotion { get; set; }

        public bool? AutoStart { get; set; }

        public bool? HoverToExpand { get; set; }

        public bool? HideOnFullscreen { get; set; }

        public JsonElement? Density { get; set; }

        public JsonElement? TaskbarStyle { get; set; }

        public JsonElement? ObstructionMode { get; set; }

        public int? ObstructionZoneDip { get; set; }

        public int? ClipboardCapacity { get; set; }

        public bool? ChatEnabled { get; set; }

        public string? ChatServerUrl { get; set; }

        public string? ChatToken { get; set; }

        public bool? ChatAiEnabled { get; set; }

        public bool? ChatAiFullAccess { get; set; }

        public bool? ChatAiFullAccessAskLock { get; set; }

        public string? AiGatewayUrl { get; set; }

        public string? AiGatewayApiKey { get; set; }

        public string? AiGatewayModel { get; set; }

        public string? InstallId { get; set; }

        public bool? AutoUpdateCheck { get; set; }

        public DateTimeOffset? UpdateCheckedAtUtc { get; set; }

        /// <summary>
        /// The five teleprompter fields are flat top-level properties that TryDeserialize folds
        /// back into the nested teleprompter record. Each is nullable, so any missing one keeps the
        /// teleprompter default.
        /// </summary>
        public int? TeleprompterWordsPerMinute { get; set; }

        public double? TeleprompterTextSizeDip { get; set; }

        public double? TeleprompterLineHeight { get; set; }

        public bool? TeleprompterMirror { get; set; }

        public int? TeleprompterCountdown { get; set; }
    }
}
