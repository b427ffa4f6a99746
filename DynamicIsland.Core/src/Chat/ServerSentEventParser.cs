using System;
using System.Collections.Generic;
using System.Text;

namespace DynamicIsland.Core.Chat;

/// <summary>Satu event SSE: label event dan payload datanya.</summary>
public readonly record struct ServerSentEvent(string Event, string Data);

/// <summary>
/// Parser wire SSE inkremental: membuang baris komentar, memisahkan
/// CR/LF/CRLF lintas-chunk, menggabungkan data multi-baris, menunda blok yang belum selesai,
/// dan menerapkan batas ukuran baris (default 65.536) agar bidang superpanjang tidak menumpuk
/// selamanya.
/// </summary>
public sealed class ServerSentEventParser
{
    private readonly StringBuilder _line = new();
    private readonly StringBuilder _data = new();
    /// <summary>
    /// A stateful decoder keeps the bytes of a multibyte UTF-8 sequence that straddle two chunks
    /// instead of emitting a replacement char.
    /// </summary>
    private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();
    private string _eventName = string.Empty;
    private bool _pendingLineFeed;
    private bool _lineOverflow;

    /// <summary>Batas panjang per baris SSE; baris yang lebih panjang dibuang.</summary>
    public int MaxLineLength { get; init; } = 64 * 1024;

    /// <summary>Buffer parsial (karakter atau kumpulan data event yang belum diakhiri) sudah ada.</summary>
    public bool HasPartial => _line.Length > 0 || _data.Length > 0;

    /// <summary>
    /// Mengonsumsi potongan byte mentah (utf-8) dan mengembalikan daftar event yang sudah selesai.
    /// Status baris dan event dipertahankan antar-chunk.
    /// </summary>
    public IReadOnlyList<ServerSentEvent> Feed(ReadOnlySpan<byte> chunk)
    {
        var events = new List<ServerSentEvent>();
        if (chunk.Length == 0) return events;

        // A few extra chars are reserved for bytes the decoder carried over from the previous
        // chunk; small chunks go on the stack, larger ones on the heap.
        Span<char> chars = chunk.Length + 4 <= 1024
            ? stackalloc char[chunk.Length + 4]
            : new char[chunk.Length + 4];
        var count = _decoder.GetChars(chunk, chars, flush: false);
        for (var i = 0; i < count; i++)
        {
            var c = chars[i];
            // A CR ends the line at once, and the flag makes a following LF, even one in the next
            // chunk, count as the same CRLF break.
            if (c == '\r')
            {
                CompleteLine(events);
                _pendingLineFeed = true;
            }
            else if (c == '\n')
            {
                if (_pendingLineFeed) _pendingLineFeed = false;
                else CompleteLine(events);
            }
            else
            {
                _pendingLineFeed = false;
                // Batas panjang: bidang superpanjang tidak boleh tumbuh tanpa batas.
                if (_line.Length < MaxLineLength) _line.Append(c);
                else
                {
                    // On overflow the partial line is dropped and later chars start a new
                    // fragment; the flag makes CompleteLine discard that fragment too, so nothing
                    // of the long line survives.
                    _line.Clear();
                    _lineOverflow = true;
                }
            }
        }
        return events;
    }

    /// <summary>
    /// Menutup decoder lalu menyelesaikan baris akhir dan event yang masih terkumpul setelah aliran berakhir.
    /// </summary>
    public IReadOnlyList<ServerSentEvent> Complete()
    {
        var events = new List<ServerSentEvent>();
        Span<char> chars = stackalloc char[8];
        // Flushing emits any incomplete trailing sequence as replacement chars, so a truncated
        // stream still yields a character here.
        var count = _decoder.GetChars(ReadOnlySpan<byte>.Empty, chars, flush: true);
        for (var i = 0; i < count; i++)
        {
            if (chars[i] is '\n' or '\r') CompleteLine(events);
            else if (_line.Length < MaxLineLength) _line.Append(chars[i]);
            else
            {
                _line.Clear();
                _lineOverflow = true;
            }
        }
        if (_line.Length > 0) CompleteLine(events);
        else if (_lineOverflow) CompleteLine(events); // baris terpotong di akhir aliran
        _pendingLineFeed = false;
        // Data gathered without a closing blank line is still dispatched when the stream ends.
        FlushEvent(events);
        return events;
    }

    private void CompleteLine(List<ServerSentEvent> events)
    {
        // Baris yang terpotong karena melewati MaxLineLength dibuang utuh
        // (bukan diproses sebagian).
        if (_lineOverflow)
        {
            _lineOverflow = false;
            _line.Clear();
            return;
        }

        var line = _line.ToString();
        _line.Clear();
        // A blank line ends the event; repeated blank lines dispatch nothing because FlushEvent
        // skips an empty data buffer.
        if (line.Length == 0)
        {
            FlushEvent(events);
            return;
        }

        if (line[0] == ':') return; // komentar

        string field;
        string value;
        var separator = line.IndexOf(':');
        if (separator < 0)
        {
            field = line;
            value = string.Empty;
            // A bare "data" line adds nothing, not even the newline separator, so the joined
            // payload is left unchanged.
            if (field == "data") return; // data tanpa nilai diabaikan
        }
        else
        {
            field = line[..separator];
            value = line[(separator + 1)..];
            // Only one leading space is removed, so "data:  x" keeps " x".
            if (value.StartsWith(' ')) value = value[1..];
        }

        switch (field)
        {
            case "event":
                _eventName = value;
                break;
            case "data":
                // Multiple data lines are joined with LF and no trailing LF, so "a" then "b" gives
                // "a\nb".
                if (_data.Length > 0) _data.Append('\n');
                _data.Append(value);
                break;
            case "id":
            case "retry":
                break; // tidak dipakai
            default:
                break; // field tak dikenal diabaikan
        }
    }

    private void FlushEvent(List<ServerSentEvent> events)
    {
        // Without data the event name is still cleared, so an event line without data does not
        // carry over to the next block.
        if (_data.Length == 0)
        {
            _eventName = string.Empty;
            return;
        }
        events.Add(new ServerSentEvent(
            _eventName.Length == 0 ? ChatWireFormat.MessageEvent : _eventName,
            _data.ToString()));
        _data.Clear();
        _eventName = string.Empty;
    }
}
