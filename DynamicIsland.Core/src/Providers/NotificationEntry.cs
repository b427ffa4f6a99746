namespace DynamicIsland.Core.Providers;

/// <summary>
/// Satu notifikasi terkini: siapa pengirimnya, pratinjau satu baris, dan kapan datang.
/// </summary>
public sealed record NotificationEntry(string App, string Title, string Detail, DateTimeOffset ReceivedAt)
{
    /// <summary>Teks pratinjau: isi (body) jika ada, jika tidak judulnya — dirapikan satu baris.</summary>
    public string Preview
    {
        get
        {
            // body ⟶ judul, baris baru jadi spasi, spasi ganda dirapatkan.
            string source = string.IsNullOrWhiteSpace(Detail) ? Title : Detail;
            // CRLF is replaced first as a pair; replacing single CR and LF alone would turn every
            // Windows line break into two spaces.
            string preview = source.Replace("\r\n", PreviewSeparator)
                .Replace('\r', PreviewSeparator[0])
                .Replace('\n', PreviewSeparator[0])
                .Trim();
            // One pass of replacing double spaces with one can still leave doubles (four spaces
            // become two), so repeat until none remain.
            while (preview.Contains(new string(PreviewSeparator[0], 2), StringComparison.Ordinal))
            {
                preview = preview.Replace(new string(PreviewSeparator[0], 2), PreviewSeparator, StringComparison.Ordinal);
            }

            // Both title and body may be blank; showing a fixed placeholder keeps the card from
            // rendering empty.
            if (preview.Length == 0)
            {
                return "(tanpa teks)";
            }

            // Over the cap, keep 93 characters plus "..." so the result is exactly 96 long.
            return preview.Length <= PreviewCap
                ? preview
                : preview[..(PreviewCap - 3)] + "...";
        }
    }

    /// <summary>Umur ringkas relatif terhadap <paramref name="now"/>: &quot;baru saja&quot;, &quot;6 mnt&quot;, &quot;2 jam&quot;, lalu tanggal.</summary>
    public string AgeLabel(DateTimeOffset now)
    {
        TimeSpan age = now - ReceivedAt;
        // A receive time in the future (clock skew) is clamped to zero and shows as "baru saja"
        // instead of a negative age.
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        if (age.TotalSeconds < FreshCutoffSeconds)
        {
            return "baru saja";
        }

        if (age.TotalMinutes < MinuteCutoffMinutes)
        {
            // Truncation, not rounding: 59.9 minutes shows "59 mnt".
            return $"{(int)age.TotalMinutes} mnt";
        }

        if (age.TotalHours < HourCutoffHours)
        {
            return $"{(int)age.TotalHours} jam";
        }

        // From 24 hours on, only day/month in local time is shown.
        return ReceivedAt.ToLocalTime().ToString("dd/MM");
    }

    /// <summary>Umur relatif ke sekarang — sugar untuk tampilan.</summary>
    public string Age => AgeLabel(DateTimeOffset.UtcNow);

    /// <summary>Inisial app untuk tempat avatar: huruf pertama namanya, atau &quot;?&quot; bila kosong.</summary>
    public string AppInitial =>
        string.IsNullOrWhiteSpace(App)
            ? DefaultInitial
            : App.Trim()[..1].ToUpperInvariant();

    private const string PreviewSeparator = " ";
    private const int PreviewCap = 96;
    private const double FreshCutoffSeconds = 45;
    private const int MinuteCutoffMinutes = 60;
    private const int HourCutoffHours = 24;
    private const string DefaultInitial = "?";
}
