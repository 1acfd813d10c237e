/*
 * Keeps the agent's settings with their defaults and stores them as indented JSON in the user's
 * application data folder. Load falls back to defaults when the file is missing, holds JSON null,
 * or cannot be read or parsed. IsValidOrigin checks origin entries.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SigningAgent.Logging;

namespace SigningAgent.Config;

public class AgentOptions
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly Regex OriginPattern =
        new(@"^https?://[^/\s]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public int Port { get; set; } = 47215;

    public string[] AllowedOrigins { get; set; } = Array.Empty<string>();

    public string[] ExtraModulePaths { get; set; } = Array.Empty<string>();

    public int PinCacheMinutes { get; set; } = 15;

    /// <summary>Catalog vendor the chosen driver belongs to; null for a file that matches none.</summary>
    public string? SelectedVendorId { get; set; }

    public static string ConfigFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "SigningAgent", "config.json");

    public static AgentOptions Load()
    {
        var options = new AgentOptions();
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                var json = File.ReadAllText(ConfigFilePath);
                // Properties absent from the file keep their initializer defaults.
                options = JsonSerializer.Deserialize<AgentOptions>(json) ?? new AgentOptions();
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the defaults are used rather than the exception being
            // thrown.
            AgentLog.Error($"[config] Could not read {ConfigFilePath}. Using defaults.", ex);
        }

        return options;
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(ConfigFilePath)!;
        // Needed on first save, since the folder may not exist yet.
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(ConfigFilePath, json);
    }

    /// <summary>Accepts an origin entry only if it is a plain scheme + host (no path, no trailing slash).</summary>
    public static bool IsValidOrigin(string value) => OriginPattern.IsMatch(value.Trim());
}
