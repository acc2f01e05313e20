/*
 * Decides whether an update package is trusted, on Windows only. WinVerifyTrust must accept the
 * file's Authenticode signature, the signer certificate's chain must build with online revocation
 * checking, and the signer's simple name must match. IsTrusted runs these checks and turns
 * cryptographic or IO failures into false, while NativeMethods holds the interop.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lanrelin.RemoteAgent.Updater;

public sealed class AuthenticodeUpdateVerifier : IUpdateVerifier
{
    public bool IsTrusted(string packagePath)
    {
        // WinVerifyTrust exists only on Windows, so any other OS is rejected up front, as is a
        // missing path.
        if (!OperatingSystem.IsWindows() || !File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            // An unsigned file makes CreateFromSignedFile throw CryptographicException, which the
            // catch below maps to false.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(packagePath));
            using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.Online } };
            // The signature must match the file's content, the chain must build with online
            // revocation checking, and the signer's name must be "Lanrelin" in any case; any of
            // them failing rejects the package.
            return NativeMethods.HasValidSignature(packagePath) && chain.Build(certificate) && string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "Lanrelin", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException)
        {
            // Exception types other than these two are not caught and reach the caller.
            return false;
        }
    }

    static class NativeMethods
    {
        /// <summary>
        /// WinVerifyTrust checks the file's Authenticode signature against its content, with no UI.
        /// </summary>
        internal static bool HasValidSignature(string path)
        {
            var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
            // WinTrustData can only point at the file info, so the struct is copied into unmanaged
            // memory, with its path marshaled as a native string.
            var filePointer = Marshal.AllocHGlobal(file.Size);
            try
            {
                Marshal.StructureToPtr(file, filePointer, false);
                // WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1.
                var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = filePointer };
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Only a zero status counts as valid, and any error code rejects.
                return WinVerifyTrust(0, ref action, ref data) == 0;
            }
            finally
            {
                // This frees the native path string that StructureToPtr allocated before the block
                // itself is released, and the finally block runs even if the call throws.
                Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
                Marshal.FreeHGlobal(filePointer);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo { public int Size; public string FilePath; public nint File; public nint KnownSubject; }

        /// <summary>
        /// The field order and widths must mirror the native WINTRUST_DATA layout, because Size
        /// tells the API which layout to expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData { public int Size; public nint PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice; public nint File; public int StateAction; public nint StateData, UrlReference; public int ProviderFlags, UiContext; public nint SignatureSettings; }
    }
}
