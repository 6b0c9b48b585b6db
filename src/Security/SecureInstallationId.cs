/*
 * Returns a per-installation identifier kept in the diagnostics folder and encrypted with DPAPI
 * for the current user, plus a fixed entropy string. A stored value is reused only if it decrypts
 * and parses as a 32-digit GUID.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarriNex.SecurePlayer.Security;

public static class SecureInstallationId
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarriNexAcademy.SecurePlayer.Installation.v1");

    public static string GetOrCreate()
    {
        var folder = StartupDiagnostics.Folder;
        var path = Path.Combine(folder, "installation.bin");
        Directory.CreateDirectory(folder);

        if (File.Exists(path))
        {
            try
            {
                var stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
                if (Guid.TryParseExact(stored, "N", out _)) return stored;
            }
            catch (Exception exception) { StartupDiagnostics.Record("installation-id", exception); }
        }

        var id = Guid.NewGuid().ToString("N");
        var protectedValue = ProtectedData.Protect(Encoding.UTF8.GetBytes(id), Entropy, DataProtectionScope.CurrentUser);
        // Writing to a .tmp file and then moving it over the target keeps a half-written file away
        // from the real path.
        File.WriteAllBytes(path + ".tmp", protectedValue);
        File.Move(path + ".tmp", path, true);
        return id;
    }
}
