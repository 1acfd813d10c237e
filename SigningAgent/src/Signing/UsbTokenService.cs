using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Vendors;

namespace SigningAgent.Signing;

/// <summary>Asks the user for the token PIN. Implementations show a dialog (or console prompt).</summary>
public delegate string? PinPrompt(string tokenLabel);

public enum AgentStatusKind
{
    NoDriverFound,      // no driver found
    NoTokenOrCertificate, // driver found but no token/cert detected (user needs to plug the token in)
    Ready,
    Error,
}

/// <summary>
/// Lists certificates from and signs with USB Tokens. Certificate enumeration and every sign
/// call go to a long-lived worker process per driver module (see <see cref="WorkerHost"/>) —
/// never in this process — so a driver that hangs only freezes its own worker, which gets
/// replaced on timeout.
/// </summary>
public sealed class UsbTokenService : IDisposable
{
    /// <summary>
    /// Maps a certificate id back to the module/slot/CKA id it was derived from at listing
    /// time, because internal signing endpoints never receive the full module path. Replaced
    /// wholesale on every listing call.
    /// </summary>
    private record ResolvedCertificateRef(string ModulePath, string SlotId, string CkaIdBase64, string TokenLabel);

    /// <summary>
    /// A PIN cached per module, slot id and token label, with an absolute expiry stamped when the
    /// PIN was entered.
    /// </summary>
    private record CachedPin(string Pin, DateTime ExpiresAtUtc);

    private readonly System.Threading.Timer _idleWorkerTimer;
    private readonly AgentOptions _options;
    private readonly PinPrompt _pinPrompt;
    private int _disposed;

    /// <summary>
    /// The whole dictionary is swapped by reference and never changed after it is published, so
    /// readers see either the old map or the new one, never a half-built one.
    /// </summary>
    private volatile Dictionary<string, ResolvedCertificateRef> _certificateRefsById = new();
    private readonly ConcurrentDictionary<string, CachedPin> _pinCacheBySlot = new();

    /// <summary>One reusable worker per driver module, started lazily on first use.</summary>
    private readonly ConcurrentDictionary<string, WorkerHost> _workersByModule =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Serialises protocol access per module: one request/response at a time on each worker's pipes.</summary>
    private readonly ConcurrentDictionary<string, object> _moduleLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Safety cap on how long one whole listing pass may take, whatever else happens.</summary>
    private static readonly TimeSpan MaxTotalScanDuration = TimeSpan.FromSeconds(30);

    /// <summary>Workers with no request for this long are terminated by the idle timer.</summary>
    private static readonly TimeSpan WorkerIdleTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Per-request deadline for one worker round-trip before the worker is killed and restarted.</summary>
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(20);

    public UsbTokenService(AgentOptions options, PinPrompt pinPrompt)
    {
        _options = options;
        _pinPrompt = pinPrompt;
        // The first tick comes after one minute and then every minute, so an idle worker can live
        // up to about 11 minutes before it is stopped.
        _idleWorkerTimer = new System.Threading.Timer(_ => StopIdleWorkers(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // Worker processes are disposed when the process exits. Dispose is idempotent, so an
        // explicit Dispose plus this hook is harmless.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    /// <summary>Asks every driver worker (enabled + auto-found) for the certificates on its token.</summary>
    public List<CertificateInfo> ListCertificates()
    {
        var refs = new Dictionary<string, ResolvedCertificateRef>();
        var certificates = new List<CertificateInfo>();
        var overallStopwatch = Stopwatch.StartNew();

        foreach (var located in Pkcs11ModuleLocator.FindAll(_options.ExtraModulePaths))
        {
            // The cap is only checked before each module starts. A slow module can still run its
            // full WorkerTimeout (and a retry) past the 30 s.
            if (overallStopwatch.Elapsed > MaxTotalScanDuration)
            {
                AgentLog.Error(
                    $"[worker] Bỏ qua các driver còn lại — đã quét quá {MaxTotalScanDuration.TotalSeconds:0}s (một driver trước đó phản hồi chậm hoặc bị treo).",
                    new TimeoutException());
                break;
            }

            var request = new JsonObject { ["operation"] = "list", ["modulePath"] = located.ModulePath };

            JsonNode response;
            try
            {
                // reusedWorker tells whether this answer came from a process that already existed
                // before this request.
                response = RunWorker(located.ModulePath, request, out var reusedWorker);

                // A worker that survived from earlier (driver DLL already mapped) can report no
                // certificates even though a freshly started process would find them.
                if (reusedWorker && response["error"] == null &&
                    (response["certificates"] as JsonArray)?.Count == 0)
                {
                    // The fresh process gets the same request. Its result is used even if it is
                    // also empty.
                    StopWorker(located.ModulePath);
                    response = RunWorker(located.ModulePath, request, out _);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error($"[worker] Failed to list certificates via '{located.ModulePath}' ({located.VendorDisplayName})", ex);
                continue;
            }

            // A driver-reported error skips only this module. The other modules are still listed.
            if (response["error"]?.GetValue<string>() is { } listError)
            {
                AgentLog.Error($"[worker] '{located.ModulePath}' ({located.VendorDisplayName}): {listError}",
                    new InvalidOperationException(listError));
                continue;
            }

            if (response["certificates"] is not JsonArray certs)
            {
                continue;
            }

            foreach (var certNode in certs)
            {
                if (certNode is null)
                {
                    continue;
                }

                // Each entry must carry these fields. A missing one throws out of the whole
                // listing, because this loop is outside the try.
                var certificateBase64 = certNode["certificateBase64"]!.GetValue<string>();
                // The id depends only on module path and certificate bytes. The same token stays
                // at the same id across listings and worker restarts.
                var certificateId = StableCertificateId(located.ModulePath, certificateBase64);
                // If a module reports the same certificate twice (for example from two slots), the
                // first slot wins.
                if (refs.ContainsKey(certificateId))
                {
                    continue;
                }

                refs[certificateId] = new ResolvedCertificateRef(
                    located.ModulePath,
                    certNode["slotId"]!.GetValue<string>(),
                    certNode["ckaId"]!.GetValue<string>(),
                    certNode["tokenLabel"]?.GetValue<string>() ?? "");

                certificates.Add(new CertificateInfo
                {
                    Id = certificateId,
                    Label = certNode["label"]!.GetValue<string>() + " (" + located.VendorDisplayName + ")",
                    CertificateBase64 = certificateBase64,
                    SubjectDn = certNode["subjectDn"]!.GetValue<string>(),
                    IssuerDn = certNode["issuerDn"]!.GetValue<string>(),
                    SerialNumber = certNode["serialNumber"]!.GetValue<string>(),
                    ValidFrom = certNode["validFrom"]!.GetValue<string>(),
                    ValidTo = certNode["validTo"]!.GetValue<string>(),
                });
            }
        }

        // The map is published only after a complete pass. If the pass throws, callers keep the
        // previous map.
        _certificateRefsById = refs;
        return certificates;
    }

    private static string StableCertificateId(string modulePath, string certificateBase64)
    {
        var bytes = Encoding.UTF8.GetBytes(modulePath.ToLowerInvariant() + "|" + certificateBase64);
        // SHA-256 gives 64 hex chars. The first 32 are kept (128 bits) and lowercased. The path is
        // lowercased first to match the case-insensitive module keys.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..32].ToLowerInvariant();
    }

    public AgentStatus GetStatus()
    {
        // With no module at all, listing is skipped and no worker is started.
        if (Pkcs11ModuleLocator.FindAll(_options.ExtraModulePaths).Count == 0)
        {
            return new AgentStatus(AgentStatusKind.NoDriverFound,
                "Chưa cấu hình driver USB Token — bấm \"Thêm driver USB Token...\" để chọn file driver đã cài.");
        }

        List<CertificateInfo> certificates;
        try
        {
            // As a side effect, this replaces the certificate refs used by Sign.
            certificates = ListCertificates();
        }
        catch (Exception ex)
        {
            AgentLog.Error("[status] Failed to check USB Token status", ex);
            return new AgentStatus(AgentStatusKind.Error, "Lỗi khi kiểm tra USB Token: " + ex.Message);
        }

        if (certificates.Count == 0)
        {
            return new AgentStatus(AgentStatusKind.NoTokenOrCertificate,
                "Đã tìm thấy driver nhưng chưa phát hiện USB Token nào cắm vào máy (hoặc token không có chứng thư số).");
        }

        return new AgentStatus(AgentStatusKind.Ready,
            $"Đã kết nối USB Token — {certificates.Count} chứng thư số sẵn sàng.");
    }

    /// <summary>Checks one specific driver module the same way ListCertificates checks the configured ones.</summary>
    public DriverProbeResult ProbeModule(string modulePath)
    {
        JsonNode response;
        try
        {
            response = RunWorker(modulePath, new JsonObject { ["operation"] = "list", ["modulePath"] = modulePath }, out _);
        }
        catch (Exception ex)
        {
            return new DriverProbeResult(false, 0, ex.Message);
        }
        finally
        {
            // Test-time workers are probing one module only and never reused; don't keep them alive.
            StopWorker(modulePath);
        }

        if (response["error"]?.GetValue<string>() is { } probeError)
        {
            return new DriverProbeResult(false, 0, probeError);
        }

        // A missing certificates array counts as zero, and the driver is still reported as
        // working.
        var count = (response["certificates"] as JsonArray)?.Count ?? 0;
        return count > 0
            ? new DriverProbeResult(true, count, $"Đọc được USB Token: {count} chứng thư số")
            : new DriverProbeResult(true, 0, "Driver hoạt động, chưa thấy USB Token cắm vào máy");
    }

    public byte[] Sign(string certificateId, byte[] dataToSign, string digestAlgorithm)
    {
        // An unknown id triggers a full listing before it fails.
        var certRef = ResolveCertificate(certificateId, forceRelist: false);
        try
        {
            return SignWith(certRef, dataToSign, digestAlgorithm);
        }
        catch (TokenNotAvailableException)
        {
            // Certificate cache (this id's resolved module/slot/CKA) may be stale because the
            // user swapped tokens after the last list. Refresh and retry once with the new ref.
            var refreshed = ResolveCertificate(certificateId, forceRelist: true);
            // Records compare by value. If relisting resolves to the same module, slot, CKA id and
            // label, retrying would hit the same failure.
            if (refreshed == certRef)
            {
                throw;
            }

            return SignWith(refreshed, dataToSign, digestAlgorithm);
        }
    }

    private ResolvedCertificateRef ResolveCertificate(string certificateId, bool forceRelist)
    {
        if (!forceRelist && _certificateRefsById.TryGetValue(certificateId, out var cached))
        {
            return cached;
        }

        // Relisting replaces the refs of every certificate, not only this one.
        ListCertificates();
        if (_certificateRefsById.TryGetValue(certificateId, out var refreshed))
        {
            return refreshed;
        }

        throw new TokenNotAvailableException(
            "Chứng thư số không còn hợp lệ — vui lòng tải lại danh sách chứng thư (rút và cắm lại USB Token nếu cần) rồi thử lại.");
    }

    private byte[] SignWith(ResolvedCertificateRef certRef, byte[] dataToSign, string digestAlgorithm)
    {
        // There are at most two attempts. The second happens only after the driver rejected the
        // first PIN.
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
                response = RunWorker(certRef.ModulePath, request, out _);
            }
            catch (Exception ex)
            {
                // Transport failures (timeout, worker exit, bad JSON) become SigningException.
                // Sign therefore does not relist for them.
                throw new SigningException("Không gọi được tiến trình ký: " + ex.Message);
            }

            if (response["error"]?.GetValue<string>() is not { } error)
            {
                return Convert.FromBase64String(response["signatureValueBase64"]!.GetValue<string>());
            }

            var errorType = response["errorType"]?.GetValue<string>();
            if (errorType == "PinRejected" && attempt == 0)
            {
                // The rejected PIN is dropped so that GetPinForSlot prompts the user again instead
                // of reusing it.
                _pinCacheBySlot.TryRemove(PinCacheKey(certRef), out _);
                continue;
            }

            throw errorType == "TokenNotAvailable"
                ? new TokenNotAvailableException(error)
                : new SigningException(error);
        }

        throw new SigningException("Sai mã PIN.");
    }

    /// <summary>Slot ids repeat across driver modules and a swapped token can take the same slot.</summary>
    private static string PinCacheKey(ResolvedCertificateRef certRef) =>
        certRef.ModulePath.ToLowerInvariant() + "|" + certRef.SlotId + "|" + certRef.TokenLabel;

    private string GetPinForSlot(string cacheKey, string tokenLabel)
    {
        // Expired entries are never removed here. They are only overwritten by the next prompt.
        if (_pinCacheBySlot.TryGetValue(cacheKey, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
        {
            return cached.Pin;
        }

        // A null result from the prompt means the user cancelled. Token labels are padded with
        // trailing spaces, hence TrimEnd.
        var pin = _pinPrompt(tokenLabel.TrimEnd())
                  ?? throw new SigningException("Đã hủy nhập mã PIN.");

        // The expiry is not extended on use. A PinCacheMinutes of 0 or less means a prompt on
        // every sign.
        _pinCacheBySlot[cacheKey] = new CachedPin(pin, DateTime.UtcNow.AddMinutes(_options.PinCacheMinutes));
        return pin;
    }

    /// <summary>
    /// Runs one request against this module's worker, starting (or replacing a dead) worker as
    /// needed — a reused worker that exits before sending any response is transparently retried
    /// once on a fresh process before the error reaches the caller.
    /// </summary>
    private JsonNode RunWorker(string modulePath, JsonObject request, out bool reusedWorker)
    {
        // Requests to the same module are serialised, while different modules run in parallel.
        var moduleLock = _moduleLocks.GetOrAdd(modulePath, _ => new object());
        lock (moduleLock)
        {
            // The loop runs at most twice. It retries only when a reused worker had already exited
            // on the first attempt.
            for (var attempt = 0; ; attempt++)
            {
                var host = GetOrStartWorker(modulePath, out var started);
                try
                {
                    reusedWorker = !started;
                    return host.Send(request, WorkerTimeout);
                }
                catch (WorkerExitedException) when (!started && attempt == 0)
                {
                    // Died between requests — start a fresh process and retry once in place.
                    RemoveWorker(modulePath, host);
                }
                catch
                {
                    // Any other failure (timeout, bad JSON, a second exit) discards the worker, so
                    // the next call starts a fresh one.
                    RemoveWorker(modulePath, host);
                    throw;
                }
            }
        }
    }

    private WorkerHost GetOrStartWorker(string modulePath, out bool started)
    {
        // A worker whose process has ended is replaced rather than reused.
        if (_workersByModule.TryGetValue(modulePath, out var existing) && !existing.HasExited)
        {
            started = false;
            return existing;
        }

        if (existing != null)
        {
            RemoveWorker(modulePath, existing);
        }

        // The bitness of the worker is chosen per module.
        var created = WorkerHost.Start(ResolveWorkerExePath(modulePath), modulePath);
        _workersByModule[modulePath] = created;
        started = true;
        return created;
    }

    private void RemoveWorker(string modulePath, WorkerHost host)
    {
        // The worker is removed only if the map still holds this exact host, so a newer
        // replacement is never dropped.
        _workersByModule.TryRemove(new KeyValuePair<string, WorkerHost>(modulePath, host));
        try
        {
            host.Dispose();
        }
        catch
        {
        }
    }

    private void StopWorker(string modulePath)
    {
        var moduleLock = _moduleLocks.GetOrAdd(modulePath, _ => new object());
        lock (moduleLock)
        {
            if (_workersByModule.TryGetValue(modulePath, out var host))
            {
                RemoveWorker(modulePath, host);
            }
        }
    }

    /// <summary>
    /// Terminates the worker processes for modules that are not in the configured extra module
    /// paths, leaving the workers of configured modules untouched.
    /// </summary>
    public void StopWorkersNotConfigured()
    {
        // StopWorker takes the module lock, so a request already in flight finishes before its
        // worker is stopped.
        foreach (var modulePath in _workersByModule.Keys)
        {
            if (!_options.ExtraModulePaths.Contains(modulePath, StringComparer.OrdinalIgnoreCase))
            {
                StopWorker(modulePath);
            }
        }
    }

    private void StopIdleWorkers()
    {
        foreach (var (modulePath, host) in _workersByModule)
        {
            // Exited workers are removed whatever their idle time.
            if (DateTime.UtcNow - host.LastUsedUtc < WorkerIdleTimeout && !host.HasExited)
            {
                continue;
            }

            var moduleLock = _moduleLocks.GetOrAdd(modulePath, _ => new object());
            // A busy module is skipped until the next tick, so the timer thread never blocks
            // behind a request of up to 20 s.
            if (!Monitor.TryEnter(moduleLock))
            {
                continue;
            }

            try
            {
                // Re-check under the lock: a request may have replaced this worker since the
                // snapshot was taken.
                if (_workersByModule.TryGetValue(modulePath, out var current) && ReferenceEquals(current, host))
                {
                    RemoveWorker(modulePath, host);
                }
            }
            finally
            {
                Monitor.Exit(moduleLock);
            }
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds. Later calls, such as from ProcessExit after an explicit
        // Dispose, return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _idleWorkerTimer.Dispose();
        foreach (var (modulePath, host) in _workersByModule)
        {
            RemoveWorker(modulePath, host);
        }
    }

    private static string ResolveWorkerExePath(string modulePath)
    {
        var is64Bit = PeBitnessReader.TryReadPe64Bit(modulePath);
        // Only a definite 32-bit result picks x86. An unreadable file (null) falls back to x64.
        var subfolder = is64Bit == false ? "win-x86" : "win-x64";
        var path = Path.Combine(AppContext.BaseDirectory, "workers", subfolder, "SigningAgent.Worker.exe");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"Không tìm thấy tiến trình worker ({subfolder}) tại '{path}'.");
        }

        return path;
    }
}
