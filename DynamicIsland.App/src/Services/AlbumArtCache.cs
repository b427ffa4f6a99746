using System.Collections.Concurrent;
using System.Windows.Media;

namespace DynamicIsland.App.Services;

/// <summary>
/// Small least-recently-used cache of album-art images, so the same cover is
/// not loaded again on every refresh. Cached images are frozen.
/// </summary>
public sealed class AlbumArtCache
{
    public const int Capacity = 8;

    private readonly record struct Entry(string Key, ImageSource Image);

    private readonly ConcurrentDictionary<string, LinkedListNode<Entry>> _map = new();
    private readonly LinkedList<Entry> _order = new();
    private readonly object _gate = new();

    /// <summary>
    /// Returns the cached image for <paramref name="key"/>, or loads, freezes and
    /// caches it. An empty key or a loader returning null gives null.
    /// </summary>
    public ImageSource? GetOrLoad(string key, Func<ImageSource?> loader)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        // The lookup itself takes no lock. Only the recency list is changed under _gate, and
        // only while the node is still in it (another thread may have evicted or cleared it).
        if (_map.TryGetValue(key, out LinkedListNode<Entry>? node))
        {
            lock (_gate)
            {
                if (node.List == _order)
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                }
            }
            return node.Value.Image;
        }

        // The loader runs outside the lock, so two callers may load the same key at once. The
        // later one finds the earlier entry below and returns that image.
        ImageSource? image = loader();
        if (image is null)
        {
            return null;
        }

        // A frozen image can be shared across threads, including with the UI thread.
        if (image.CanFreeze && !image.IsFrozen)
        {
            image.Freeze();
        }

        var fresh = new LinkedListNode<Entry>(new Entry(key, image));
        lock (_gate)
        {
            if (_map.TryGetValue(key, out LinkedListNode<Entry>? raced))
            {
                _order.Remove(raced);
                _order.AddFirst(raced);
                return raced.Value.Image;
            }

            _order.AddFirst(fresh);
            _map[key] = fresh;

            // Least recently used entries are dropped from the tail, so at most Capacity (8)
            // images stay cached.
            while (_order.Count > Capacity)
            {
                LinkedListNode<Entry>? oldest = _order.Last;
                if (oldest is null)
                {
                    break;
                }

                _order.RemoveLast();
                _map.TryRemove(oldest.Value.Key, out _);
            }
        }

        return image;
    }

    public void Clear()
    {
        lock (_gate)
        {
            _order.Clear();
            _map.Clear();
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _order.Count;
            }
        }
    }
}
