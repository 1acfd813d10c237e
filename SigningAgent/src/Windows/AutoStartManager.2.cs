using Microsoft.Win32;

namespace SigningAgent.Windows;

/// <summary>
/// Manages the process's own <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>
/// entry — a single value, so enable/disable don't collide with other
/// autostart-capable software. The value embeds <c>--autostart</c> so the
/// app knows to start minimized to the tray rather than popping a window up
/// on login.
/// </summary>
public static class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SigningAgent";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        string? value = key?.GetValue(ValueName) as string;
        // Enabled only when the stored command matches this executable exactly; an entry from a
        // moved or older install counts as disabled.
        return value is not null && value.Equals(BuildCommandLine(), StringComparison.OrdinalIgnoreCase);
    }

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);

        if (enabled)
        {
            key.SetValue(ValueName, BuildCommandLine());
        }
        else
        {
            // Disabling when no entry exists is a no-op rather than an error.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// The path is quoted so a path containing spaces stays one argument.
    /// </summary>
    private static string BuildCommandLine() => $"\"{GetExecutablePath()}\" --autostart";

    private static string GetExecutablePath()
        => Environment.ProcessPath ?? throw new InvalidOperationException("Could not determine the running executable's path.");
}
