using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using DynamicIsland.Core.Update;

namespace DynamicIsland.App.Services;

/// <summary>
/// Downloads the installer a manifest names and runs it only after its SHA-256 matches the
/// manifest, so a tampered or broken download is never executed.
/// </summary>
public sealed class UpdateInstaller : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Folder the installer is downloaded to.</summary>
    public static string DownloadFolder => Path.Combine(Path.GetTempPath(), "DynamicIsland-update");

    /// <summary>The path of the verified installer, or null when the download failed or the hash did not match (the file is then deleted).</summary>
    public async Task<string?> DownloadVerifiedAsync(UpdateManifest manifest)
    {
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var uri))
        {
            Log.Warn("Alamat installer tidak valid");
            return null;
        }

        var name = Path.GetFileName(uri.LocalPath);
        var path = Path.Combine(DownloadFolder, name.Length > 0 ? name : $"DynamicIsland-{manifest.Version}.exe");
        try
        {
            Directory.CreateDirectory(DownloadFolder);
            await using (var source = await _http.GetStreamAsync(uri).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }

            string actual;
            await using (var file = File.OpenRead(path))
            {
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false));
            }
            if (string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            Log.Warn($"Hash installer tidak cocok: {actual}");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            Log.Warn($"Unduhan pembaruan gagal: {ex.Message}");
        }

        TryDelete(path);
        return null;
    }

    /// <summary>Starts the installer; false when it could not be started.</summary>
    public static bool RunInstaller(string path)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn($"Installer gagal dijalankan: {ex.Message}");
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Berkas unduhan tidak bisa dihapus: {ex.Message}");
        }
    }

    public void Dispose() => _http.Dispose();
}
