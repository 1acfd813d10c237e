/*
 * Data contracts the agent exchanges as JSON: details of certificates found on a PKCS#11 token,
 * sign requests and responses, and a health reply. It also defines two exception types, one for an
 * unavailable token and one for a failed signing. With System.Text.Json, a missing required
 * property makes deserialization fail.
 */
using System.Text.Json.Serialization;

namespace SigningAgent.Signing;

/// <summary>Information about a detected certificate on a PKCS#11 token.</summary>
public class CertificateInfo
{
    /// <summary>Certificate identifier.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>Display label.</summary>
    [JsonPropertyName("label")]
    public required string Label { get; init; }

    [JsonPropertyName("certificateBase64")]
    public required string CertificateBase64 { get; init; }

    [JsonPropertyName("subjectDn")]
    public required string SubjectDn { get; init; }

    [JsonPropertyName("issuerDn")]
    public required string IssuerDn { get; init; }

    [JsonPropertyName("serialNumber")]
    public required string SerialNumber { get; init; }

    [JsonPropertyName("validFrom")]
    public required string ValidFrom { get; init; }

    [JsonPropertyName("validTo")]
    public required string ValidTo { get; init; }
}

/// <summary>Request to sign data.</summary>
public class SignRequestDto
{
    /// <summary>
    /// These properties carry no JsonPropertyName, so their wire names follow the serializer's
    /// naming policy.
    /// </summary>
    public required string CertificateId { get; init; }
    public required string DataToSignBase64 { get; init; }
    /// <summary>
    /// This default applies when a request omits the field. Nothing here limits it to known
    /// algorithm names.
    /// </summary>
    public string DigestAlgorithm { get; init; } = "SHA256";
}

/// <summary>Response carrying the signature value.</summary>
public class SignResponseDto
{
    public required string SignatureValueBase64 { get; init; }
}

/// <summary>Health check response.</summary>
public class HealthResponseDto
{
    public bool Ok { get; init; } = true;
    /// <summary>
    /// This is a fixed literal, not a value read from the assembly.
    /// </summary>
    public string Version { get; init; } = "0.1.0";
}

public class TokenNotAvailableException : Exception
{
    public TokenNotAvailableException(string message) : base(message) { }
}

public class SigningException : Exception
{
    public SigningException(string message) : base(message) { }
}
