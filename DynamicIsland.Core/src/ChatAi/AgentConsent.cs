using System.Globalization;

namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// The consent ladder's on-disk shape.
///
/// A scope names the exact thing a grant covers: <c>lock</c>, <c>copy</c>,
/// <c>open_url:https://host</c>, or <c>open_folder:normalized path</c>. The scope is
/// the only thing a stored entry keys on, so it must be derived one way — from the
/// action, in one place — and written exactly.
/// </summary>
public static class AgentConsent
{
    /// <summary>Lock authority has no argument of its own, so it has one fixed scope.</summary>
    public const string LockScope = "lock";

    /// <summary>Clipboard copy is one device ability, independent of the text copied.</summary>
    public const string CopyScope = "copy";

    /// <summary>Exact web origin prefix. Host only, no wildcards or paths.</summary>
    public const string UrlPrefix = "open_url:";

    /// <summary>Exact normalized folder path prefix.</summary>
    public const string FolderPrefix = "open_folder:";

    /// <summary>Nothing legitimate is longer, and a document must not grow unboundedly.</summary>
    public const int MaxScopeLength = 2048;

    /// <summary>
    /// The scope an action's grant ends up storing, or <c>null</c> if that action
    /// could never carry one. Takes the fallback a folder target gets at execution,
    /// so what the chat asked for and what the drawer lists stay the same thing.
    /// </summary>
    public static string? ScopeOf(AgentAction action) => action.Kind switch
    {
        AgentActionKind.Lock => LockScope,
        AgentActionKind.CopyText => CopyScope,
        AgentActionKind.OpenUrl => UrlScope(action.Url),
        AgentActionKind.OpenFolder => FolderScope(action.Path.Length > 0 ? action.Path : action.Target),
        _ => null
    };

    /// <summary>Whether this action can be remembered at all.</summary>
    public static bool CanPersist(AgentAction action) => ScopeOf(action) is not null;

    /// <summary>Exact web origin: scheme plus host. <c>null</c> when the URL is not web.</summary>
    public static string? UrlScope(string? url)
    {
        if (!AgentAction.IsSafeUrl(url)) return null;
        if (!Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        if (host.Length == 0) return null;
        if (host.Contains(':') && !host.StartsWith('['))
            host = $"[{host}]";
        var authority = uri.IsDefaultPort
            ? $"{uri.Scheme}://{host}"
            : $"{uri.Scheme}://{host}:{uri.Port.ToString(CultureInfo.InvariantCulture)}";
        return UrlPrefix + authority;
    }

    /// <summary>Exact folder: trimmed, trailing-slash-trimmed, case-folded normalized path.</summary>
    public static string? FolderScope(string? path)
    {
        var resolved = AgentAction.ResolveFolderPath(path);
        if (resolved.Length == 0) return null;
        var folder = resolved.Replace('/', '\\');
        // A drive root like "c:\" keeps its slash; anything else loses trailing slashes so
        // "c:\docs\" and "c:\docs" match.
        if (folder.Length != 3 || folder[1] != ':')
            folder = folder.TrimEnd('\\');
        // Lower-cased so paths that differ only in case map to one stored entry.
        return folder.Length == 0 ? null : FolderPrefix + folder.ToLowerInvariant();
    }

    /// <summary>The drawer/status wording for one action's grant.</summary>
    public static string LabelOf(AgentAction action) => action.Kind switch
    {
        AgentActionKind.Lock => "Mengunci layar",
        AgentActionKind.CopyText => "Menyalin teks ke clipboard",
        AgentActionKind.OpenUrl => "Membuka " + OriginOf(action.Url),
        AgentActionKind.OpenFolder => "Membuka folder " + Shorten(AgentAction.ResolveFolderPath(action.Path.Length > 0 ? action.Path : action.Target)),
        _ => action.Kind.ToString()
    };

    /// <summary>The same wording, recovered from a stored scope rather than an action.</summary>
    public static string Display(string scope)
    {
        if (string.Equals(scope, LockScope, StringComparison.Ordinal)) return "Mengunci layar";
        if (string.Equals(scope, CopyScope, StringComparison.Ordinal)) return "Menyalin teks ke clipboard";
        // The stored scope is already normalized, so its text is shown as it stands rather than
        // parsed again.
        if (scope.StartsWith(UrlPrefix, StringComparison.Ordinal)) return "Membuka " + Shorten(scope[UrlPrefix.Length..]);
        if (scope.StartsWith(FolderPrefix, StringComparison.Ordinal)) return "Membuka folder " + Shorten(scope[FolderPrefix.Length..]);
        return "Aksi asisten";
    }

    /// <summary>
    /// Trims and bounds a scope headed for disk. Anything that is not one of the
    /// known scope shapes, is too long, or holds control characters becomes empty.
    /// </summary>
    public static string NormalizeScope(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) return string.Empty;
        var trimmed = scope.Trim();
        if (trimmed.Length > MaxScopeLength || trimmed.Any(char.IsControl)) return string.Empty;
        var lower = trimmed.ToLowerInvariant();
        // Stored entries are compared in lower case, matching how UrlScope and FolderScope build
        // them.
        if (lower is LockScope or CopyScope) return lower;
        // A bare prefix with nothing after it names nothing, so it is rejected.
        if (lower.StartsWith(UrlPrefix, StringComparison.Ordinal) && lower.Length > UrlPrefix.Length) return lower;
        if (lower.StartsWith(FolderPrefix, StringComparison.Ordinal) && lower.Length > FolderPrefix.Length) return lower;
        return string.Empty;
    }

    private static string OriginOf(string url)
    {
        var origin = UrlScope(url);
        // A non-web URL is shown raw in the label, since it has no origin to derive.
        return origin is null ? url : origin[UrlPrefix.Length..];
    }

    /// <summary>
    /// Keeps labels to 60 characters: 59 kept plus an ellipsis.
    /// </summary>
    private static string Shorten(string text)
        => text.Length <= 60 ? text : text[..59] + "…";
}

/// <summary>
/// AllowAlways differs from AllowOnce in that the decision is meant to persist beyond one request.
/// </summary>
public enum AgentConsentDecision
{
    Deny,
    AllowOnce,
    AllowAlways,
}
