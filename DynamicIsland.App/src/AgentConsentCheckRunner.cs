// Uji izin agen lewat CLI: jalan dengan argumen --consentcheck.
// Berkas izin asli dicadangkan lalu dipulihkan, sehingga izin pengguna
// yang sungguhan tidak hilang. Lulus/gagal dilaporkan per pemeriksaan.
using System.IO;
using System.Windows.Threading;

namespace DynamicIsland.App;

using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;

/// <summary>
/// Runs a fixed series of permission checks against the real permission store, counts the failures,
/// and ends by calling the supplied shutdown action.
/// </summary>
internal sealed class AgentConsentCheckRunner
{
    private readonly Action _shutdown;
    /// <summary>
    /// Report increments this for each FAIL, and Finish prints the total; zero means every check
    /// passed.
    /// </summary>
    private int _failures;

    public AgentConsentCheckRunner(Action shutdown) => _shutdown = shutdown;

    /// <summary>
    /// Queues Run on the current dispatcher, so the checks start once the message loop processes it
    /// rather than inside Start itself.
    /// </summary>
    public void Start() => Dispatcher.CurrentDispatcher.BeginInvoke(new Action(Run));

    private void Run()
    {
        var path = AgentPermissionStore.Path;
        var backup = path + ".check-backup";
        // Restore uses this to decide between copying the backup back and deleting a file that
        // only the checks created.
        var hadFile = File.Exists(path);
        try
        {
            if (hadFile) File.Copy(path, backup, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the backup cannot be made, all checks are skipped, because the Clear call below
            // would otherwise wipe the user's grants with nothing to restore.
            Report("cadangkan-berkas-lama", false, e.Message);
            Finish();
            return;
        }
        try
        {
            // Dropping the cache and clearing all grants gives every check an empty permission set
            // to start from.
            AgentPermissionStore.ResetCache();
            AgentPermissionStore.Clear();
            // Granting the search URL is expected to store a site-wide scope. The watch URL on the
            // same site should then pass, while a different host and the non-URL lock action stay
            // denied.
            var search = new AgentAction(AgentActionKind.OpenUrl, "", "", "", "https://www.youtube.com/results?search_query=band+for+revenge", "", "", -1, false, 0);
            var watch = new AgentAction(AgentActionKind.OpenUrl, "", "", "", "https://youtube.com/watch?v=abc123", "", "", -1, false, 0);
            var other = new AgentAction(AgentActionKind.OpenUrl, "", "", "", "https://contoh.test/halaman", "", "", -1, false, 0);
            var lockAction = new AgentAction(AgentActionKind.Lock, "", "", "", "", "", "", -1, false, 0);
            Report("awal-tidak-diizinkan", !AgentPermissionStore.Allows(search), "");
            var grant = AgentPermissionStore.Grant(search);
            Report("lingkup-tersimpan", grant == "open_url:https://youtube.com", grant ?? "(null)");
            Report("url-sama-diizinkan", AgentPermissionStore.Allows(watch), "");
            Report("situs-lain-ditolak", !AgentPermissionStore.Allows(other), "");
            Report("aksi-lain-ditolak", !AgentPermissionStore.Allows(lockAction), "");
            // Muat ulang dari berkas: lingkup harus bertahan.
            AgentPermissionStore.ResetCache();
            Report("bertahan-setelah-muat-ulang", AgentPermissionStore.Allows(watch), "");
            Report("berkas-ditulis", File.Exists(path), "");
            Report("cabut-berhasil", AgentPermissionStore.Revoke(grant!), "");
            Report("tidak-diizinkan-setelah-cabut", !AgentPermissionStore.Allows(search), "");
            // Reloading again shows that the revoke reached the file on disk and not only the
            // in-memory cache.
            AgentPermissionStore.ResetCache();
            Report("pencabutan-bertahan", !AgentPermissionStore.Allows(search), "");
            AgentPermissionStore.Grant(lockAction);
            Report("kunci-diizinkan", AgentPermissionStore.Allows(lockAction), "");
            var final = AgentPermissionStore.Load();
            // After the revoke, only the lock grant should remain, so exactly one entry is
            // expected.
            Report("jumlah-izin-benar", final.Count == 1, $"count={final.Count}");

            // From these four cases: with the second argument false, the URL action still needs
            // consent. With it true, URL actions bypass consent, and the lock action bypasses only
            // when the third argument is false.
            Report("payung-mati-url-tetap-tanya",
                !AgentAccess.BypassesConsent(search, false, true), "");
            Report("payung-nyala-url-lolos",
                AgentAccess.BypassesConsent(search, true, true), "");
            Report("payung-nyala-kunci-tetap-tanya",
                !AgentAccess.BypassesConsent(lockAction, true, true), "");
            Report("payung-nyala-kunci-lolos-tanpa-pengecualian",
                AgentAccess.BypassesConsent(lockAction, true, false), "");

            // The flag is switched on and then back off, so the run leaves session full access
            // disabled.
            AgentPermissionStore.SessionFullAccess = true;
            Report("flag-sesi-menyala", AgentPermissionStore.SessionFullAccess, "");
            AgentPermissionStore.SessionFullAccess = false;
            Report("flag-sesi-mati-lagi", !AgentPermissionStore.SessionFullAccess, "");

            Console.WriteLine("[CONSENT] berkas=" + path);
        }
        catch (Exception e)
        {
            // Any unexpected exception counts as a single failure, and the finally block still
            // restores the user's file.
            Report("tanpa-exception", false, e.Message);
        }
        finally
        {
            Restore(path, backup, hadFile);
        }
        Finish();
    }

    // Memulihkan berkas izin asli dan memeriksa pemulihannya juga.
    private void Restore(string path, string backup, bool hadFile)
    {
        try
        {
            // If a file existed, the backup is copied back and then removed. If none existed, any
            // file the checks wrote is deleted.
            if (hadFile) { File.Copy(backup, path, overwrite: true); File.Delete(backup); }
            else if (File.Exists(path)) File.Delete(path);
            // Clearing the cache makes the store read the restored file next, rather than the test
            // grants.
            AgentPermissionStore.ResetCache();
            // Only the file's existence is checked. When there was no original file, this check
            // always passes.
            var restored = !hadFile || File.Exists(path);
            Report("berkas-pengguna-dipulihkan", restored, "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Report("berkas-pengguna-dipulihkan", false, e.Message);
        }
    }

    private void Report(string name, bool ok, string detail = "")
    {
        if (!ok) _failures++;
        // For example, Report("x", false, "count=2") logs "[CONSENT] x=FAIL (count=2)".
        var line = "[CONSENT] " + name + "=" + (ok ? "PASS" : "FAIL") +
                   (detail.Length > 0 ? " (" + detail + ")" : string.Empty);
        Log.Info(line);
        Console.WriteLine(line);
    }

    private void Finish()
    {
        Console.WriteLine(_failures == 0 ? "[CONSENT] selesai: semua lulus" : $"[CONSENT] selesai: {_failures} gagal");
        // Flushing before shutdown ensures the summary line actually reaches the console.
        Console.Out.Flush();
        _shutdown();
    }
}
