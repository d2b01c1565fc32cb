using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Notchy.Core;

/// <summary>
/// Secrets by key name (sync token and key, the providers' API keys), kept in one file in
/// Settings.Dir and encrypted with DPAPI for the current Windows user.
/// </summary>
public static class Credentials
{
    static readonly string FilePath = Path.Combine(Settings.Dir, "credentials.bin");
    static readonly object gate = new();
    static Dictionary<string, string>? cache;

    public static bool Has(string name) => !string.IsNullOrEmpty(Get(name));

    public static string? Get(string name)
    {
        lock (gate) return All().GetValueOrDefault(name);
    }

    public static void Set(string name, string value)
    {
        lock (gate) { All()[name] = value; Write(); }
    }

    public static void Delete(string name)
    {
        lock (gate) { if (All().Remove(name)) Write(); }
    }

    static Dictionary<string, string> All()
    {
        if (cache != null) return cache;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            cache = JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(plain));
        }
        catch { }
        return cache ??= new();
    }

    static void Write() => File.WriteAllBytes(FilePath,
        ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cache)), null, DataProtectionScope.CurrentUser));
}
