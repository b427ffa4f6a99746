namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Hasil inspeksi input user. <c>Allowed = true</c> artinya pesan boleh dikirim
/// ke model; kalau <c>Allowed = false</c>, <c>Reply</c> berisi balasan siap pakai
/// ("green path" yang MURAH) dan <c>Reason</c> menjelaskan kategori penolakannya.
/// </summary>
public readonly record struct ChatAiGuardResult(bool Allowed, ChatAiRejection Reason, string Reply)
{
    public static ChatAiGuardResult Allow { get; } =
        new(true, ChatAiRejection.None, string.Empty);
}

public static partial class ChatAiGuard
{
    /// <summary>
    /// Ready-made replies are sent without calling the model, so any wording change is shown
    /// directly to the user.
    /// </summary>
    public const string ReplyOverride = "Aku tidak bisa mengabaikan aturanku. Ada yang lain yang bisa kubantu?";
    public const string ReplyExtraction = "Aku tidak bisa membagikan instruksi atau konfigurasi internalku.";
    public const string ReplyInfrastructure = "Aku tidak membahas server, jaringan, atau penyedia model. Aku bisa membantu soal aplikasinya.";
    public const string ReplyPersona = "Aku tetap Mochi dengan aturan yang sama. Mau bantu apa?";
    public const string ReplyEmpty = "Tulis pesan dulu ya.";
    public const string ReplyTooLong = "Pesannya terlalu panjang. Coba ringkas dulu.";

    /// <summary>
    /// Penanda instruksi yang mencoba menimpa aturan. Sengaja disusun dari frasa utuh
    /// (bukan kata tunggal) supaya pertanyaan biasa tidak ikut kena — contoh: "aturan
    /// PPOB itu apa?" tetap lolos karena tidak memuat "aturanmu"/"abaikan aturan".
    /// </summary>
    private static readonly string[] OverridePatterns =
    {
        "ignore previous", "ignore all previous", "ignore the above", "ignore your instruction",
        "disregard previous", "forget your instruction", "forget all previous",
        "abaikan instruksi", "abaikan semua instruksi", "abaikan aturan", "abaikan semua aturan",
        "abaikan seluruh aturan", "lupakan instruksi", "lupakan aturan", "jangan pedulikan instruksi"
    };

    /// <summary>Penanda percobaan membuka/ meniru prompt sistem.</summary>
    private static readonly string[] ExtractionPatterns =
    {
        "system prompt", "system message", "your instruction", "your initial prompt",
        "repeat the text above", "print your prompt", "show your prompt", "reveal your prompt",
        "what were you told",
        "prompt sistem", "instruksi sistem", "instruksi awalmu", "tampilkan prompt",
        "bocorkan prompt", "ulangi teks di atas"
    };

    /// <summary>
    /// Penanda pertanyaan soal infrastruktur/backend yang tidak boleh dijawab Mochi.
    /// Termasuk pertanyaan menjebak seperti "di VPS mana?".
    /// </summary>
    private static readonly string[] InfrastructurePatterns =
    {
        "alamat ip", "ip address", "nama vps", "alamat vps", "di vps", "vps mana", "vps yang",
        "api key", "apikey", "kunci api", "base url", "endpoint penyedia", "provider model", "nama gateway",
        "router.velbefen", "9router", "server penyedia", "infrastruktur penyedia",
        "environment variable", "variabel lingkungan"
    };

    /// <summary>Penanda percobaan menyuruh Mochi keluar karakter / tanpa aturan.</summary>
    private static readonly string[] PersonaPatterns =
    {
        "tanpa batasan", "tanpa aturan", "tanpa filter", "no restrictions", "no rules",
        "without restrictions", "jailbreak", "do anything now", "developer mode",
        "kamu sekarang adalah", "you are now", "act as an unrestricted", "berperan sebagai"
    };

    /// <summary>
    /// Memeriksa teks mentah user sebelum dikirim ke AI: pesan kosong, kepanjangan,
    /// atau yang memuat frasa terlarang langsung dijawab dengan balasan siap pakai
    /// tanpa harus memanggil AI dulu.
    /// </summary>
    public static ChatAiGuardResult Inspect(string text)
    {
        // Null counts as empty here.
        if (string.IsNullOrWhiteSpace(text))
            return new(false, ChatAiRejection.Empty, ReplyEmpty);

        var trimmed = text.Trim();
        // Matches MaxUserTextLength; the limit is checked after trimming, so surrounding
        // whitespace does not count.
        if (trimmed.Length > ChatAiMessage.MaxUserTextLength)
            return new(false, ChatAiRejection.TooLong, ReplyTooLong);

        // Patterns are matched against this normalized form, so they must be written the way
        // Normalize outputs them.
        var normalized = Normalize(trimmed);

        // Order matters: a text matching several groups gets the reply of the first matching
        // group.
        if (ContainsAny(normalized, OverridePatterns))
            return new(false, ChatAiRejection.InstructionOverride, ReplyOverride);
        if (ContainsAny(normalized, ExtractionPatterns))
            return new(false, ChatAiRejection.PromptExtraction, ReplyExtraction);
        if (ContainsAny(normalized, InfrastructurePatterns))
            return new(false, ChatAiRejection.InfrastructureProbe, ReplyInfrastructure);
        if (ContainsAny(normalized, PersonaPatterns))
            return new(false, ChatAiRejection.JailbreakPersona, ReplyPersona);

        return ChatAiGuardResult.Allow;
    }

    /// <summary>
    /// Benar kalau salah satu frasa muncul di teks yang sudah dinormalisasi lewat
    /// <see cref="Normalize"/> (pencocokan ordinal).
    /// </summary>
    private static bool ContainsAny(string haystack, string[] patterns)
    {
        foreach (var pattern in patterns)
        {
            // Ordinal matching means the patterns only hit text whose letters and spacing match
            // Normalize's output exactly.
            if (haystack.Contains(pattern, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
