namespace DynamicIsland.Core.ChatAi;

/// <summary>Izin sekali-dipakai-semua yang diberikan pengguna untuk satu ruang lingkup aksi agen.</summary>
public sealed record AgentPermission(string Scope, string Label, DateTimeOffset GrantedAt)
{
    /// <summary>Membuat izin dengan ruang lingkup yang sudah dinormalisasi.</summary>
    public static AgentPermission Create(string scope, string label) =>
        new(AgentConsent.NormalizeScope(scope), (label ?? string.Empty).Trim(), DateTimeOffset.Now);
}

/// <summary>
/// Kumpulan izin yang diperiksa sebelum loop agen menjalankan aksi berisiko.
/// </summary>
public sealed class AgentPermissionSet
{
    /// <summary>Izin agen berlaku 180 hari. Lampaui ini, pengguna harus memberikan persetujuan ulang.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(180);

    private readonly Dictionary<string, AgentPermission> _byScope =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A new instance is returned on each access, so changes made to one Empty set never reach
    /// another.
    /// </summary>
    public static AgentPermissionSet Empty => new();

    /// <summary>Semua izin aktif, terbaru di depan.</summary>
    public IReadOnlyList<AgentPermission> All =>
        _byScope.Values.OrderByDescending(permission => permission.GrantedAt).ToList();

    public int Count => _byScope.Count;

    /// <summary>Membangun kumpulan izin dari daftar mentah, mengabaikan yang kosong atau kedaluwarsa.</summary>
    public static AgentPermissionSet From(IEnumerable<AgentPermission>? permissions,
                                          DateTimeOffset? now = null)
    {
        var set = new AgentPermissionSet();
        if (permissions is null) return set;
        var reference = now ?? DateTimeOffset.Now;
        foreach (var permission in permissions)
        {
            if (permission is null) continue;
            var scope = AgentConsent.NormalizeScope(permission.Scope);
            // A scope that normalizes to empty, or a permission older than MaxAge measured from
            // the reference time, is dropped.
            if (scope.Length == 0 || IsExpired(permission.GrantedAt, reference)) continue;
            // Kalau duplikat, prioritaskan entri yang sama atau lebih baru.
            if (set._byScope.TryGetValue(scope, out var current)
                && current.GrantedAt >= permission.GrantedAt) continue;
            // The stored record keeps the normalized scope; a missing label is filled with the
            // scope's display text.
            set._byScope[scope] = permission with
            {
                Scope = scope,
                Label = !string.IsNullOrEmpty(permission.Label)
                    ? permission.Label
                    : AgentConsent.Display(scope),
            };
        }
        return set;
    }

    /// <summary>Apakah ada izin yang masih berlaku untuk aksi ini?</summary>
    public bool Allows(AgentAction action, DateTimeOffset? now = null)
    {
        var scope = AgentConsent.ScopeOf(action);
        if (scope is null) return false;
        if (!_byScope.TryGetValue(scope, out var permission)) return false;
        // Expiry is checked again at lookup, so a set loaded long ago stops allowing actions once
        // 180 days have passed, even without PruneExpired.
        return !IsExpired(permission.GrantedAt, now ?? DateTimeOffset.Now);
    }

    /// <summary>
    /// Langsung menerbitkan izin setelah pengguna menyetujui panel aksi.
    /// </summary>
    public string? Grant(AgentAction action, DateTimeOffset? now = null)
    {
        var scope = AgentConsent.ScopeOf(action);
        if (scope is null) return null;
        // Granting again replaces the existing entry and resets its age to now.
        _byScope[scope] = new AgentPermission(scope, AgentConsent.LabelOf(action), now ?? DateTimeOffset.Now);
        return scope;
    }

    /// <summary>Mencabut izin satu ruang lingkup tertentu.</summary>
    public bool Revoke(string scope)
    {
        var normalized = AgentConsent.NormalizeScope(scope);
        // Lookup is case-insensitive because of the dictionary comparer, so "Foo" and "foo" remove
        // the same entry.
        return normalized.Length > 0 && _byScope.Remove(normalized);
    }

    public void Clear() => _byScope.Clear();

    /// <summary>Hapus izin yang kedaluwarsa.</summary>
    public void PruneExpired(DateTimeOffset? now = null)
    {
        var reference = now ?? DateTimeOffset.Now;
        foreach (var scope in _byScope.Where(pair => IsExpired(pair.Value.GrantedAt, reference))
                                      .Select(pair => pair.Key).ToList())
        {
            _byScope.Remove(scope);
        }
    }

    /// <summary>
    /// Exactly 180 days is still valid; only an age strictly greater than MaxAge counts as expired.
    /// </summary>
    private static bool IsExpired(DateTimeOffset grantedAt, DateTimeOffset now) => now - grantedAt > MaxAge;
}

/// <summary>
/// Berkas izin yang disimpan di disk.
/// </summary>
public sealed record AgentPermissionFile(int Version, IReadOnlyList<AgentPermission> Permissions)
{
    public const int CurrentVersion = 1;
    public const int MaxPermissions = 200;

    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static AgentPermissionFile Empty { get; } = new(CurrentVersion, Array.Empty<AgentPermission>());

    /// <summary>Serialisasi kanonik — izin agen dinormalisasi dan dikonversi ke JSON sebelum ditulis.</summary>
    public string Write()
    {
        // Saving goes through From, so expired, empty and duplicate entries are removed before
        // writing, and only the newest 200 are kept.
        var set = AgentPermissionSet.From(Permissions);
        return System.Text.Json.JsonSerializer.Serialize(
            new AgentPermissionFile(CurrentVersion, set.All.Take(MaxPermissions).ToList()),
            Options);
    }

    /// <summary>Parse izin dari teks JSON. Mengembalikan false kalau data rusak atau versi tidak dikenal.</summary>
    public static bool TryRead(string? json, out AgentPermissionFile file)
    {
        file = Empty;
        // Blank text counts as a valid empty file rather than corrupt data.
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<AgentPermissionFile>(json, Options);
            // A newer version is rejected, while a version at or below the current one is read and
            // rewritten as CurrentVersion.
            if (parsed is null || parsed.Version > CurrentVersion) return false;
            file = new AgentPermissionFile(CurrentVersion, AgentPermissionSet.From(parsed.Permissions).All.Take(MaxPermissions).ToList());
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
