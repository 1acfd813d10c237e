/*
 * Starts the agent: loads the options, sets up WinForms and runs MainForm, passing whether
 * "--autostart" was given. Any start-up exception is logged by HandleFatalError.
 */
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Windows;

// Autostart is checked here too, because Run can throw before its own check.
try
{
    Run(args);
}
catch (Exception ex)
{
    HandleFatalError(ex, args.Contains("--autostart"));
}

static void Run(string[] args)
{
    var options = AgentOptions.Load();
    var isAutoStart = args.Contains("--autostart");
    ApplicationConfiguration.Initialize();
    using var mainForm = new MainForm(options, isAutoStart);
    Application.Run(mainForm);
}

static void HandleFatalError(Exception ex, bool isAutoStart)
{
    AgentLog.Error("Fatal error during start-up", ex);
    // An autostart launch shows no dialog, so a start-up failure then leaves only the log entry.
    if (!isAutoStart)
    {
        MessageBox.Show("Signing Agent không thể khởi động: " + ex.Message, "Signing Agent",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
