/*
 * Builds a deduplicated, size-capped list of files that may be PKCS#11 modules from three sources
 * taken in a fixed order. FindCandidatePaths first takes catalog paths that exist. It then adds
 * modules tied to CSP provider registry entries through FindPkcs11CspDrivers. Last, it searches
 * the install folders of uninstall entries whose display name contains a vendor keyword. A
 * case-insensitive seen set shared by all three phases keeps each full path once, and failures are
 * logged or swallowed per source so the rest of the scan goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SigningAgent.Logging;
using SigningAgent.Vendors;

namespace SigningAgent.Windows;

/// <summary>
/// Collects candidate PKCS#11 module paths on this machine: the vendor
/// catalog's known paths, modules behind installed CSP providers, and
/// *pkcs11*.dll files under vendor install folders.
/// </summary>
public static class Pkcs11RegistryScanner
{
    /// <summary>
    /// Checked only before adding from the second and third sources, so the catalog phase alone can
    /// push the list past 20, after which nothing more is added.
    /// </summary>
    private const int MaxCandidates = 20;

    private const string CspProvidersKey = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider";

    /// <summary>
    /// Existing catalog paths first, then PKCS#11 modules found through the
    /// CSP provider registry (skipping file names already listed), then
    /// *pkcs11*.dll files under the install folders of known vendors.
    /// Stops at <see cref="MaxCandidates"/> once the catalog paths are in.
    /// </summary>
    public static List<string> FindCandidatePaths()
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Catalog paths go in first so they lead the list and are never cut by the cap.
        foreach (var vendor in VendorCatalog.Vendors)
        {
            foreach (var path in vendor.ResolveKnownModulePaths())
            {
                if (File.Exists(path) && seen.Add(path))
                {
                    candidates.Add(path);
                }
            }
        }

        foreach (var dll in FindPkcs11CspDlls())
        {
            if (candidates.Count >= MaxCandidates)
            {
                return candidates;
            }

            // A CSP module is dropped when any listed candidate already has the same file name in
            // any folder, for example a SysWOW64 copy of a DLL whose System32 copy came from the
            // catalog.
            if (!candidates.Any(f =>
                    Path.GetFileName(f).Equals(Path.GetFileName(dll), StringComparison.OrdinalIgnoreCase)) &&
                seen.Add(dll))
            {
                candidates.Add(dll);
            }
        }

        foreach (var installLocation in FindVendorInstallLocations())
        {
            foreach (var dll in ScanForPkcs11Dlls(installLocation))
            {
                // The cap is checked per file, so files from a folder are added only until the
                // list holds 20.
                if (candidates.Count >= MaxCandidates)
                {
                    return candidates;
                }

                if (seen.Add(dll))
                {
                    candidates.Add(dll);
                }
            }
        }

        return candidates;
    }

    private static List<string> FindPkcs11CspDlls()
    {
        // Keeps only the paths, in discovery order, collapsing any that differ only in case.
        return FindPkcs11CspDrivers()
            .Select(d => d.DllPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Every PKCS#11 module referenced by an installed non-Microsoft CSP
    /// provider, in both registry views, paired with the provider name.
    /// A module counts only if it exports C_GetFunctionList.
    /// </summary>
    public static List<(string DllPath, string ProviderName)> FindPkcs11CspDrivers()
    {
        var results = new List<(string DllPath, string ProviderName)>();
        // Each registry view is paired with the folder used to root relative Image Path values
        // read from it: the system folder for the 64-bit view and the x86 system folder for the
        // 32-bit view.
        var registryViews = new[]
        {
            (RegistryView.Registry64, Environment.SystemDirectory),
            (RegistryView.Registry32, Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)),
        };
        foreach (var (registryView, systemDir) in registryViews)
        {
            // A failure in one view is logged, and the other view is still read.
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                using var providersKey = hklm.OpenSubKey(CspProvidersKey);
                if (providersKey is null)
                {
                    continue;
                }

                foreach (var providerName in providersKey.GetSubKeyNames())
                {
                    // Microsoft's own providers are skipped.
                    if (providerName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var providerKey = providersKey.OpenSubKey(providerName);
                    // Providers without a non-blank string Image Path value are skipped.
                    if (providerKey?.GetValue("Image Path") is not string imagePath ||
                        string.IsNullOrWhiteSpace(imagePath))
                    {
                        continue;
                    }

                    // Surrounding spaces and quotes are stripped and environment variables are
                    // expanded, so a quoted "%SystemRoot%\System32\abc.dll" becomes a full path; a
                    // bare file name is then joined to the view's system folder.
                    var cspPath = Environment.ExpandEnvironmentVariables(imagePath.Trim().Trim('"'));
                    if (!Path.IsPathRooted(cspPath))
                    {
                        cspPath = Path.Combine(systemDir, cspPath);
                    }

                    foreach (var path in CspAndPkcs11Sibling(cspPath))
                    {
                        // Only files that exist and export C_GetFunctionList are kept; a path
                        // already found, in either view or under another provider, keeps its first
                        // provider name.
                        if (File.Exists(path) &&
                            PeBitnessReader.HasExport(path, "C_GetFunctionList") &&
                            !results.Any(r => r.DllPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                        {
                            results.Add((path, providerName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error($"[auto-detect] Không đọc được danh sách CSP ({registryView})", ex);
            }
        }
        return results;
    }

    /// <summary>
    /// The CSP DLL itself, then, when its name (with any ".x64" removed)
    /// ends in "_s", the DLL of the same name without that suffix beside it.
    /// </summary>
    private static IEnumerable<string> CspAndPkcs11Sibling(string cspPath)
    {
        // Yielded unconditionally; the caller checks that the file exists and has the export.
        yield return cspPath;

        var directory = Path.GetDirectoryName(cspPath);
        var stem = Path.GetFileNameWithoutExtension(cspPath);
        if (directory is null)
        {
            yield break;
        }

        // Example: C:\x\abc_s.x64.dll has the stem "abc_s.x64", which is trimmed to "abc_s", so
        // C:\x\abc.dll is also yielded; C:\x\abc.dll on its own yields only itself.
        if (stem.EndsWith(".x64", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^4];
        }

        if (stem.EndsWith("_s", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(directory, stem[..^2] + ".dll");
        }
    }

    private static readonly string[] UninstallRegistryPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    /// <summary>
    /// Matched as case-insensitive substrings of DisplayName, so a short keyword such as "hilo"
    /// matches any product whose name contains it.
    /// </summary>
    private static readonly string[] VendorNameKeywords =
    [
        "vnpt", "viettel-ca", "viettel ca", "fpt-ca", "fpt.ca", "fpt ca",
        "bkav", "safeca", "newca", "nacencomm", "fastca", "i-ca", "easyca",
        "safenet", "etoken", "e-token", "gemalto", "thales",
        "misa esign", "misa token", "mobifone", "mobica", "cmc-ca", "cmcca",
        "eca token", "efyca", "efy-ca", "hilo", "lcs-ca", "vinca",
        "nc-ca", "ncca", "newtel", "safe-ca", "vina-ca", "vinaca",
        "smartsign", "trustca", "visnam", "vnpay", "winca"
    ];

    private static List<string> FindVendorInstallLocations()
    {
        var locations = new List<string>();
        foreach (var path in UninstallRegistryPaths)
        {
            try
            {
                // Both the plain and WOW6432Node paths are read. A location found under both
                // appears twice in the result, and the seen set in FindCandidatePaths then keeps
                // each of its files once.
                using var uninstallKey = Registry.LocalMachine.OpenSubKey(path);
                if (uninstallKey is null)
                {
                    continue;
                }

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var appKey = uninstallKey.OpenSubKey(subKeyName);
                    if (appKey is null)
                    {
                        continue;
                    }

                    if (appKey.GetValue("DisplayName") is not string displayName ||
                        !VendorNameKeywords.Any(k => displayName.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Entries whose InstallLocation is missing, blank or no longer on disk are
                    // skipped.
                    if (appKey.GetValue("InstallLocation") is string installLocation &&
                        !string.IsNullOrWhiteSpace(installLocation) &&
                        Directory.Exists(installLocation))
                    {
                        locations.Add(installLocation);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error($"[auto-detect] Không đọc được registry '{path}'", ex);
            }
        }
        return locations;
    }

    private static List<string> ScanForPkcs11Dlls(string installLocation)
    {
        // Only the install folder and its direct subfolders are searched, one level deep.
        var searchRoots = new List<string> { installLocation };
        try
        {
            // If the subfolders can't be listed, the install folder itself is still searched.
            searchRoots.AddRange(Directory.EnumerateDirectories(installLocation));
        }
        catch
        {
        }

        var results = new List<string>();
        foreach (var root in searchRoots)
        {
            try
            {
                // Files are matched by name pattern only; nothing here checks that they are PE
                // files or export PKCS#11 entry points.
                results.AddRange(Directory.GetFiles(root, "*pkcs11*.dll", SearchOption.TopDirectoryOnly));
            }
            catch
            {
            }
        }
        return results;
    }
}
