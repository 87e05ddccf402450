using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Harbor.Updates;

/// <summary>
/// Checks a downloaded installer's Authenticode signature with Windows and that it was signed with
/// our release certificate.
/// </summary>
internal static class InstallerTrust
{
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvSignerFromChain(nint provData, int signer,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, int counterSignerIndex);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, int cert);

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    const int WTD_UI_NONE = 2;
    const int WTD_REVOKE_WHOLECHAIN = 1;
    const int WTD_CHOICE_FILE = 1;
    const int WTD_STATEACTION_VERIFY = 1;
    const int WTD_STATEACTION_CLOSE = 2;

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> unless Windows trusts the file's signature, revocation
    /// checked along the whole chain, and the signing certificate's SHA-256 is <paramref name="signerSha256"/>.
    /// </summary>
    public static void Verify(string path, string signerSha256)
    {
        nint name = Marshal.StringToHGlobalUni(Path.GetFullPath(path));
        nint file = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = name },
            file, false);
        var data = new WINTRUST_DATA
        {
            cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = file,
            dwStateAction = WTD_STATEACTION_VERIFY,
        };
        Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            int result = WinVerifyTrust(0, ref action, ref data);
            if (result != 0)
                throw new InvalidDataException($"Windows does not trust the update installer's signature (0x{result:X8}).");

            // The certificate comes from the signature WinVerifyTrust has just checked, kept in its
            // state until the close below, rather than from a second reading of the file.
            nint signer = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.hWVTStateData), 0, false, 0);
            nint cert = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
            if (cert == 0) throw new InvalidDataException("The update installer has no signing certificate.");
            // CRYPT_PROVIDER_CERT starts with its size (a DWORD), then the CERT_CONTEXT pointer at
            // pointer alignment.
            using var certificate = new X509Certificate2(Marshal.ReadIntPtr(cert, nint.Size));
            if (!certificate.GetCertHashString(HashAlgorithmName.SHA256).Equals(signerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update installer is not signed with the release certificate.");
        }
        finally
        {
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(0, ref action, ref data);
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }
}
