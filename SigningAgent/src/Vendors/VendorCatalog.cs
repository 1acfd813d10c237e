/*
 * Holds a fixed table of known token vendors plus a separate catch-all entry. Each vendor is a
 * VendorProfile built from an id, a display name, an optional download page and an optional list
 * of module paths written with a %SystemRoot% placeholder. Callers walk Vendors for module paths
 * and turn a stored id back into a profile through FindById.
 */
using System.Linq;

namespace SigningAgent.Vendors;

/// <summary>
/// Known token vendors with their download pages and PKCS#11 driver paths.
/// FindById maps "other" to the catch-all entry.
/// </summary>
public static class VendorCatalog
{
    /// <summary>
    /// Kept out of the Vendors array, so code that walks Vendors, such as the candidate path scan,
    /// never sees it; FindById reaches it through its own check. It has no download page and no
    /// module paths.
    /// </summary>
    public static readonly VendorProfile Other = new(
        "other",
        "Khác (không có trong danh sách)",
        null,
        null);

    /// <summary>
    /// Order matters to callers that walk the array: the candidate scan lists existing paths vendor
    /// by vendor and, within a vendor, in the order given here. Ids must stay unique, since
    /// FindById returns the first match. One module file can appear under two vendors, as
    /// eTPKCS11.dll does, and the candidate scan's case-insensitive seen set lists it once.
    /// </summary>
    public static readonly VendorProfile[] Vendors =
    [
        new("vnpt-ca",        "VNPT-CA",          "https://vnpt-ca.vn/download-page",
            ["%SystemRoot%\\System32\\vnptca_p11_v8.dll", "%SystemRoot%\\System32\\vnpt-ca_cl_v1.dll", "%SystemRoot%\\System32\\eTPKCS11.dll"]),
        new("viettel-ca",     "Viettel-CA",       "https://viettel-ca.vn/tai-ve",
            ["%SystemRoot%\\System32\\viettel-ca.dll", "%SystemRoot%\\System32\\viettel-ca_v1.dll", "%SystemRoot%\\System32\\viettel-ca_v2.dll", "%SystemRoot%\\System32\\viettel-ca_v6.dll"]),
        new("fpt-ca",         "FPT-CA (FPT.CA)",  "https://fpt-ca.net/download.html",
            ["%SystemRoot%\\System32\\fptca_v4.dll", "%SystemRoot%\\System32\\fptca_v3.dll"]),
        new("bkav-ca",        "Bkav-CA (SafeCA)", "https://bkavca.vn/vi/tai-ve", null),
        new("misa-ca",        "MISA-CA (MISA eSign)", "https://esign.misa.vn/download/", null),
        new("mobifone-ca",    "MobiFone-CA (MobiCA)", "https://mobica.vn/download/", null),
        new("ca2-nacencomm",  "CA2 (Nacencomm)",  "https://cavn.vn/", null),
        new("fastca",         "FastCA",           "https://fastca.vn/ho-tro/thu-vien-pkcs11", null),
        new("newca",          "NewCA (token FastCA)", "https://newca.vn/download/", null),
        new("i-ca",           "I-CA",             "https://i-ca.vn/tai-ve",
            ["%SystemRoot%\\System32\\ica_csp11_v1.dll"]),
        new("easyca",         "EasyCA",           "https://easyca.vn/tai-ve/",
            ["%SystemRoot%\\System32\\easyca_csp11_v1.dll"]),
        new("cmc-ca",         "CMC-CA",           null, null),
        new("eca",            "ECA (Thái Sơn)",   "https://eca.com.vn/tai-phan-mem",
            ["%SystemRoot%\\System32\\eca_csp11_v1.dll"]),
        new("efy-ca",         "EFY-CA",           "https://efyca.vn/page/thu-vien-ho-tro",
            ["%SystemRoot%\\System32\\efyca_p11_v1.dll"]),
        new("hilo-ca",        "Hilo-CA",          "https://hilo.com.vn/", null),
        new("lcs-ca",         "LCS-CA",           "https://vinca.vn/phan-mem-ho-tro/",
            ["%SystemRoot%\\System32\\LCS-CAv1.0.dll"]),
        new("matbao-ca",      "Mắt Bão CA",       "https://www.matbao.net/", null),
        new("nc-ca",          "NC-CA",            "https://www.ncca.vn/tai-ve.html",
            ["%SystemRoot%\\System32\\ncca_csp11_v1.dll"]),
        new("newtel-ca",      "NewTel-CA",        "https://newtel-ca.vn/download",
            ["%SystemRoot%\\System32\\nca_v6.dll"]),
        new("safe-ca",        "Safe-CA",          "https://www.safecert.com.vn/tai-ve",
            ["%SystemRoot%\\System32\\Safe-ca_v2.dll", "%SystemRoot%\\System32\\Safe-ca.dll"]),
        new("smartsign",      "SmartSign (VINA-CA)", "https://smartsign.com.vn/ho-tro/tien-ich/",
            ["%SystemRoot%\\System32\\Vina-CAv6.dll", "%SystemRoot%\\System32\\Vina-CAv5.dll", "%SystemRoot%\\System32\\Vina-CAv4.dll", "%SystemRoot%\\System32\\Vina-CAv3.dll"]),
        new("trustca",        "TrustCA (SAVIS)",  "https://trustca.vn/tai-ve/",
            ["%SystemRoot%\\System32\\trustca_csp11_v1.dll"]),
        new("visnam-ca",      "Visnam-CA",        "https://visnam.com/", null),
        new("vnpay-ca",       "VNPAY-CA",         "https://vnpayca.vn/", null),
        new("winca",          "WinCA",            "https://wgroup.vn/",
            ["%SystemRoot%\\System32\\winca_csp11_v1.dll"]),
        new("safenet-etoken", "SafeNet / Thales eToken", "https://support.globalsign.com/digital-certificates/manage-safeNet-eToken/safenet-drivers",
            ["%SystemRoot%\\System32\\eTPKCS11.dll"])
    ];

    /// <summary>
    /// The comparison is exact and case-sensitive, so "VNPT-CA" finds nothing while "vnpt-ca" finds
    /// its entry.
    /// </summary>
    public static VendorProfile? FindById(string? vendorId)
    {
        // A null id returns null.
        if (vendorId is null)
        {
            return null;
        }
        if (vendorId == Other.VendorId)
        {
            return Other;
        }
        // An unknown id returns null rather than Other; only the literal "other" id maps to the
        // catch-all entry.
        return Vendors.FirstOrDefault(v => v.VendorId == vendorId);
    }
}

/// <summary>
/// A located PKCS#11 module with the vendor it was attributed to.
/// </summary>
public record LocatedModule(string VendorId, string VendorDisplayName, string ModulePath);
