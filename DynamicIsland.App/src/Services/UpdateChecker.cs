using System.Net.Http;
using System.Text.Json;
using DynamicIsland.Core.Update;

namespace DynamicIsland.App.Services;

/// <summary>
/// Reads the release manifest so the app can offer a newer version. Failures are logged and read
/// as "no update", because an update check must never disturb the running app.
/// </summary>
public sealed class UpdateChecker : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The version of the running app.</summary>
    public static Version CurrentVersion { get; } =
        typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>The announced release when it is newer than <see cref="CurrentVersion"/>, else null (also on failure).</summary>
    public async Task<UpdateManifest?> CheckAsync(Uri manifestUri)
    {
        try
        {
            var json = await _http.GetStringAsync(manifestUri).ConfigureAwait(false);
            var wire = JsonSerializer.Deserialize<WireManifest>(json, Options);
            if (wire is null
                || !Version.TryParse(wire.Version, out var version)
                || string.IsNullOrWhiteSpace(wire.InstallerUrl)
                || string.IsNullOrWhiteSpace(wire.Sha256))
            {
                Log.Warn("Manifest pembaruan tidak lengkap");
                return null;
            }
            return version > CurrentVersion
                ? new UpdateManifest(version, wire.InstallerUrl.Trim(), wire.Sha256.Trim())
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Log.Warn($"Pemeriksaan pembaruan gagal: {ex.Message}");
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record WireManifest(string? Version, string? InstallerUrl, string? Sha256);
}
