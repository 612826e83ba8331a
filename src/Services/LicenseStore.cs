using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Obbenex.Services;

/// <summary>
/// A tiny key-to-string store for the license state: <c>key</c>, <c>activation</c>,
/// <c>trialStart</c>, <c>lastSeen</c>, <c>installID</c>, <c>sku</c>.
/// <para>
/// It is a single file under the roaming AppData folder, encrypted with the Windows
/// data-protection API (DPAPI) under the current user's profile key.
/// </para>
/// </summary>
internal static class LicenseStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Obbenex", "license.dat");

    /// <summary>
    /// Loaded once per process; later changes to the file by another process are not seen.
    /// </summary>
    private static Dictionary<string, string>? _cache;

    private static Dictionary<string, string> Load()
    {
        if (_cache is not null) return _cache;
        // An unreadable, undecryptable or malformed file is treated as an empty store, which puts
        // the app back on a fresh trial path.
        try
        {
            if (File.Exists(FilePath))
            {
                var protectedData = File.ReadAllBytes(FilePath);
                var clear = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
                _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(clear) ?? new();
            }
            else
            {
                _cache = new();
            }
        }
        catch { _cache = new(); }
        return _cache;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var clear = JsonSerializer.SerializeToUtf8Bytes(_cache);
            // DPAPI CurrentUser scope: the file only decrypts for the same Windows user, so
            // copying it to another account yields an empty store.
            var protectedData = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, protectedData);
        }
        catch { /* best effort */ }
    }

    public static string? Get(string k) => Load().TryGetValue(k, out var v) ? v : null;

    public static void Set(string k, string v)
    {
        Load()[k] = v;
        Save();
    }

    public static void Delete(string k)
    {
        // Saves only when something was removed, avoiding a write for absent keys.
        if (Load().Remove(k)) Save();
    }
}
