/*
 * Fixed list of known PKCS#11 token vendors. Each entry has an identifier, a display name and an
 * optional download page.
 */
namespace SigningAgent.Vendors;

public static class VendorCatalog
{
    /// <summary>
    /// Each identifier here is distinct. The "custom" id that the locator gives to configured
    /// modules has no entry.
    /// </summary>
    public static readonly VendorProfile[] Vendors =
    [
        new("vnpt-ca",      "VNPT-CA",           "https://vnpt-ca.vn/download-page"),
        new("viettel-ca",   "Viettel-CA",        "https://viettel-ca.vn/tai-ve"),
        new("fpt-ca",       "FPT-CA (FPT.CA)",   "https://fpt-ca.net/download.html"),
        new("bkav-ca",      "Bkav-CA (SafeCA)",  "https://bkavca.vn/vi/tai-ve"),
        new("newca",        "NewCA / CA2 (Nacencomm)", "https://newca.vn/download/"),
        new("fastca",       "FastCA",            "https://fastca.vn/ho-tro/thu-vien-pkcs11"),
        new("safenet-etoken","SafeNet / Thales eToken", "https://support.globalsign.com/digital-certificates/manage-safeNet-eToken/safenet-drivers"),
    ];
}

/// <summary>
/// The download page is null when it is left out.
/// </summary>
public record VendorProfile(string VendorId, string DisplayName, string? DownloadUrl = null);
