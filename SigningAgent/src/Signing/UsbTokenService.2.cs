using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Vendors;

namespace SigningAgent.Signing;

public class UsbTokenService
{
    private record ResolvedCertificateRef(string ModulePath, string SlotId, string CkaIdBase64, string TokenLabel);
    private record CachedPin(string Pin, DateTime ExpiresAtUtc);

    // The scan covers every configured driver in sequence; once the total scan time passes
    // MaxTotalScanDuration the remaining drivers are skipped. Each driver call runs in its own
    // worker process, which is killed if it does not exit within WorkerTimeout.
    private static readonly TimeSpan MaxTotalScanDuration = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(20);

    private readonly AgentOptions _options;
    private readonly PinPrompt _pinPrompt;
    private readonly ConcurrentDictionary<string, ResolvedCertificateRef> _certificateRefsById = new();
    private readonly ConcurrentDictionary<string, CachedPin> _pinCacheBySlot = new();

    public UsbTokenService(AgentOptions options, PinPrompt pinPrompt)
    {
        _options = options;
        _pinPrompt = pinPrompt;
    }

    /// <summary>Enumerates certificates across every configured built-in driver (unreachable drivers skipped with a log line).</summary>
    public List<CertificateInfo> ListCertificates()
    {
        var result = new List<CertificateInfo>();
        var scanStopwatch = Stopwatch.StartNew();

        foreach (var located in Pkcs11ModuleLocator.FindAll(_options.ExtraModulePaths))
        {
            // The budget is only checked between drivers, so one slow driver can still push the
            // total past 30s by up to WorkerTimeout.
            if (scanStopwatch.Elapsed > MaxTotalScanDuration)
            {
                AgentLog.Error($"[worker] Bỏ qua các driver còn lại — đã quét quá {MaxTotalScanDuration.TotalSeconds:0}s (một driver trước đó phản hồi chậm hoặc bị treo).", new TimeoutException());
                break;
            }

            JsonNode response;
            try
            {
                response = RunWorker(located.ModulePath, new JsonObject
                {
                    ["operation"] = "list",
                    ["modulePath"] = located.ModulePath,
                });
            }
            catch (Exception ex)
            {
                AgentLog.Error($"[worker] Failed to list certificates via '{located.ModulePath}' ({located.VendorDisplayName})", ex);
                // A driver that fails is skipped so the other drivers can still contribute
                // certificates.
                continue;
            }

            var error = response["error"]?.GetValue<string>();
            if (error is not null)
            {
                AgentLog.Error($"[worker] '{located.ModulePath}' ({located.VendorDisplayName}): {error}", new InvalidOperationException(error));
                continue;
            }

            // A response with neither an error nor a certificates array yields no entries for this
            // driver.
            if (response["certificates"] is not JsonArray certificates) continue;
            foreach (var node in certificates)
            {
                if (node is null) continue;
                // The id is derived from module path and certificate, so ids handed out by an
                // earlier scan keep resolving; module path, slot and CKA_ID stay on this side.
                var opaqueId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    located.ModulePath.ToLowerInvariant() + "|" + node["certificateBase64"]!.GetValue<string>())))[..32].ToLowerInvariant();
                if (result.Any(c => c.Id == opaqueId)) continue;
                // Some drivers return tokenLabel: null; treat it as an empty label.
                _certificateRefsById[opaqueId] = new ResolvedCertificateRef(
                    located.ModulePath,
                    node["slotId"]!.GetValue<string>(),
                    node["ckaId"]!.GetValue<string>(),
                    node["tokenLabel"]?.GetValue<string>() ?? "");

                result.Add(new CertificateInfo
                {
                    Id = opaqueId,
                    Label = node["label"]!.GetValue<string>() + " (" + located.VendorDisplayName + ")",
                    CertificateBase64 = node["certificateBase64"]!.GetValue<string>(),
                    SubjectDn = node["subjectDn"]!.GetValue<string>(),
                    IssuerDn = node["issuerDn"]!.GetValue<string>(),
                    SerialNumber = node["serialNumber"]!.GetValue<string>(),
                    ValidFrom = node["validFrom"]!.GetValue<string>(),
                    ValidTo = node["validTo"]!.GetValue<string>(),
                });
            }
        }

        // Ids of certificates that this scan no longer found are dropped only now, so a sign
        // running during the scan still resolves its id.
        foreach (var staleId in _certificateRefsById.Keys.Except(result.Select(c => c.Id)).ToList())
            _certificateRefsById.TryRemove(staleId, out _);
        return result;
    }

    /// <summary>Classifies the current state for the user-facing status indicator and troubleshooting copy.</summary>
    public AgentStatus GetStatus()
    {
        // Checked before scanning so a machine with no driver gets setup guidance instead of an
        // empty-token message.
        if (Pkcs11ModuleLocator.FindAll(_options.ExtraModulePaths).Count == 0)
        {
            return new AgentStatus(AgentStatusKind.NoDriverFound,
                "Chưa cấu hình driver USB Token — bấm \"Thêm driver USB Token...\" để chọn file driver đã cài.");
        }

        List<CertificateInfo> certificates;
        try
        {
            // This rescans the certificates; ids given out before a status check keep resolving
            // while their token is still present.
            certificates = ListCertificates();
        }
        catch (Exception ex)
        {
            AgentLog.Error("[status] Failed to check USB Token status", ex);
            return new AgentStatus(AgentStatusKind.Error, "Lỗi khi kiểm tra USB Token: " + ex.Message);
        }

        if (certificates.Count == 0)
            return new AgentStatus(AgentStatusKind.NoTokenOrCertificate, "Đã tìm thấy driver nhưng chưa phát hiện USB Token nào cắm vào máy (hoặc token không có chứng thư số).");

        return new AgentStatus(AgentStatusKind.Ready, $"Đã kết nối USB Token — {certificates.Count} chứng thư số sẵn sàng.");
    }

    /// <summary>Signs <paramref name="dataToSign"/> with the token's private key via the worker process.</summary>
    public byte[] Sign(string certificateId, byte[] dataToSign, string digestAlgorithm)
    {
        if (!_certificateRefsById.TryGetValue(certificateId, out var certRef))
            throw new TokenNotAvailableException("Chứng thư số không còn hợp lệ — vui lòng tải lại danh sách chứng thư (rút và cắm lại USB Token nếu cần) rồi thử lại.");

        // One attempt with the user's PIN, then one extra attempt (re-prompting for the PIN)
        // if the token rejects it.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var pin = GetPinForSlot(PinCacheKey(certRef), certRef.TokenLabel);

            var request = new JsonObject
            {
                ["operation"] = "sign",
                ["modulePath"] = certRef.ModulePath,
                ["slotId"] = certRef.SlotId,
                ["ckaId"] = certRef.CkaIdBase64,
                ["pin"] = pin,
                ["dataToSignBase64"] = Convert.ToBase64String(dataToSign),
                ["digestAlgorithm"] = digestAlgorithm,
            };

            JsonNode response;
            try
            {
                // Any launch, timeout or parse failure is reported as a SigningException without a
                // retry.
                response = RunWorker(certRef.ModulePath, request);
            }
            catch (Exception ex)
            {
                throw new SigningException("Không gọi được tiến trình ký: " + ex.Message);
            }

            var error = response["error"]?.GetValue<string>();
            if (error is null)
                return Convert.FromBase64String(response["signatureValueBase64"]!.GetValue<string>());

            var errorType = response["errorType"]?.GetValue<string>();
            // Only the first rejection retries; on attempt 1 a PinRejected error is thrown as a
            // plain SigningException by the switch below.
            if (errorType == "PinRejected" && attempt == 0)
            {
                // Drop the cached (presumably now-stale) PIN and re-prompt via GetPinForSlot() on
                // the next loop iteration.
                _pinCacheBySlot.TryRemove(PinCacheKey(certRef), out _);
                continue;
            }

            throw errorType switch
            {
                "TokenNotAvailable" => new TokenNotAvailableException(error),
                _ => new SigningException(error),
            };
        }

        // Only reached if the retry after a rejected PIN was rejected as well.
        throw new SigningException("Sai mã PIN.");
    }

    private static string PinCacheKey(ResolvedCertificateRef certRef) =>
        certRef.ModulePath.ToLowerInvariant() + "|" + certRef.SlotId + "|" + certRef.TokenLabel;

    private string GetPinForSlot(string cacheKey, string tokenLabel)
    {
        // A PIN is cached per module, slot id and token label, as slot ids repeat across drivers;
        // an expired entry is left in place and overwritten after the next prompt.
        if (_pinCacheBySlot.TryGetValue(cacheKey, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
            return cached.Pin;

        // A null from the prompt means the user cancelled; the label is trimmed because token
        // labels may carry trailing padding spaces.
        var pin = _pinPrompt(tokenLabel.TrimEnd()) ?? throw new SigningException("Đã hủy nhập mã PIN.");
        // With the default PinCacheMinutes of 15, a PIN entered at 10:00 UTC is reused until 10:15
        // UTC.
        _pinCacheBySlot[cacheKey] = new CachedPin(pin, DateTime.UtcNow.AddMinutes(_options.PinCacheMinutes));
        return pin;
    }

    private JsonNode RunWorker(string modulePath, JsonObject request)
    {
        var workerExePath = ResolveWorkerExePath(modulePath);
        var startInfo = new ProcessStartInfo(workerExePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Không khởi động được tiến trình worker.");

        // The request is a single JSON line; closing stdin signals the worker that no more input
        // follows.
        process.StandardInput.WriteLine(request.ToJsonString());
        process.StandardInput.Close();

        // Both streams are read before waiting so a worker filling its stderr pipe cannot block
        // and hit the timeout.
        var outputTask = process.StandardOutput.ReadLineAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(WorkerTimeout))
        {
            try { process.Kill(entireProcessTree: true); } catch { /* the process may already be gone */ }
            throw new InvalidOperationException("Tiến trình worker không phản hồi (driver có thể đang treo).");
        }

        // Only the first stdout line is taken as the response; anything after it is ignored.
        var responseLine = outputTask.GetAwaiter().GetResult();
        if (string.IsNullOrWhiteSpace(responseLine))
        {
            var errorOutput = errorTask.GetAwaiter().GetResult();
            throw new InvalidOperationException(
                $"Worker thoát với mã {process.ExitCode}, không có phản hồi.{(string.IsNullOrWhiteSpace(errorOutput) ? "" : " " + errorOutput.Trim())}");
        }

        return JsonNode.Parse(responseLine) ?? throw new InvalidOperationException("Worker trả về JSON không hợp lệ.");
    }

    private static string ResolveWorkerExePath(string modulePath)
    {
        // Pick the worker matching the driver DLL's bitness (read from its PE header);
        // an unknown bitness falls back to the x64 worker.
        var peIs64Bit = PeBitnessReader.TryReadPe64Bit(modulePath);
        // Only a definite 32-bit result picks win-x86; both true and null pick win-x64.
        var workerDirectory = peIs64Bit is false ? "win-x86" : "win-x64";
        var workerExePath = Path.Combine(AppContext.BaseDirectory, "workers", workerDirectory, "SigningAgent.Worker.exe");
        if (!File.Exists(workerExePath))
            throw new InvalidOperationException($"Không tìm thấy tiến trình worker ({workerDirectory}) tại '{workerExePath}'.");

        return workerExePath;
    }
}
