using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GarriNex.SecurePlayer.Security;

/// <summary>Vérifie la signature Authenticode d'un exécutable téléchargé avant qu'on le lance :
/// le certificat seul se recopie dans un autre fichier, seule Windows sait dire si la signature
/// couvre encore les octets du fichier.</summary>
internal static class Authenticode
{
    private const int WtdUiNone = 2;
    private const int WtdChoiceFile = 1;
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo { public int Size; public nint Path, Handle, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public nint PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice; public nint File;
        public int StateAction; public nint StateData, UrlReference;
        public int ProviderFlags, UiContext; public nint SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>Vrai quand la signature couvre le fichier tel qu'il est et que sa chaîne est
    /// reconnue ; un fichier non signé, modifié depuis ou illisible donne faux.</summary>
    internal static bool IsIntact(string path)
    {
        var name = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = name }, file, false);
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = WtdUiNone, UnionChoice = WtdChoiceFile, File = file };
            var action = GenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally { Marshal.FreeHGlobal(file); Marshal.FreeHGlobal(name); }
    }

    /// <summary>Sujet du certificat dont la signature intacte couvre le fichier, ou <c>null</c>.</summary>
    internal static string? Publisher(string? path)
    {
        try
        {
            if (path is null || !IsIntact(path)) return null;
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            return certificate.Subject;
        }
        catch { return null; }
    }
}
