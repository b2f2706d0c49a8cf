/*
 * String constants naming two client manifest policies.
 */
namespace Cylerel.UniversalLauncher.Models;
public static class ClientManifestPolicies
{
    public const string Immutable = "Immutable";
    public const string LauncherManaged = "LauncherManaged";
}
