using System;
using System.Collections.Generic;
using System.IO;

namespace SigningAgent.Vendors;

/// <summary>
/// Locates PKCS#11 modules to try for signing.
/// </summary>
public static class Pkcs11ModuleLocator
{
    /// <summary>
    /// Every configured module path that exists on disk, once each
    /// (case-insensitive), reported as a custom module.
    /// </summary>
    public static List<LocatedModule> FindAll(string[] extraModulePaths)
    {
        var results = new List<LocatedModule>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Paths the user configured explicitly.
        foreach (var configuredPath in extraModulePaths)
        {
            // Repeats are dropped before the existence check, keeping the first occurrence and the
            // input order. Paths that differ only in case count as repeats.
            if (!seenPaths.Add(configuredPath))
            {
                continue;
            }

            if (File.Exists(configuredPath))
            {
                // Every configured module is attributed to "custom", whatever vendor actually
                // ships it.
                results.Add(new LocatedModule("custom", "Custom (configured)", configuredPath));
            }
        }

        return results;
    }
}
