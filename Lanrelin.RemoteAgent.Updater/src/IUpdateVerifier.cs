/*
 * Contract for checking whether the package file at a path is trusted.
 */
namespace Lanrelin.RemoteAgent.Updater;

public interface IUpdateVerifier
{
    bool IsTrusted(string packagePath);
}
