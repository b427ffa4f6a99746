namespace DynamicIsland.Core.State;

public sealed class ExpandedDeck
{
    // Primary deck tengah: halaman yang dipindai user lewat panah / swipe.
    public static readonly IslandPage[] PrimaryOrder = new[]
    {
        IslandPage.Clipboard,
        IslandPage.Music,
        IslandPage.Teleprompter,
        IslandPage.Lyrics,
        IslandPage.Controls,
        IslandPage.Devices,
        IslandPage.ChatAi,
        IslandPage.Notifications,
        IslandPage.Settings,
    };

    // Halaman sementara/situasional — related tray terpisah, TIDAK masuk panah.
    // Level = slider granular volume/brightness. Launcher/Widgets/Shelf/Generic = overflow paging.
    public static readonly IslandPage[] AuxiliaryOrder = new[]
    {
        IslandPage.Level,
        IslandPage.Launcher,
        IslandPage.Widgets,
        IslandPage.Shelf,
        IslandPage.Generic,
    };

    // Gabungan untuk back-compat / consumer lain (mis. enumerasi semua halaman).
    public static readonly IslandPage[] Order = PrimaryOrder.Concat(AuxiliaryOrder).ToArray();

    private readonly List<IslandPage> _available = new();
    private bool _hasSelection;
    private bool _explicitSelection;

    /// <summary>Jumlah halaman primary deck — hanya primary, aux tidak dihitung.</summary>
    public static int PrimaryCount => PrimaryOrder.Length;
    public IslandPage Current { get; private set; }
    public IReadOnlyList<IslandPage> Available => _available;
    public int Count => _available.Count;
    // Index primary (0..PrimaryOrder.Length-1), atau -1 kalau Current adalah aux.
    public int Index
    {
        get
        {
            var i = Array.IndexOf(PrimaryOrder, Current);
            return i >= 0 ? i : -1;
        }
    }
    public bool IsPrimary => Array.IndexOf(PrimaryOrder, Current) >= 0;
    public bool IsUserControlled { get; private set; }
    public bool CanNavigate => _available.Count > 1;

    public void SetAvailable(IEnumerable<IslandPage> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var present = new HashSet<IslandPage>(pages);
        _available.Clear();
        // Every primary page is always listed, whatever is passed in; only auxiliary pages depend
        // on the input, and duplicates collapse through the set.
        foreach (var page in PrimaryOrder) _available.Add(page);
        foreach (var page in AuxiliaryOrder) if (present.Contains(page)) _available.Add(page);
        // If Current is no longer listed it falls back to the first primary page, which always
        // exists after this rebuild.
        if (!_available.Contains(Current))
        {
            Current = _available[0];
        }
    }

    public bool Prefer(IslandPage page)
    {
        // Automatic preference never overrides a page the user reached by arrows or Select.
        if (IsUserControlled || !_available.Contains(page)) return false;
        if (Current == page) return false;
        Current = page;
        _hasSelection = true;
        return true;
    }

    public bool Navigate(int delta)
    {
        if (delta == 0) return false;
        var primaryIndex = Array.IndexOf(PrimaryOrder, Current);
        // An auxiliary Current is outside the wrapping deck, so a forward step jumps to the first
        // primary page and a backward step to the last.
        if (primaryIndex < 0)
        {
            // Current is aux (mis. Level/Shelf/Generic): arrow dari aux lompat ke ujung
            // primary sesuai arah. Aux tidak masuk wrap deck.
            IsUserControlled = true;
            _hasSelection = true;
            var target = delta > 0 ? PrimaryOrder[0] : PrimaryOrder[^1];
            if (Current == target) return false;
            Current = target;
            return true;
        }
        var count = PrimaryOrder.Length;
        // Wraps in both directions; with nine pages, index 0 and delta -1 gives ((−1 % 9) + 9) % 9
        // = 8.
        var next = ((primaryIndex + delta) % count + count) % count;
        // Even a step that lands on the same page marks the deck as user controlled, which blocks
        // Prefer and ApplyHomePage until Reset.
        IsUserControlled = true;
        _hasSelection = true;
        if (PrimaryOrder[next] == Current) return false;
        Current = PrimaryOrder[next];
        return true;
    }

    public bool Select(IslandPage page)
    {
        if (!_available.Contains(page)) return false;
        IsUserControlled = true;
        _hasSelection = true;
        _explicitSelection = true;
        if (Current == page) return false;
        Current = page;
        return true;
    }

    /// <summary>Pilih halaman walau di luar Available — insert ke deck dulu supaya
    /// bisa dipilih. Dipakai tray/sub-view push.</summary>
    public void SelectForced(IslandPage page)
    {
        // Adds the page at the end without reordering, so it stays listed until the next
        // SetAvailable rebuild drops it.
        if (!_available.Contains(page)) _available.Add(page);
        Select(page);
    }

    public void Reset()
    {
        IsUserControlled = false;
        _hasSelection = false;
        _explicitSelection = false;
        // Clears all selection flags so the next ApplyHomePage can take effect again.
        Current = _available.Count > 0 ? _available[0] : PrimaryOrder[0];
    }

    // Halaman prioritas yang di-derive dari island state (mis. media aktif → Music).
    // Hanya apply kalau belum ada user selection dan belum ada page yang dipilih.
    public bool ApplyHomePage(IslandPage page)
    {
        // The flag is set before the availability check, so only the first home-page attempt
        // counts even if that page was unavailable.
        if (IsUserControlled || _hasSelection || _explicitSelection) return false;
        _hasSelection = true;
        if (!_available.Contains(page) || Current == page) return false;
        Current = page;
        return true;
    }
}
