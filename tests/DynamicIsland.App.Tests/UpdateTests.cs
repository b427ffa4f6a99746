/*
 * Runs UpdateChecker and UpdateInstaller against LocalServer. CheckAsync must return a manifest
 * only when its JSON parses and its version is newer than CurrentVersion. DownloadVerifiedAsync
 * must keep a download whose SHA-256 matches the manifest and delete one that does not.
 */
using System.Security.Cryptography;
using System.Text;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Update;

namespace DynamicIsland.App.Tests;

public sealed class UpdateTests
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer baru");

    [Fact]
    public async Task Newer_release_in_the_manifest_is_found()
    {
        // 99.0.0 is far above the running version, so an update is expected.
        using var server = Manifest("99.0.0");
        using var checker = new UpdateChecker();

        var manifest = await checker.CheckAsync(new Uri(server.BaseUri, "latest.json"));

        Assert.NotNull(manifest);
        Assert.Equal(new Version(99, 0, 0), manifest.Version);
        Assert.Equal("https://unduh.example/setup.exe", manifest.InstallerUrl);
    }

    [Fact]
    public async Task Same_or_older_version_and_a_broken_manifest_give_no_update()
    {
        using var same = Manifest(UpdateChecker.CurrentVersion.ToString());
        using var broken = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/json", "{ rusak"));
        using var checker = new UpdateChecker();

        // The base URI is used directly, since the handler answers any path.
        Assert.Null(await checker.CheckAsync(same.BaseUri));
        Assert.Null(await checker.CheckAsync(broken.BaseUri));
    }

    [Fact]
    public async Task Download_with_the_announced_hash_is_kept()
    {
        // The body is the installer bytes as a string; WriteAsync encodes them back to the same
        // UTF-8 bytes.
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/octet-stream", Encoding.UTF8.GetString(Installer)));
        using var installer = new UpdateInstaller();
        // Hash of the exact bytes the server sends, as lowercase hex.
        var hash = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();

        var path = await installer.DownloadVerifiedAsync(new UpdateManifest(new Version(2, 0), new Uri(server.BaseUri, "setup-ok.exe").ToString(), hash));

        Assert.NotNull(path);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task Download_with_a_hash_mismatch_is_deleted()
    {
        using var server = new LocalServer(context => LocalServer.WriteAsync(context, 200, "application/octet-stream", "dirusak"));
        using var installer = new UpdateInstaller();

        // The announced hash is that of Installer, but the server sends other bytes, so
        // verification fails.
        var path = await installer.DownloadVerifiedAsync(new UpdateManifest(new Version(2, 0), new Uri(server.BaseUri, "setup-bad.exe").ToString(), Convert.ToHexString(SHA256.HashData(Installer))));

        Assert.Null(path);
        // Expects the download to have been stored in DownloadFolder under the URL's file name,
        // and to be gone afterwards.
        Assert.False(File.Exists(Path.Combine(UpdateInstaller.DownloadFolder, "setup-bad.exe")));
    }

    private static LocalServer Manifest(string version) => new(context => LocalServer.WriteAsync(context, 200, "application/json",
        $"{{\"version\":\"{version}\",\"installerUrl\":\"https://unduh.example/setup.exe\",\"sha256\":\"abc\"}}"));
}
