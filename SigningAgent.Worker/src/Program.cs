/*
 * Runs as a PKCS#11 worker that reads one JSON request per stdin line and writes one JSON line per
 * handled request to stdout, until stdin ends. The first request's modulePath loads the driver
 * library, and later requests naming another module are refused, so one process serves one driver.
 * "list" reports the parseable certificates on every slot with a token present. "sign" logs in to
 * one slot, finds the private key with the matching CKA_ID and signs. Failures become error lines
 * through WriteError and WorkerException without ending the loop, except a driver that cannot be
 * loaded, which exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

internal class Program
{
    // A single loaded PKCS#11 library is reused across all requests read from stdin.
    // Each request opens/closes its own session and logs in only when it needs to.
    private static int Main(string[] args)
    {
        Pkcs11InteropFactories factories = new();
        // Stays null until the first request that carries a modulePath; loadedModulePath keeps
        // that path for comparison with later requests.
        IPkcs11Library? lib = null;
        string? loadedModulePath = null;
        try
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Blank lines are skipped without writing any response line.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                JsonNode? request;
                try
                {
                    request = JsonNode.Parse(line);
                }
                catch (Exception ex)
                {
                    // A malformed line gets one error line (with no errorType) and the loop reads
                    // the next line.
                    WriteError("Yêu cầu JSON không hợp lệ: " + ex.Message);
                    continue;
                }

                string? operation = request?["operation"]?.GetValue<string>();
                string? modulePath = request?["modulePath"]?.GetValue<string>();
                // The module path is checked before any operation, so the library is loaded from
                // the first request that names one, whatever its operation.
                if (string.IsNullOrEmpty(modulePath))
                {
                    WriteError("Thiếu modulePath.");
                    continue;
                }

                if (lib == null)
                {
                    try
                    {
                        lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                            factories, modulePath, AppType.MultiThreaded);
                        loadedModulePath = modulePath;
                    }
                    catch (Exception ex)
                    {
                        WriteError("Không load được driver: " + ex.Message);
                        // Ends the process after the error line; the finally block still runs with
                        // lib null.
                        return 1;
                    }
                }
                else if (!string.Equals(modulePath, loadedModulePath, StringComparison.OrdinalIgnoreCase))
                {
                    WriteError($"Worker này đang dùng driver '{loadedModulePath}', không phải '{modulePath}'.");
                    continue;
                }

                try
                {
                    switch (operation)
                    {
                        case "list":
                            ListCertificates(lib);
                            break;
                        case "sign":
                            // request cannot be null here, because modulePath was read from it.
                            SignData(lib, factories, request!);
                            break;
                        default:
                            WriteError("Không hỗ trợ operation: " + operation);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A WorkerException carries its own errorType; any other exception is reported
                    // as "Unknown".
                    WriteError(ex.Message, ErrorTypeOf(ex));
                }
            }
        }
        finally
        {
            // Disposal errors are swallowed, so the exit code stays 0.
            try { lib?.Dispose(); }
            catch { }
        }

        return 0;
    }

    internal static void ListCertificates(IPkcs11Library lib)
    {
        // Entries from all slots are written together as one line at the end; no usable
        // certificate gives {"certificates":[]}.
        JsonArray certificates = [];

        foreach (ISlot slot in SafeGetSlots(lib))
        {
            ITokenInfo tokenInfo;
            ISession openedSession;
            // A slot whose token info or session cannot be read is skipped without an error line.
            try
            {
                tokenInfo = slot.GetTokenInfo();
                openedSession = slot.OpenSession(SessionType.ReadOnly);
            }
            catch
            {
                continue;
            }

            using ISession session = openedSession;

            foreach (IObjectHandle certObject in FindObjectsByClass(session, CKO.CKO_CERTIFICATE))
            {
                // The values come back in the order asked for, which the indices 0, 1 and 2 below
                // rely on.
                List<IObjectAttribute> attrs = session.GetAttributeValue(certObject, [
                    CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_VALUE,
                ]);

                byte[] ckaId = attrs[0].GetValueAsByteArray();
                // A label that cannot be read as a string falls back to the token label.
                string label = GetLabel(attrs[1]) ?? tokenInfo.Label;
                byte[] certificateDer = attrs[2].GetValueAsByteArray();

                X509Certificate2 cert;
                try
                {
                    cert = new X509Certificate2(certificateDer);
                }
                catch
                {
                    // Objects whose DER bytes do not parse as a certificate are left out.
                    continue;
                }

                // slotId is written as a decimal string and ckaId as Base64; SignData parses both
                // back in the same form.
                certificates.Add(new JsonObject
                {
                    ["slotId"] = slot.SlotId.ToString(),
                    ["ckaId"] = Convert.ToBase64String(ckaId),
                    ["tokenLabel"] = tokenInfo.Label,
                    ["label"] = label,
                    ["certificateBase64"] = Convert.ToBase64String(certificateDer),
                    ["subjectDn"] = cert.Subject,
                    ["issuerDn"] = cert.Issuer,
                    ["serialNumber"] = cert.SerialNumber,
                    ["validFrom"] = cert.NotBefore.ToString("yyyy-MM-dd"),
                    ["validTo"] = cert.NotAfter.ToString("yyyy-MM-dd"),
                });
            }
        }

        Console.WriteLine(new JsonObject { ["certificates"] = certificates }.ToJsonString());
    }

    internal static void SignData(IPkcs11Library lib, Pkcs11InteropFactories factories, JsonNode req)
    {
        // Missing fields raise a WorkerException of type "Unknown", which Main writes as one error
        // line.
        string slotIdText = req["slotId"]?.GetValue<string>()
            ?? throw new WorkerException("Unknown", "Thiếu slotId.");
        string ckaIdBase64 = req["ckaId"]?.GetValue<string>()
            ?? throw new WorkerException("Unknown", "Thiếu ckaId.");
        string? pin = req["pin"]?.GetValue<string>();
        string dataToSignBase64 = req["dataToSignBase64"]?.GetValue<string>()
            ?? throw new WorkerException("Unknown", "Thiếu dataToSignBase64.");
        // The name is only checked later by MapSignMechanism.
        string digestAlgorithm = req["digestAlgorithm"]?.GetValue<string>() ?? "SHA256";

        if (!ulong.TryParse(slotIdText, out ulong slotId))
        {
            throw new WorkerException("Unknown", "slotId không hợp lệ.");
        }

        // Invalid Base64 throws a FormatException, reported by Main with type "Unknown".
        byte[] ckaId = Convert.FromBase64String(ckaIdBase64);
        byte[] dataToSign = Convert.FromBase64String(dataToSignBase64);

        // Only slots with a token present are listed, so an unplugged token gives
        // TokenNotAvailable rather than a driver error.
        ISlot? slot = SafeGetSlots(lib).FirstOrDefault(s => s.SlotId == slotId)
            ?? throw new WorkerException(
                "TokenNotAvailable",
                "Không tìm thấy USB Token — vui lòng kiểm tra token đã được cắm vào máy.");

        using ISession session = slot.OpenSession(SessionType.ReadWrite);
        // An empty PIN is reported with the same type as a wrong one, after the session is opened.
        if (string.IsNullOrEmpty(pin))
        {
            throw new WorkerException("PinRejected", "Thiếu mã PIN.");
        }

        byte[] signature;
        try
        {
            // Every login failure is mapped to PinRejected, whatever the driver's reason.
            session.Login(CKU.CKU_USER, pin);
        }
        catch (Exception ex)
        {
            throw new WorkerException("PinRejected", "Sai mã PIN hoặc không đăng nhập được: " + ex.Message);
        }

        try
        {
            // All private keys are listed first and then matched by CKA_ID; a key whose ID differs
            // in any byte is not used.
            IObjectHandle? privateKey = FindObjectsByClass(session, CKO.CKO_PRIVATE_KEY)
                .FirstOrDefault(obj => MatchesCkaId(session, obj, ckaId))
                ?? throw new WorkerException("Signing", "Không tìm thấy khóa bí mật tương ứng trên USB Token.");

            // An unsupported digest throws here, inside the try, so the finally still logs out.
            IMechanism signMechanism = factories.MechanismFactory.Create(MapSignMechanism(digestAlgorithm));
            try
            {
                // The chosen mechanism (CKM_SHA256_RSA_PKCS and siblings) makes the token
                // digest the raw DataToSign bytes itself before signing.
                signature = session.Sign(signMechanism, privateKey, dataToSign);
            }
            catch (Exception ex)
            {
                throw new WorkerException("Signing", "USB Token từ chối ký: " + ex.Message);
            }
        }
        finally
        {
            // A logout failure is ignored, so a signature already made is still written; the
            // session itself is closed by using.
            try
            {
                session.Logout();
            }
            catch
            {
            }
        }

        Console.WriteLine(
            new JsonObject { ["signatureValueBase64"] = Convert.ToBase64String(signature) }.ToJsonString());
    }

    /// <summary>
    /// A driver failure while listing slots yields an empty sequence, so "list" returns no
    /// certificates and "sign" reports TokenNotAvailable.
    /// </summary>
    internal static IEnumerable<ISlot> SafeGetSlots(IPkcs11Library lib)
    {
        try
        {
            return lib.GetSlotList(SlotsType.WithTokenPresent);
        }
        catch
        {
            return [];
        }
    }

    internal static List<IObjectHandle> FindObjectsByClass(ISession session, CKO objectClass)
    {
        var template = new List<IObjectAttribute>
        {
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass),
        };

        // Every FindObjectsInit is paired with FindObjectsFinal in the finally, even if
        // FindObjects throws.
        session.FindObjectsInit(template);
        try
        {
            var results = new List<IObjectHandle>();
            while (true)
            {
                List<IObjectHandle> batch = session.FindObjects(BatchSize).ToList();
                results.AddRange(batch);

                // A short batch ends the search: 130 objects give batches of 64, 64 and 2; exactly
                // 128 give 64, 64 and then an empty batch.
                if (batch.Count < BatchSize)
                {
                    break;
                }
            }

            return results;
        }
        finally
        {
            session.FindObjectsFinal();
        }
    }

    internal static bool MatchesCkaId(ISession session, IObjectHandle handle, byte[] expectedCkaId)
    {
        byte[]? actual = session.GetAttributeValue(handle, [CKA.CKA_ID])[0].GetValueAsByteArray();
        // A missing CKA_ID never matches; otherwise every byte must be equal.
        return actual != null && actual.SequenceEqual(expectedCkaId);
    }

    internal static string? GetLabel(IObjectAttribute attr)
    {
        try
        {
            // A value that cannot be read as a string gives null, which the caller replaces with
            // the token label.
            return attr.GetValueAsString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Upper-casing first means "sha384" selects the same mechanism as "SHA384"; other names throw
    /// with type "Signing".
    /// </summary>
    internal static CKM MapSignMechanism(string digestAlgorithm) => digestAlgorithm.ToUpperInvariant() switch
    {
        // CKM_SHA256_RSA_PKCS and siblings: the token itself digests the raw input bytes first.
        "SHA256" => CKM.CKM_SHA256_RSA_PKCS,
        "SHA384" => CKM.CKM_SHA384_RSA_PKCS,
        "SHA512" => CKM.CKM_SHA512_RSA_PKCS,
        _ => throw new WorkerException("Signing", "Thuật toán băm không được hỗ trợ: " + digestAlgorithm),
    };

    internal const int BatchSize = 64;

    /// <summary>
    /// errorType is omitted when null, so only "error" appears in the line.
    /// </summary>
    internal static void WriteError(string message, string? errorType = null)
    {
        var response = new JsonObject { ["error"] = message };
        if (errorType != null)
        {
            response["errorType"] = errorType;
        }

        Console.WriteLine(response.ToJsonString());
    }

    internal static string ErrorTypeOf(Exception ex) => ex is WorkerException we ? we.ErrorType : "Unknown";
}

/// <summary>
/// Carries the errorType string that Main writes beside the message.
/// </summary>
internal sealed class WorkerException : Exception
{
    public WorkerException(string errorType, string message) : base(message)
    {
        ErrorType = errorType;
    }

    public string ErrorType { get; }
}
