/*
 * Produces a display name for a driver DLL path by trying sources in order: a vendor catalog match
 * by file name, the provider name from the registry driver scan, the file's version info, and
 * finally the bare file name. The registry and version-info steps swallow exceptions, so a failure
 * there falls through to the next source.
 */
using System.Diagnostics;
using SigningAgent.Vendors;

namespace SigningAgent.Windows;

public static class DriverDescriber
{
    /// <summary>
    /// Matches by file name only and ignores the directory. When several catalog vendors list a
    /// module with the same name, the one with preferredVendorId wins. Otherwise the first in
    /// catalog order is used.
    /// </summary>
    public static VendorProfile? FindCatalogVendor(string driverPath, string? preferredVendorId = null)
    {
        var fileName = Path.GetFileName(driverPath);
        var candidates = VendorCatalog.Vendors
            .Where(v => v.ResolveKnownModulePaths()
                .Any(p => Path.GetFileName(p).Equals(fileName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return candidates.FirstOrDefault(v => v.VendorId == preferredVendorId) ?? candidates.FirstOrDefault();
    }

    public static string DescribeVendor(string driverPath, string? preferredVendorId = null)
    {
        var catalogMatch = FindCatalogVendor(driverPath, preferredVendorId);
        if (catalogMatch is not null)
        {
            return catalogMatch.DisplayName;
        }

        try
        {
            // Here the full path is compared, ignoring case, unlike the file-name match used
            // against the catalog.
            var registryMatch = Pkcs11RegistryScanner.FindPkcs11CspDrivers()
                .FirstOrDefault(d => d.DllPath.Equals(driverPath, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(registryMatch.ProviderName))
            {
                return registryMatch.ProviderName;
            }
        }
        catch
        {
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(driverPath);
            // The fields are tried in this order, and the first non-blank one is returned trimmed.
            foreach (var candidate in new[] { info.CompanyName, info.ProductName, info.FileDescription })
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate.Trim();
                }
            }
        }
        catch
        {
        }

        return Path.GetFileName(driverPath);
    }
}
