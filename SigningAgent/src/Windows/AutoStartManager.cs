/*
 * Turns launching at sign-in on or off through a value under the current user's Run registry key.
 * The value holds the quoted path of the running executable followed by --autostart.
 */
using Microsoft.Win32;

namespace SigningAgent.Windows;

public static class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SigningAgent";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        var value = key?.GetValue(ValueName) as string;
        // Reports enabled only when the stored command matches this executable's command, ignoring
        // case. A value pointing to another location counts as off.
        return value != null && value.Equals(BuildCommandLine(), StringComparison.OrdinalIgnoreCase);
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                       ?? Registry.CurrentUser.CreateSubKey(RunKeyPath)!;
        if (enabled)
        {
            key.SetValue(ValueName, BuildCommandLine());
        }
        else
        {
            // Disabling when no value exists does nothing.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    private static string BuildCommandLine() => $"\"{GetExecutablePath()}\" --autostart";

    private static string GetExecutablePath() =>
        Environment.ProcessPath
        ?? throw new InvalidOperationException("Could not determine the running executable's path.");
}
