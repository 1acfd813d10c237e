namespace SigningAgent.Vendors;

/// <summary>A PKCS#11 module found on disk, with the vendor it belongs to.</summary>
public record LocatedModule(string VendorId, string VendorDisplayName, string ModulePath);
