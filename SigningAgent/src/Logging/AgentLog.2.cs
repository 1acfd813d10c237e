namespace SigningAgent.Logging;

/// <summary>
/// Records agent activity (and the exact reason behind certificate problems) to both the
/// console output and a log file under %APPDATA%\SigningAgent\logs\, so issues
/// can be diagnosed after the fact. The log file rotates to agent.log.bak once it exceeds
/// <see cref="MaxLogFileSizeBytes"/>, keeping at most two ~5 MB files.
/// </summary>
public static class AgentLog
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "SigningAgent", "logs");

    private static string LogFilePath => Path.Combine(LogDirectory, "agent.log");

    /// <summary>
    /// Rotation happens at or above this size, so agent.log plus agent.log.bak stay near 10 MB
    /// combined.
    /// </summary>
    private const long MaxLogFileSizeBytes = 5L * 1024 * 1024; // 5 MB

    private static readonly object Lock = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} — {exception}");

    private static void Write(string level, string message)
    {
        // Local time is used, so timestamps follow the machine's clock and time zone.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";

        try { Console.WriteLine(line); } catch { /* console may not be attached */ }

        try
        {
            // The lock only serialises writers within this process; it keeps rotation and append
            // from interleaving between threads.
            lock (Lock)
            {
                Directory.CreateDirectory(LogDirectory);
                RotateIfNeeded();
                // Each call reopens the file, so a file deleted from outside is simply recreated
                // on the next line.
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never crash the agent.
        }
    }

    /// <summary>Keeps agent.log at or under <see cref="MaxLogFileSizeBytes"/> (no-op if smaller or missing).</summary>
    private static void RotateIfNeeded()
    {
        var file = new FileInfo(LogFilePath);
        if (!file.Exists || file.Length < MaxLogFileSizeBytes) return;

        var archivedPath = Path.Combine(LogDirectory, "agent.log.bak");
        // Any previous backup is overwritten, so only one older file is ever kept.
        File.Copy(LogFilePath, archivedPath, overwrite: true);
        File.Delete(LogFilePath);
    }
}
