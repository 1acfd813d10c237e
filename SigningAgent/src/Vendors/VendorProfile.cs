namespace SigningAgent.Vendors;

/// <summary>
/// Description of a known smart-card vendor and the locations listed in
/// <see cref="KnownModulePaths"/> where its module is usually installed.
/// </summary>
public record VendorProfile(
    string VendorId,
    string DisplayName,
    string? DownloadUrl = null,
    string[]? KnownModulePaths = null)
{
    /// <summary>
    /// Returns <see cref="KnownModulePaths"/> with environment variables
    /// (e.g. <c>%SystemRoot%</c>) already resolved.
    /// </summary>
    public string[] ResolveKnownModulePaths()
    {
        // A null KnownModulePaths yields an empty array, and variables that are not defined stay
        // in the path unexpanded.
        return KnownModulePaths?
            .Select(Environment.ExpandEnvironmentVariables)
            .ToArray() ?? [];
    }
}
