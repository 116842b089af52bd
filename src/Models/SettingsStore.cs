using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FireControl.Models;

/// <summary>JSON settings file under %AppData%\FireControl\settings.json.</summary>
public static class SettingsStore
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FireControl");
    static readonly string File = Path.Combine(Dir, "settings.json");

    // DPAPI (CurrentUser) scope — the same Windows account can decrypt, other accounts can't.
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FireControl v1");
    const string DpapiPrefix = "DPAPI:";

    public static AppSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
            {
                // A file that parses to JSON null yields defaults rather than a null result.
                var s = JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings();
                // The token is held decrypted in memory; only the saved form carries the DPAPI
                // prefix.
                s.ClientToken = DecryptToken(s.ClientToken);
                s.PinnedCerts ??= new(); // may deserialize to null from an older settings file
                return s;
            }
        }
        catch { }
        // Any read, parse or decrypt failure falls back to defaults, so a corrupt file never
        // blocks startup.
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        var plainToken = settings.ClientToken;
        try
        {
            Directory.CreateDirectory(Dir);
            // The caller's object is mutated to serialize the encrypted form; the finally block
            // always restores the plaintext, even on failure.
            settings.ClientToken = EncryptToken(plainToken);
            settings.PinnedCerts ??= new();
            // Writing to a temp file and then replacing keeps the previous settings intact if the
            // write fails partway.
            var tmp = File + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(settings));
            // File.Replace requires an existing target, so the first save uses Move instead.
            if (System.IO.File.Exists(File)) System.IO.File.Replace(tmp, File, null);
            else System.IO.File.Move(tmp, File);
        }
        catch { }
        finally
        {
            settings.ClientToken = plainToken;
        }
    }

    static string? EncryptToken(string? token)
    {
        // Empty and null tokens are both stored as null, so an empty token loads back as null.
        if (string.IsNullOrEmpty(token)) return null;
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        return DpapiPrefix + Convert.ToBase64String(cipher);
    }

    static string? DecryptToken(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        // Plaintext tokens from an older build load as-is; still accepted in use, re-encrypted on next Save.
        if (!stored.StartsWith(DpapiPrefix, StringComparison.Ordinal)) return stored;
        try
        {
            // The text after the prefix is Base64 of the DPAPI output; malformed Base64 lands in
            // the catch and clears the token.
            var cipher = Convert.FromBase64String(stored[DpapiPrefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // DPAPI failed (profile moved between machines, corrupted). Clear the unusable token.
            return null;
        }
    }
}
