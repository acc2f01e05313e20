using System.Security.Cryptography.X509Certificates;

namespace Lanrelin.RemoteAgent.Updater;

public sealed class AuthenticodeUpdateVerifier : IUpdateVerifier
{
    public bool IsTrusted(string packagePath)
    {
        // Non-Windows hosts and missing files are never trusted.
        if (!OperatingSystem.IsWindows() || !File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(packagePath));
            using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.Online } };
            // The chain must build with online revocation checking, and the signer subject must
            // contain "Lanrelin" in any case; either failing rejects the package.
            return chain.Build(certificate) && certificate.Subject.Contains("Lanrelin", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException)
        {
            return false;
        }
    }
}
