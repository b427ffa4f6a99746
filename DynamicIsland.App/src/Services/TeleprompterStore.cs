/*
 * Keeps one plain-text teleprompter script in LocalApplicationData under DynamicIsland. Load and
 * Save both pass the text through TeleprompterScript.Normalize, so the stored form and the loaded
 * form match. IO and access errors are logged and become an empty string or false, and are not
 * thrown to callers.
 */
using System;
using System.IO;
using DynamicIsland.Core.Teleprompter;

namespace DynamicIsland.App.Services;

/// <summary>
/// Persistensi naskah pribadi. Satu berkas teks biasa di LocalAppData.
/// </summary>
public static class TeleprompterStore
{
    /// <summary>Lokasi berkas naskah.</summary>
    public static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DynamicIsland", "teleprompter.txt");

    /// <summary>
    /// A missing file and an unreadable file both return an empty string, so callers see no script
    /// in either case.
    /// </summary>
    public static string Load()
    {
        try
        {
            var file = Path;
            return File.Exists(file)
                ? TeleprompterScript.Normalize(File.ReadAllText(file))
                : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Naskah teleprompter tidak terbaca: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>Tulis naskah yang sudah dinormalisasi; folder dibuat bila belum ada.</summary>
    public static bool Save(string text)
    {
        try
        {
            var file = Path;
            var dir = System.IO.Path.GetDirectoryName(file);
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // on every save.
            if (dir is not null) Directory.CreateDirectory(dir);
            // The whole file is overwritten with the new text each time.
            File.WriteAllText(file, TeleprompterScript.Normalize(text));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Naskah teleprompter tidak bisa disimpan: {ex.Message}");
            return false;
        }
    }
}
