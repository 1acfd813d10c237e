namespace SigningAgent.Vendors;

/// <summary>
/// Locates PKCS#11 DLL modules from user-configured paths.
/// </summary>
public static class Pkcs11ModuleLocator
{
    /// <summary>
    /// Collect the configured PKCS#11 DLLs that exist on disk.
    /// Paths are deduplicated case-insensitively.
    /// </summary>
    public static List<LocatedModule> FindAll(string[] extraModulePaths)
    {
        // Order of results follows the configured order; an empty array yields an empty list,
        // never null.
        var results = new List<LocatedModule>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // User-configured overrides
        foreach (var path in extraModulePaths)
        {
            // Add runs first, so a path that does not exist is still recorded as seen and a later
            // duplicate spelling of it is skipped without another disk check.
            if (seen.Add(path) && File.Exists(path))
            {
                results.Add(new LocatedModule("custom", "Custom (configured)", path));
            }
        }

        return results;
    }
}
