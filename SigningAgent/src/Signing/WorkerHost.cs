using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using SigningAgent.Logging;

namespace SigningAgent.Signing;

/// <summary>The worker process exited before sending a response (driver crash/exit mid-request).</summary>
public class WorkerExitedException : Exception
{
    public WorkerExitedException(string message) : base(message)
    {
    }
}

/// <summary>A worker did not respond within the per-request timeout and had to be killed/replaced.</summary>
public class WorkerTimeoutException : Exception
{
    public WorkerTimeoutException(string message) : base(message)
    {
    }
}

/// <summary>
/// Client for one long-lived worker process (see SigningAgent.Worker) hosting one PKCS#11 module.
/// Owns the Process handle and its pipes; sends one JSON request and reads one JSON response per call,
/// with a timeout on each response. Not thread-safe for concurrent Send calls — callers must
/// serialise (UsbTokenService does, per module path).
/// </summary>
internal sealed class WorkerHost : IDisposable
{
    public string ModulePath { get; }
    /// <summary>
    /// Starts at creation time, so a worker that never receives a request still counts as idle from
    /// the moment it starts.
    /// </summary>
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;
    public bool HasExited
    {
        get
        {
            // If the state cannot be read, the process is treated as exited, so it gets replaced
            // rather than reused.
            try { return _process.HasExited; }
            catch { return true; }
        }
    }

    private readonly Process _process;
    private readonly StringBuilder _stderrTail = new();
    /// <summary>
    /// Only the last 4000 chars of stderr are kept. Older text is cut from the front, possibly
    /// mid-line.
    /// </summary>
    private const int MaxStderrChars = 4000;

    private WorkerHost(string modulePath, Process process)
    {
        ModulePath = modulePath;
        _process = process;
    }

    public static WorkerHost Start(string workerExePath, string modulePath)
    {
        var startInfo = new ProcessStartInfo(workerExePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("Không khởi động được tiến trình worker.");

        var host = new WorkerHost(modulePath, process);
        // The handler is attached before BeginErrorReadLine, so no stderr line is delivered before
        // it exists.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            // The callback runs on a pool thread while Send may be reading the tail, hence the
            // lock.
            lock (host._stderrTail)
            {
                host._stderrTail.AppendLine(e.Data);
                if (host._stderrTail.Length > MaxStderrChars)
                {
                    host._stderrTail.Remove(0, host._stderrTail.Length - MaxStderrChars);
                }
            }
        };
        process.BeginErrorReadLine();
        return host;
    }

    /// <summary>Sends one request and waits up to <paramref name="timeout"/> for its response line.</summary>
    public JsonNode Send(JsonObject request, TimeSpan timeout)
    {
        // Stamped before the request as well, so a long request counts as activity.
        LastUsedUtc = DateTime.UtcNow;

        Task<string?> readTask;
        try
        {
            // Protocol: one JSON request per line on stdin, answered by one JSON line on stdout.
            _process.StandardInput.WriteLine(request.ToJsonString());
            _process.StandardInput.Flush();
            readTask = _process.StandardOutput.ReadLineAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            throw new WorkerExitedException("Tiến trình worker đã dừng." + StderrSuffix());
        }

        // WaitAny does not throw for a faulted read, which is handled below like end of stream.
        if (Task.WaitAny([readTask], timeout) < 0)
        {
            // The whole process tree is killed. The caller then discards this host.
            Kill();
            throw new WorkerTimeoutException("Tiến trình worker không phản hồi (driver có thể đang treo).");
        }

        string? line;
        try
        {
            // A faulted read is treated like end of stream, meaning the worker is gone.
            line = readTask.GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            line = null;
        }

        LastUsedUtc = DateTime.UtcNow;
        // A null or blank line means stdout closed without an answer.
        if (string.IsNullOrWhiteSpace(line))
        {
            var exitSuffix = HasExited ? " với mã " + SafeExitCode() : "";
            throw new WorkerExitedException("Worker thoát" + exitSuffix + ", không có phản hồi." + StderrSuffix());
        }

        // A non-JSON line throws from Parse. The caller then discards the worker.
        return JsonNode.Parse(line) ?? throw new InvalidOperationException("Worker trả về JSON không hợp lệ.");
    }

    private string StderrSuffix()
    {
        // stderr output can lag slightly behind the response pipe closing (process already exiting);
        // give the async error-data callback a brief chance to flush before snapshotting.
        if (HasExited)
        {
            // A short wait of up to 200 ms lets pending stderr callbacks land before the snapshot.
            _process.WaitForExit(200);
        }

        string tail;
        lock (_stderrTail)
        {
            tail = _stderrTail.ToString().Trim();
        }

        return string.IsNullOrEmpty(tail) ? "" : " " + tail;
    }

    private string SafeExitCode()
    {
        try
        {
            return _process.ExitCode.ToString();
        }
        catch
        {
            return "?";
        }
    }

    private void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        try
        {
            // Closing stdin asks the worker to exit. It gets 2 s before it is killed.
            _process.StandardInput.Close();
        }
        catch
        {
        }

        try
        {
            if (!_process.WaitForExit(2000))
            {
                Kill();
            }
        }
        catch
        {
            Kill();
        }

        _process.Dispose();
    }
}
