/*
 * Writes timestamped, levelled lines to the console and appends them to a file under the user's
 * application-data folder. Console and file failures are swallowed, so logging never throws to
 * callers. File access is serialised by one lock, and the file is rotated just before an append
 * once it reaches the size cap.
 */
namespace SigningAgent.Logging;

public static class AgentLog
{
    /// <summary>
    /// This is 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaxLogFileSizeBytes = 5 * 1024 * 1024;

    private static readonly object Lock = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "SigningAgent", "logs");

    private static string LogFilePath => Path.Combine(LogDirectory, "agent.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} — {exception}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";

        try
        {
            Console.WriteLine(line);
        }
        catch
        {
        }

        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(LogDirectory);
                // Rotation runs inside the lock so that the size check, copy and delete cannot
                // interleave with another thread's append.
                RotateIfNeeded();
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    private static void RotateIfNeeded()
    {
        var info = new FileInfo(LogFilePath);
        if (!info.Exists || info.Length < MaxLogFileSizeBytes)
        {
            return;
        }

        var backup = Path.Combine(LogDirectory, "agent.log.bak");
        // Overwriting keeps only one backup, so the previous backup is lost on each rotation.
        File.Copy(LogFilePath, backup, overwrite: true);
        File.Delete(LogFilePath);
    }
}
