using Microsoft.Extensions.Logging;

namespace SigningAgent.Logging;

/// <summary>
/// Routes Microsoft.Extensions.Logging (Kestrel/ASP.NET Core internals, our own service code)
/// through <see cref="AgentLog"/> so every log line ends up in the shared, rotated log file.
/// </summary>
public class FileLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

    public void Dispose() { }

    private class FileLogger : ILogger
    {
        private readonly string _categoryName;

        public FileLogger(string categoryName) => _categoryName = categoryName;

        // No scope logging is captured — returning null is explicitly allowed by the contract.
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Trace and Debug are dropped here regardless of any configured logging filter.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // The category prefix lets Kestrel lines be told apart from agent lines in the shared
            // file.
            var message = $"[{_categoryName}] {formatter(state, exception)}";
            switch (logLevel)
            {
                case LogLevel.Warning:
                    AgentLog.Warn(message);
                    break;
                case LogLevel.Error:
                case LogLevel.Critical:
                    // Only Error and Critical pass the exception on; for lower levels it shows
                    // only if the formatter includes it.
                    AgentLog.Error(message, exception);
                    break;
                default:
                    AgentLog.Info(message);
                    break;
            }
        }
    }
}
