/*
 * Runs the signing service end to end against a SoftHSM token. xUnit makes a new instance per
 * test, so the constructor builds fresh options on a free loopback port and a UsbTokenService
 * whose PIN callback is Prompt, and InitializeAsync starts the web host over that same service
 * before the test body runs. Tests then talk HTTP through _http or call the service directly, and
 * DisposeAsync stops the host before the service is disposed. PIN answers come from _pins and
 * every PIN request is logged in _prompts, which is how tests count prompts. SoftHsmToken.UseConf
 * is static, so a test that swaps the configuration restores it in finally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Signing;
using Xunit;

namespace SigningAgent.Tests;

/// <summary>
/// The service the page talks to: UsbTokenService with the real worker behind the host from
/// AgentHostFactory on a free loopback port, joined as MainForm joins them.
/// </summary>
public sealed class AgentServiceTests : IAsyncLifetime
{
    private const string Origin = "https://einvoice.example";

    /// <summary>
    /// The bytes every test signs; signatures are checked against them with the certificate's own
    /// RSA public key and PKCS#1 v1.5 padding.
    /// </summary>
    private static readonly byte[] Data = "<HDon>1</HDon>"u8.ToArray();

    /// <summary>
    /// One token shared by all tests; its Certificates list has two entries, and tests pick [0] or
    /// [1] by comparing raw DER bytes in IdOf.
    /// </summary>
    private readonly SoftHsmToken _token = SoftHsmToken.Shared;
    /// <summary>
    /// Queued answers for Prompt. A null entry is handed back as is and stands for the user
    /// cancelling; once the queue is empty Prompt answers the correct PIN.
    /// </summary>
    private readonly Queue<string?> _pins = new();
    /// <summary>
    /// Every token label the service asked a PIN for, in order; tests assert its length to count
    /// prompts.
    /// </summary>
    private readonly List<string> _prompts = [];
    private readonly AgentOptions _options;
    private readonly UsbTokenService _service;
    private readonly HttpClient _http = new();
    private WebApplication? _app;

    public AgentServiceTests()
    {
        // Selected again for every instance because Status_TellsNoDriverNoTokenAndReady switches
        // to the empty configuration, and the service built next must see the token.
        SoftHsmToken.UseConf(_token.ConfPath);
        // The same options object goes to the service and to the host, and tests change it in
        // place: Pin_IsKeptPerSlotAndDriverAndAskedOnceMoreAfterARejection replaces
        // ExtraModulePaths and its next listing uses the new list.
        _options = new AgentOptions
        {
            Port = TestEnvironment.FreePort(),
            AllowedOrigins = [Origin],
            ExtraModulePaths = [SoftHsmToken.ModulePath],
        };
        _service = new UsbTokenService(_options, Prompt);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_options.Port}");
    }

    /// <summary>
    /// Records the label, then dequeues an answer or gives the right PIN. Example: with "0000"
    /// queued, the first prompt gets a wrong PIN and the retry gets SoftHsmToken.Pin, so one
    /// signature costs two prompts.
    /// </summary>
    private string? Prompt(string tokenLabel)
    {
        _prompts.Add(tokenLabel);
        return _pins.Count > 0 ? _pins.Dequeue() : SoftHsmToken.Pin;
    }

    public async Task InitializeAsync()
    {
        // Built after the constructor and before each test over the same _service that tests also
        // call directly, so state kept in the service is seen by both HTTP and direct calls.
        _app = AgentHostFactory.Build(_options, true, _service);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is stopped and disposed before the service it was built on.
        await _app!.StopAsync();
        await _app.DisposeAsync();
        _service.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// GET /certificates and the "certificates" array of the reply; the null-forgiving operators
    /// turn a missing field into a NullReferenceException that fails the test.
    /// </summary>
    private async Task<JsonArray> ListAsync() =>
        (await _http.GetFromJsonAsync<JsonObject>("/certificates"))!["certificates"]!.AsArray();

    /// <summary>
    /// Posts the fields the service reads; with no digest given, "SHA256" is sent.
    /// </summary>
    private Task<HttpResponseMessage> SignAsync(string certificateId, string data, string? digest = null) =>
        _http.PostAsJsonAsync("/sign", new { certificateId, dataToSignBase64 = data, digestAlgorithm = digest ?? "SHA256" });

    /// <summary>
    /// Finds a certificate's id by its base64 DER; Single throws unless exactly one listed entry
    /// carries that certificate, so it must run before a second module lists the same certificates.
    /// </summary>
    private string IdOf(JsonArray certificates, X509Certificate2 certificate) => certificates
        .Single(c => c!["certificateBase64"]!.GetValue<string>() == Convert.ToBase64String(certificate.RawData))!["id"]!
        .GetValue<string>();

    [Fact]
    public async Task Http_HealthCertificatesAndSign()
    {
        // The service reports ok and its version, fixed here at 0.1.0.
        var health = await _http.GetFromJsonAsync<JsonObject>("/health");
        Assert.True(health!["ok"]!.GetValue<bool>());
        Assert.Equal("0.1.0", health["version"]!.GetValue<string>());

        var first = await ListAsync();
        // Two listings in a row must give the same ids in the same order, so ids are stable rather
        // than made per request.
        var second = await ListAsync();
        Assert.Equal(2, first.Count);
        Assert.Equal(first.Select(c => c!["id"]!.GetValue<string>()), second.Select(c => c!["id"]!.GetValue<string>()));
        Assert.Contains(first, c => c!["label"]!.GetValue<string>() == "Tran Thi B (Custom (configured))");

        // Signs with the second certificate under SHA384 rather than the default, and the
        // verification below also uses SHA384, so the requested digest is the one applied.
        var response = await SignAsync(IdOf(first, _token.Certificates[1]), Convert.ToBase64String(Data), "SHA384");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var signature = Convert.FromBase64String((await response.Content.ReadFromJsonAsync<JsonObject>())!["signatureValueBase64"]!.GetValue<string>());
        using var publicKey = _token.Certificates[1].GetRSAPublicKey()!;
        Assert.True(publicKey.VerifyData(Data, signature, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1));
        // Prompt gave the right PIN at once, so exactly one prompt was made, carrying the token's
        // label.
        Assert.Equal(["Token A"], _prompts);
    }

    [Fact]
    public async Task Pin_IsKeptPerSlotAndDriverAndAskedOnceMoreAfterARejection()
    {
        var id = IdOf(await ListAsync(), _token.Certificates[0]);
        // A wrong first answer: the service asks again, Prompt then gives the right PIN, and one
        // signature costs two prompts.
        _pins.Enqueue("0000");

        Assert.Equal(HttpStatusCode.OK, (await SignAsync(id, Convert.ToBase64String(Data))).StatusCode);
        Assert.Equal(2, _prompts.Count);

        // Within PinCacheMinutes the next sign on the slot, with either key, asks nothing.
        Assert.Equal(HttpStatusCode.OK, (await SignAsync(IdOf(await ListAsync(), _token.Certificates[1]), Convert.ToBase64String(Data))).StatusCode);
        Assert.Equal(2, _prompts.Count);

        // A second driver module reports the same slot id; its token's PIN is asked for on its own.
        var copy = Path.Combine(TestEnvironment.Root, "libsofthsm2-copy.so");
        // A copy of the library under another path is loaded as a second driver module serving the
        // same SoftHSM slot.
        File.Copy(SoftHsmToken.ModulePath, copy, overwrite: true);
        var firstModuleIds = (await ListAsync()).Select(c => c!["id"]!.GetValue<string>()).ToList();
        // Changed in place on the shared options; the next listing loads both modules.
        _options.ExtraModulePaths = [SoftHsmToken.ModulePath, copy];
        // Ids listed only now belong to the copy, so the same certificate on the same slot gets a
        // different id per module, and its PIN is not taken from the first module's cache.
        var otherModuleId = (await ListAsync()).Select(c => c!["id"]!.GetValue<string>()).Except(firstModuleIds).First();
        Assert.Equal(HttpStatusCode.OK, (await SignAsync(otherModuleId, Convert.ToBase64String(Data))).StatusCode);
        Assert.Equal(3, _prompts.Count);
    }

    [Fact]
    public async Task Http_AnswersEachErrorWithItsStatus()
    {
        var id = IdOf(await ListAsync(), _token.Certificates[0]);

        // Both queued answers are wrong. Had the service asked a third time, Prompt would have
        // given the right PIN and signing would have passed, so the 400 shows it gives up after
        // one retry.
        _pins.Enqueue("0000");
        _pins.Enqueue("9999");
        var twiceWrong = await SignAsync(id, Convert.ToBase64String(Data));
        Assert.Equal(HttpStatusCode.BadRequest, twiceWrong.StatusCode);
        Assert.StartsWith("Sai mã PIN", await MessageOf(twiceWrong));

        // Null from the PIN callback means the user cancelled, answered with 400 and its own
        // message.
        _pins.Enqueue(null);
        var cancelled = await SignAsync(id, Convert.ToBase64String(Data));
        Assert.Equal(HttpStatusCode.BadRequest, cancelled.StatusCode);
        Assert.Equal("Đã hủy nhập mã PIN.", await MessageOf(cancelled));

        // A well-formed id that no module lists gives 409 Conflict, even though the service
        // relists for ids it has not seen.
        var unknown = await SignAsync("0123456789abcdef0123456789abcdef", Convert.ToBase64String(Data));
        Assert.Equal(HttpStatusCode.Conflict, unknown.StatusCode);
        Assert.StartsWith("Chứng thư số không còn hợp lệ", await MessageOf(unknown));

        // Undecodable data gets no specific error and falls to the generic 500 answer.
        var notBase64 = await SignAsync(id, "not base64!");
        Assert.Equal(HttpStatusCode.InternalServerError, notBase64.StatusCode);
        Assert.StartsWith("Lỗi không xác định khi ký", await MessageOf(notBase64));

        // An unsupported digest name is refused with 400.
        var badDigest = await SignAsync(id, Convert.ToBase64String(Data), "MD5");
        Assert.Equal(HttpStatusCode.BadRequest, badDigest.StatusCode);
    }

    /// <summary>
    /// Reads the "message" field that every error reply carries.
    /// </summary>
    private static async Task<string> MessageOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonObject>())!["message"]!.GetValue<string>();

    [Fact]
    public async Task Sign_RelistsForAnIdItHasNotListed()
    {
        // The id comes from the host's service, while fresh has never listed anything, so Sign
        // must list the token itself and reach the same id: ids follow from the token, not from
        // one service's state.
        var id = IdOf(await ListAsync(), _token.Certificates[0]);
        using var fresh = new UsbTokenService(_options, _ => SoftHsmToken.Pin);

        var signature = fresh.Sign(id, Data, "SHA256");

        using var publicKey = _token.Certificates[0].GetRSAPublicKey()!;
        Assert.True(publicKey.VerifyData(Data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public async Task Cors_AnswersAllowedOriginsOnly_AndPrivateNetworkPreflights()
    {
        // An allowed origin, a foreign one, and a preflight that also asks for private-network
        // access, as a browser sends before a public page calls a loopback address.
        var allowed = new HttpRequestMessage(HttpMethod.Get, "/health") { Headers = { { "Origin", Origin } } };
        var other = new HttpRequestMessage(HttpMethod.Get, "/health") { Headers = { { "Origin", "https://evil.example" } } };
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/sign")
        {
            Headers =
            {
                { "Origin", Origin },
                { "Access-Control-Request-Method", "POST" },
                { "Access-Control-Request-Headers", "content-type" },
                { "Access-Control-Request-Private-Network", "true" },
            },
        };

        var allowedResponse = await _http.SendAsync(allowed);
        var otherResponse = await _http.SendAsync(other);
        var preflightResponse = await _http.SendAsync(preflight);

        // The allowed origin is echoed back; the foreign one gets no CORS header at all, so a
        // browser withholds the reply from that page.
        Assert.Equal(Origin, allowedResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.False(otherResponse.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.Equal(Origin, preflightResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // Access-Control-Allow-Private-Network is sent only on the preflight that asked for it,
        // not on a plain GET.
        Assert.Equal("true", preflightResponse.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        Assert.False(allowedResponse.Headers.Contains("Access-Control-Allow-Private-Network"));
    }

    [Fact]
    public void Status_TellsNoDriverNoTokenAndReady()
    {
        // The host's service sees both certificates on the SoftHSM token.
        Assert.Equal(AgentStatusKind.Ready, _service.GetStatus().Kind);
        Assert.Equal("Đã kết nối USB Token — 2 chứng thư số sẵn sàng.", _service.GetStatus().Message);

        // Default options list no extra module, and no driver is found.
        using var noDriver = new UsbTokenService(new AgentOptions(), _ => null);
        Assert.Equal(AgentStatusKind.NoDriverFound, noDriver.GetStatus().Kind);

        // An empty SoftHSM configuration gives a loadable driver with no token; finally restores
        // the shared configuration even if the assertion fails.
        SoftHsmToken.UseConf(_token.EmptyConfPath);
        try
        {
            using var noToken = new UsbTokenService(new AgentOptions { ExtraModulePaths = [SoftHsmToken.ModulePath] }, _ => null);
            Assert.Equal(AgentStatusKind.NoTokenOrCertificate, noToken.GetStatus().Kind);
        }
        finally
        {
            SoftHsmToken.UseConf(_token.ConfPath);
        }
    }

    [Fact]
    public async Task Log_TakesTheServiceLinesAndRollsOverAtFiveMegabytes()
    {
        // The web host's own log lines, tagged with their category, go into agent.log.
        var logPath = Path.Combine(AgentLog.LogDirectory, "agent.log");
        await _http.GetAsync("/certificates");
        Assert.Contains("[Microsoft.Hosting.Lifetime]", File.ReadAllText(logPath));

        // Fills the log to one byte short of 5 MiB, 5,242,879 bytes. The first Info sees a size
        // under the 5,242,880 limit and appends without rolling, leaving the file over the limit;
        // the second sees it at or above the limit, moves it to agent.log.bak and starts a new
        // file holding only its own line.
        File.WriteAllText(logPath, new string('x', 5 * 1024 * 1024 - 1));
        AgentLog.Info("below the limit");
        Assert.False(File.Exists(logPath + ".bak"));

        AgentLog.Info("at the limit");
        Assert.True(new FileInfo(logPath + ".bak").Length >= 5 * 1024 * 1024);
        Assert.EndsWith("[INFO] at the limit" + Environment.NewLine, File.ReadAllText(logPath));
    }
}
