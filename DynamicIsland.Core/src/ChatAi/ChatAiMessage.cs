namespace DynamicIsland.Core.ChatAi;

public sealed record ChatAiMessage(ChatAiRole Role, string Text, string Id = "", bool IsStreaming = false)
{
    /// <summary>Batas panjang satu pesan user.</summary>
    public const int MaxUserTextLength = 2000;

    /// <summary>Batas panjang satu pesan Mochi (bantuan singkat, bukan tulisan panjang).</summary>
    public const int MaxAssistantTextLength = 4000;

    /// <summary>
    /// Teks kosong setelah dinormalisasi = pesan tidak punya isi sama sekali dan tidak
    /// boleh dikirim ke backend maupun dicatat di riwayat.
    /// </summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(Text);

    public string SpeakerLabel => Role switch
    {
        ChatAiRole.User => "Kamu",
        ChatAiRole.Assistant => "Mochi",
        _ => "Sistem"
    };

    public int MaxLength => Role == ChatAiRole.Assistant ? MaxAssistantTextLength : MaxUserTextLength;

    /// <summary>
    /// A blank Id is replaced with a new GUID in "N" format, so every sanitized message has a
    /// non-empty Id.
    /// </summary>
    public ChatAiMessage Sanitized() =>
        this with
        {
            Text = Normalize(Text, MaxLength),
            Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim()
        };

    /// <summary>
    /// Normalisasi teks: ganti ujung baris ke LF, ciutkan tiga ganti baris berturut-turut
    /// atau lebih menjadi dua, ciutkan spasi berturut-turut ke satu spasi, buang spasi
    /// di akhir tiap baris dan di awal/akhir teks, lalu potong ke <paramref name="maxLength"/>.
    /// </summary>
    public static string Normalize(string? value, int maxLength)
    {
        // Null, empty and whitespace-only input all become the empty string, which HasContent
        // treats as no content.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        if (maxLength < 1)
            return string.Empty;

        // CRLF is replaced before lone CR so a Windows line end becomes one LF, not two.
        var working = value!.Replace("\r\n", "\n", StringComparison.Ordinal)
                            .Replace('\r', '\n');

        var lines = working.Split('\n');
        for (var i = 0; i < lines.Length; i++)
            lines[i] = CollapseSpaces(lines[i]).TrimEnd();

        // Trimming the whole text also removes blank lines at the start and end.
        var normalized = string.Join('\n', lines).Trim();

        // Ciutkan tiga ganti baris berturut-turut atau lebih menjadi dua, setelah baris yang
        // hanya berisi spasi menjadi kosong.
        while (normalized.Contains("\n\n\n", StringComparison.Ordinal))
            normalized = normalized.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        if (normalized.Length > maxLength)
            return normalized[..(maxLength - 1)] + "…"; // panjang akhir = maxLength

        return normalized;
    }

    private static string CollapseSpaces(string line)
    {
        // Ganti spasi berturut-turut dengan satu spasi.
        while (line.Contains("  ", StringComparison.Ordinal))
            line = line.Replace("  ", " ", StringComparison.Ordinal);
        return line;
    }
}
