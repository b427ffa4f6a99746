/*
 * Keeps a small list of labelled shelf entries behind one lock, capped at MaxItems, where the
 * label is the key and is compared ordinal-ignore-case. Add replaces an entry with the same label
 * in its current slot or appends a new one while room remains, Remove drops one by label, and
 * Items hands out a snapshot copy. Static helpers map a ShelfKind to its glyph and say whether it
 * can be opened.
 */
namespace DynamicIsland.Core.Shelf;

public readonly record struct ShelfItem(string Label, string Value, ShelfKind Kind);

public sealed class ShelfBoard
{
    public const int MaxItems = 5;
    public const double HeightDip = 156;
    public const double RowHeightDip = 24;

    private readonly List<ShelfItem> _items = new();
    private readonly object _gate = new();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads Add or
    /// Remove.
    /// </summary>
    public IReadOnlyList<ShelfItem> Items { get { lock (_gate) return _items.ToArray(); } }
    public int Count { get { lock (_gate) return _items.Count; } }

    // Label/Value wajib non-blank biar entri kosong ga nongol di island.
    // Label match case-insensitive di-update in-place.
    public bool Add(ShelfItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Label) || string.IsNullOrWhiteSpace(item.Value)) return false;
        lock (_gate)
        {
            var existing = _items.FindIndex(entry => string.Equals(entry.Label, item.Label, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                _items[existing] = item;
                return true;
            }
            // The matching label is looked up before the capacity check, so a full board still
            // accepts updates to existing labels. Only a sixth distinct label is refused.
            if (_items.Count >= MaxItems) return false;
            _items.Add(item);
            return true;
        }
    }

    public bool Remove(string label)
    {
        lock (_gate)
        {
            var existing = _items.FindIndex(entry => string.Equals(entry.Label, label, StringComparison.OrdinalIgnoreCase));
            if (existing < 0) return false;
            _items.RemoveAt(existing);
            return true;
        }
    }

    public void Clear() { lock (_gate) _items.Clear(); }

    public static string GlyphFor(ShelfKind kind) => kind switch
    {
        ShelfKind.Path => "\uE8B7",
        ShelfKind.Url => "\uE71B",
        ShelfKind.Script => "\uE8A5",
        _ => "\uE8C8",
    };

    public static bool IsOpenable(ShelfKind kind) => kind is ShelfKind.Path or ShelfKind.Url;
}
