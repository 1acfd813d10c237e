/*
 * Loads the options, starts minimized when the --autostart argument is present, and runs MainForm
 * on an STA thread.
 */
using SigningAgent;
using SigningAgent.Config;
using SigningAgent.Windows;

internal class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        AgentOptions agentOptions = AgentOptions.Load();
        bool startMinimized = args.Contains("--autostart");

        ApplicationConfiguration.Initialize();

        using MainForm form = new(agentOptions, startMinimized);
        Application.Run(form);
    }
}
