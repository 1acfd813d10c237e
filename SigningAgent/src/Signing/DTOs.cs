/*
 * Defines the data passed to and from the signing agent: certificate descriptions with fixed JSON
 * names, the payloads for a sign request and its response, a health reply, exceptions for a
 * missing token and a failed signing, and small records for agent status and driver probe results.
 */
using System.Text.Json.Serialization;

namespace SigningAgent.Signing;

public class CertificateInfo
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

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

public class SignRequestDto
{
    /// <summary>
    /// No JsonPropertyName attributes here, so the JSON names come from the serializer options in
    /// use.
    /// </summary>
    public required string CertificateId { get; init; }
    public required string DataToSignBase64 { get; init; }
    /// <summary>
    /// A request that leaves out DigestAlgorithm keeps SHA256.
    /// </summary>
    public string DigestAlgorithm { get; init; } = "SHA256";
}

public class SignResponseDto
{
    public required string SignatureValueBase64 { get; init; }
}

public class HealthResponseDto
{
    /// <summary>
    /// Both values are initializer defaults, so a bare new HealthResponseDto() reports Ok true and
    /// version 0.1.0.
    /// </summary>
    public bool Ok { get; init; } = true;
    public string Version { get; init; } = "0.1.0";
}

/// <summary>
/// Thrown when no usable token is reachable.
/// </summary>
public class TokenNotAvailableException : Exception
{
    public TokenNotAvailableException(string message) : base(message) { }
}

/// <summary>
/// Thrown when signing fails.
/// </summary>
public class SigningException : Exception
{
    public SigningException(string message) : base(message) { }
}

/// <summary>
/// Status reported by the agent.
/// </summary>
public record AgentStatus(AgentStatusKind Kind, string Message);

public record DriverProbeResult(bool Loaded, int CertificateCount, string Message);
