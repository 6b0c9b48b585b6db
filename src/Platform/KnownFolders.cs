using System.IO;
using System.Runtime.InteropServices;

namespace GarriNex.SecurePlayer.Platform;

internal static class KnownFolders
{
    /// <summary>
    /// This ID is passed to SHGetKnownFolderPath to look up the Downloads folder.
    /// </summary>
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    /// <summary>Le dossier Téléchargements réellement utilisé, qui n'est pas toujours
    /// <c>%USERPROFILE%\Downloads</c> : il peut avoir été déplacé. Repli sur la voie commune si
    /// l'appel système échoue.</summary>
    internal static string Downloads
    {
        get
        {
            try
            {
                if (SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out var pointer) == 0)
                {
                    try
                    {
                        // The shell allocates this string, so it is freed in the finally whether
                        // or not it is usable.
                        var path = Marshal.PtrToStringUni(pointer);
                        if (!string.IsNullOrWhiteSpace(path)) return path;
                    }
                    finally { Marshal.FreeCoTaskMem(pointer); }
                }
            }
            catch { }
            // This path is built without checking that the folder exists.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
