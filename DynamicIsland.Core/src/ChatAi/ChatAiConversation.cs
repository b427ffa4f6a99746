namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Riwayat percakapan Mochi di memori. Tidak memakai kunci. Tidak disimpan ke disk.
/// </summary>
public sealed class ChatAiConversation
{
    private readonly List<ChatAiMessage> _messages = new();
    private readonly int _capacity;

    public const int DefaultCapacity = 10;

    /// <summary>`capacity` = jumlah PESAN (bukan giliran).</summary>
    public ChatAiConversation(int capacity = DefaultCapacity)
    {
        if (capacity < 2)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Kapasitas minimal 2 supaya satu tanya-jawab muat.");
        _capacity = capacity;
    }

    public int Capacity => _capacity;

    /// <summary>Semua pesan, tertua duluan. Salinan defensif.</summary>
    public IReadOnlyList<ChatAiMessage> Messages => _messages.ToArray();

    public int Count => _messages.Count;

    public bool IsEmpty => _messages.Count == 0;

    /// <summary>Pesan terakhir, atau null kalau kosong. Berguna buat status "Mochi lagi ngetik...".</summary>
    public ChatAiMessage? Last => _messages.Count > 0 ? _messages[^1] : null;

    /// <summary>Apakah pesan terakhir adalah balasan Mochi yang masih berjalan (streaming)?</summary>
    public bool IsStreaming =>
        _messages.Count > 0
        && _messages[^1].Role == ChatAiRole.Assistant
        && _messages[^1].IsStreaming;

    /// <summary>
    /// Menambah pesan user.
    /// Kembalikan false kalau teksnya kosong setelah dinormalisasi.
    /// </summary>
    public bool AddUser(string text)
    {
        // Sanitizing happens before the emptiness check, so whitespace-only or null text is
        // rejected and never ends the running reply.
        var message = new ChatAiMessage(ChatAiRole.User, text).Sanitized();
        if (!message.HasContent)
            return false;

        // Kalau masih ada balasan yang ngetik, terpaksa dibiarkan selesai duluan —
        // kalau tidak, teks pesan user masuk ke balasan yang belum jadi.
        FinishStreaming();

        _messages.Add(message);
        Trim();
        return true;
    }

    /// <summary>
    /// Membuka pesan balasan Mochi yang kosong untuk diisi delta per delta.
    /// Mengembalikan Id-nya.
    /// </summary>
    public string BeginAssistant()
    {
        // Satu balasan pada satu waktu.
        FinishStreaming();
        var id = Guid.NewGuid().ToString("N");
        // Starts empty and streaming; it is left out of ForRequest until finished and non-empty.
        _messages.Add(new ChatAiMessage(ChatAiRole.Assistant, string.Empty, id, IsStreaming: true));
        Trim();
        return id;
    }

    /// <summary>
    /// Menempelkan sepotong teks ke pesan Mochi yang paling akhir, hanya bila pesan itu
    /// memang masih streaming. Kalau pesan terakhir bukan balasan terbuka, kembalikan
    /// false tanpa mengubah apa pun — caller harus BeginAssistant dulu. Teks ini TIDAK
    /// di-resanitasi per delta supaya spasi antarpotongan tidak hilang; sanitasi akhir
    /// dilakukan di <see cref="FinishStreaming"/> lewat <see cref="ChatAiMessage.Normalize"/>.
    /// Kalau delta melewati batas, sisanya dipotong pada panjang maksimum
    /// <see cref="ChatAiMessage.MaxAssistantTextLength"/>.
    /// </summary>
    public bool AppendAssistant(string delta)
    {
        if (string.IsNullOrEmpty(delta))
            return false;
        if (_messages.Count == 0)
            return false;
        var index = _messages.Count - 1;
        var last = _messages[index];
        if (last.Role != ChatAiRole.Assistant || !last.IsStreaming)
            return false;

        // Deltas are joined raw; on overflow the text is cut hard without an ellipsis, which is
        // added only if Normalize later shortens it further.
        var appended = last.Text + delta;
        _messages[index] = last with
        {
            // Potong di sini supaya teks tidak melebihi batas.
            Text = appended.Length <= ChatAiMessage.MaxAssistantTextLength
                ? appended
                : appended[..ChatAiMessage.MaxAssistantTextLength]
        };
        return true;
    }

    /// <summary>
    /// Menandai pesan streaming terakhir (kalau memang balasan Mochi) selesai dan
    /// dirapikan lewat <see cref="ChatAiMessage.Normalize"/>. Kalau tidak ada balasan
    /// yang sedang streaming, kembalikan false tanpa mengubah apa pun.
    /// </summary>
    public bool FinishStreaming()
    {
        if (_messages.Count == 0)
            return false;
        var index = _messages.Count - 1;
        var last = _messages[index];
        if (last.Role != ChatAiRole.Assistant || !last.IsStreaming)
            return false;

        _messages[index] = last with
        {
            IsStreaming = false,
            Text = ChatAiMessage.Normalize(last.Text, ChatAiMessage.MaxAssistantTextLength)
        };
        return true;
    }

    /// <summary>
    /// Membuang pesan Mochi terakhir bila itu balasan yang belum punya teks (misalnya
    /// permintaan gagal di tengah jalan atau dibatalkan) — supaya tidak ada "balasan
    /// hantu". Kalau pesan terakhir bukan balasan kosong, kembalikan false tanpa
    /// mengubah riwayat.
    /// </summary>
    public bool RemoveEmptyAssistant()
    {
        if (_messages.Count == 0)
            return false;
        var last = _messages[^1];
        // Only an assistant message whose text is blank is removed, whether or not it is still
        // streaming.
        if (last.Role != ChatAiRole.Assistant || last.HasContent)
            return false;

        _messages.RemoveAt(_messages.Count - 1);
        return true;
    }

    /// <summary>
    /// Pesan yang akan dikirim ke backend: urutan kronologis, tanpa pesan yang masih
    /// streaming atau kosong.
    /// </summary>
    public IReadOnlyList<ChatAiMessage> ForRequest() =>
        _messages.Where(message => !message.IsStreaming && message.HasContent).ToList();

    public void Clear() => _messages.Clear();

    /// <summary>
    /// Drops the oldest messages first; a streaming reply may be trimmed only if it is the oldest.
    /// </summary>
    private void Trim()
    {
        while (_messages.Count > _capacity)
            _messages.RemoveAt(0);
    }
}
