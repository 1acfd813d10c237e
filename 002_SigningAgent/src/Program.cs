using SigningAgent.Config;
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
