/*
 * Each test runs the built worker executable as a child process, writes one JSON request per line
 * to its standard input and reads one JSON answer per line back, so answer i belongs to request i.
 * Ask starts a fresh process for every call, while List and Sign only build request objects for
 * it. The checks compare listed fields with the shared token's certificates, verify returned
 * signatures with the matching RSA public key under PKCS#1 padding, and confirm that a failing
 * line gets an error answer without stopping the lines after it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace SigningAgent.Tests;

/// <summary>The worker as the agent runs it: the built process, one JSON line in, one line out.</summary>
public class WorkerTests
{
    private static readonly string WorkerPath =
        Path.Combine(AppContext.BaseDirectory, "workers", "win-x64", "SigningAgent.Worker.exe");

    private static readonly SoftHsmToken Token = SoftHsmToken.Shared;

    private static List<JsonNode> Ask(params object[] requests)
    {
        SoftHsmToken.UseConf(Token.ConfPath);
        var startInfo = new ProcessStartInfo(WorkerPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(startInfo)!;
        foreach (var request in requests)
        {
            // Strings are written as raw lines so malformed input such as "not json" can be sent;
            // other objects go through the serializer, which writes null properties such as a
            // missing pin as JSON null.
            process.StandardInput.WriteLine(request as string ?? JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(request))!.ToJsonString());
        }

        // Closing input marks the end of the requests; without it the read loop below could wait
        // forever for a worker still waiting for more lines.
        process.StandardInput.Close();
        var answers = new List<JsonNode>();
        // Reads until the worker closes its output, and every line must be valid JSON or Parse
        // throws and fails the test.
        while (process.StandardOutput.ReadLine() is { } line)
        {
            answers.Add(JsonNode.Parse(line)!);
        }

        process.WaitForExit();
        return answers;
    }

    /// <summary>
    /// Only one request is sent, so its answer is always at index 0.
    /// </summary>
    private static JsonArray List() =>
        (JsonArray)Ask(new { operation = "list", modulePath = SoftHsmToken.ModulePath })[0]["certificates"]!;

    /// <summary>
    /// A null digest is still sent as digestAlgorithm null, and the signing test expects SHA-256 in
    /// that case; the data has non-ASCII characters, so its UTF-8 bytes are rebuilt identically for
    /// verification.
    /// </summary>
    private static object Sign(string slotId, string ckaId, string? pin, string? digest = null) => new
    {
        operation = "sign",
        modulePath = SoftHsmToken.ModulePath,
        slotId,
        ckaId,
        pin,
        dataToSignBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Hóa đơn số 1")),
        digestAlgorithm = digest,
    };

    [Fact]
    public void List_ReturnsEveryCertificateOnTheToken()
    {
        var certificates = List();

        Assert.Equal(2, certificates.Count);
        var first = certificates.Single(c => c!["ckaId"]!.GetValue<string>() == "AQ==")!;
        var expected = Token.Certificates[0];
        Assert.Equal("Token A", first["tokenLabel"]!.GetValue<string>());
        Assert.Equal("Nguyen Van A", first["label"]!.GetValue<string>());
        Assert.Equal(Convert.ToBase64String(expected.RawData), first["certificateBase64"]!.GetValue<string>());
        Assert.Equal(expected.Subject, first["subjectDn"]!.GetValue<string>());
        Assert.Equal(expected.Issuer, first["issuerDn"]!.GetValue<string>());
        Assert.Equal(expected.SerialNumber, first["serialNumber"]!.GetValue<string>());
        // NotBefore and NotAfter are local times, so the expected date strings follow the test
        // machine's time zone.
        Assert.Equal(expected.NotBefore.ToString("yyyy-MM-dd"), first["validFrom"]!.GetValue<string>());
        Assert.Equal(expected.NotAfter.ToString("yyyy-MM-dd"), first["validTo"]!.GetValue<string>());
        Assert.True(ulong.TryParse(first["slotId"]!.GetValue<string>(), out _));
    }

    [Fact]
    public void Sign_GivesSignaturesThatCheckOutForEachDigest()
    {
        // The slot of the first listed certificate is reused for key "Ag==", so both keys must sit
        // on the same slot.
        var slotId = List()[0]!["slotId"]!.GetValue<string>();
        var answers = Ask(
            Sign(slotId, "Ag==", SoftHsmToken.Pin),
            Sign(slotId, "Ag==", SoftHsmToken.Pin, "SHA384"),
            Sign(slotId, "Ag==", SoftHsmToken.Pin, "sha512"));

        using var publicKey = Token.Certificates[1].GetRSAPublicKey()!;
        var data = Encoding.UTF8.GetBytes("Hóa đơn số 1");
        // Order matches the three requests: no digest gives SHA-256, and "sha512" in lower case
        // expects the name to match regardless of case.
        HashAlgorithmName[] digests = [HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512];
        for (var i = 0; i < digests.Length; i++)
        {
            var signature = Convert.FromBase64String(answers[i]["signatureValueBase64"]!.GetValue<string>());
            Assert.True(publicKey.VerifyData(data, signature, digests[i], RSASignaturePadding.Pkcs1), digests[i].Name);
        }
    }

    [Fact]
    public void Errors_AreAnsweredAndTheWorkerServesTheNextLine()
    {
        var slotId = List()[0]!["slotId"]!.GetValue<string>();
        var answers = Ask(
            "not json",
            new { operation = "list" },
            new { operation = "list", modulePath = SoftHsmToken.ModulePath },
            new { operation = "list", modulePath = "/usr/lib/other-pkcs11.so" },
            new { operation = "erase", modulePath = SoftHsmToken.ModulePath },
            Sign(slotId, "AQ==", null),
            Sign(slotId, "AQ==", "0000"),
            Sign("4242", "AQ==", SoftHsmToken.Pin),
            Sign(slotId, "Cg==", SoftHsmToken.Pin),
            Sign(slotId, "AQ==", SoftHsmToken.Pin, "MD5"),
            new { operation = "list", modulePath = SoftHsmToken.ModulePath });

        Assert.StartsWith("Yêu cầu JSON không hợp lệ", answers[0]["error"]!.GetValue<string>());
        Assert.Equal("Thiếu modulePath.", answers[1]["error"]!.GetValue<string>());
        Assert.Equal(2, answers[2]["certificates"]!.AsArray().Count);
        // A second module path in the same process is expected to be refused with a message about
        // the driver already in use.
        Assert.Contains("đang dùng driver", answers[3]["error"]!.GetValue<string>());
        Assert.Equal("Không hỗ trợ operation: erase", answers[4]["error"]!.GetValue<string>());
        // Answers 5 to 9 are the sign requests: missing and wrong PIN, unknown slot 4242, unknown
        // key "Cg==" and unsupported MD5.
        var errorTypes = answers.Skip(5).Take(5).Select(a => a["errorType"]!.GetValue<string>()).ToArray();
        Assert.Equal(["PinRejected", "PinRejected", "TokenNotAvailable", "Signing", "Signing"], errorTypes);
        // The last list still finds both certificates, showing that the earlier errors left the
        // worker able to serve requests.
        Assert.Equal(2, answers[10]["certificates"]!.AsArray().Count);
    }
}
