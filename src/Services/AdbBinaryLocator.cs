/*
 * Finds an adb.exe to run and returns the first hit, or null if none is found. It tries, in order,
 * a copy under tools beside the application, then the first path printed by where.exe, then a
 * fixed SDK folder, a fixed drive path and the WinGet package folders. Every candidate except the
 * bundled copy must pass IsSignedByGoogle before it is returned. AdbService.StartAsync starts the
 * ADB server from the returned path.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace FireControl.Services;

public static class AdbBinaryLocator
{
    public static string? Locate()
    {
        // The bundled copy is returned as soon as it exists, before any search and without a
        // signature check.
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "adb.exe");
        if (File.Exists(bundled))
            return bundled;

        try
        {
            var psi = new ProcessStartInfo("where.exe", "adb.exe")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            // Waits at most 3000 ms. ReadLine then takes only the first line, so when several
            // adb.exe are on PATH only the first one listed is considered.
            process!.WaitForExit(3000);
            var line = process.StandardOutput.ReadLine();
            // A missing where.exe, an empty reply or a failed signature check all fall through to
            // the fixed locations below.
            if (!string.IsNullOrWhiteSpace(line) && File.Exists(line) && IsSignedByGoogle(line))
                return line;
        }
        catch
        {
            // where.exe nicht verfügbar — nächste Strategie.
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var candidates = new[]
        {
            Path.Combine(localAppData, "Android", "Sdk", "platform-tools", "adb.exe"),
            @"C:\Android\platform-tools\adb.exe",
            Path.Combine(localAppData, "Microsoft", "WinGet", "Packages"),
        };
        foreach (var candidate in candidates)
        {
            // The WinGet entry is a folder of packages rather than a file, so it is scanned for
            // Google.PlatformTools* subfolders. The other two entries are tested directly as
            // files.
            if (Directory.Exists(candidate) && candidate.EndsWith("Packages", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var dir in Directory.EnumerateDirectories(candidate, "Google.PlatformTools*"))
                {
                    var adb = Path.Combine(dir, "platform-tools", "adb.exe");
                    if (File.Exists(adb) && IsSignedByGoogle(adb))
                        return adb;
                }
            }
            else if (File.Exists(candidate) && IsSignedByGoogle(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The signer's certificate must chain to a trusted root and its subject name must contain
    /// "Google". Files that are unsigned or unreadable return false.
    /// </summary>
    private static bool IsSignedByGoogle(string path)
    {
        try
        {
            // CreateFromSignedFile throws for an unsigned file, which the catch turns into false.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            // Revocation is not queried and an expired signer is accepted, as a timestamped
            // signature stays valid after its certificate ends.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            return chain.Build(cert)
                   && cert.SubjectName.Name.Contains("Google", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
