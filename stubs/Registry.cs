// Stand-in for the Windows registry (Microsoft.Win32.Registry), which Linux lacks: only the
// members AutoStartManager and Pkcs11RegistryScanner call. Each hive and view is a JSON file in
// the folder "WindowsRegistry" under the user's application data (~/.config/WindowsRegistry):
// HKEY_CURRENT_USER.json, HKEY_LOCAL_MACHINE.json (64-bit view, the default) and
// HKEY_LOCAL_MACHINE-32.json (32-bit view). A file maps a key path to its string values, e.g.
// { "SOFTWARE\\Vendor\\Key": { "Name": "value" } }, and can be written by hand.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryHive
{
    CurrentUser,
    LocalMachine,
}

public enum RegistryView
{
    Default,
    Registry64,
    Registry32,
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private static readonly object FileLock = new();

    private readonly string _filePath;
    private readonly string _path;

    private RegistryKey(string filePath, string path)
    {
        _filePath = filePath;
        _path = path;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        var fileName = hKey == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER"
            : view == RegistryView.Registry32 ? "HKEY_LOCAL_MACHINE-32" : "HKEY_LOCAL_MACHINE";
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsRegistry");
        return new RegistryKey(Path.Combine(folder, fileName + ".json"), "");
    }

    /// <summary>
    /// The writable flag is ignored in this stub, so a key opened without it still takes SetValue;
    /// the real RegistryKey throws UnauthorizedAccessException on SetValue through a key opened
    /// read-only.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Combine(name);
        var keys = Load();
        return keys.Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || IsBelow(k, path))
            ? new RegistryKey(_filePath, path)
            : null;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        var path = Combine(subkey);
        Update(keys => keys.TryAdd(path, NewValues()));
        return new RegistryKey(_filePath, path);
    }

    public object? GetValue(string? name) =>
        Load().TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out var value) ? value : null;

    public void SetValue(string? name, object value) => Update(keys =>
    {
        if (!keys.TryGetValue(_path, out var values))
        {
            keys[_path] = values = NewValues();
        }

        // Every value is stored and read back as a string in this stub, whereas the real registry
        // keeps an int as a DWORD and GetValue then returns an int.
        values[name ?? ""] = Convert.ToString(value) ?? "";
    });

    public void DeleteValue(string name, bool throwOnMissingValue) => Update(keys =>
    {
        var removed = keys.TryGetValue(_path, out var values) && values.Remove(name);
        if (!removed && throwOnMissingValue)
        {
            throw new ArgumentException($"No value '{name}' under '{_path}'.", nameof(name));
        }
    });

    public string[] GetSubKeyNames() => Load().Keys
        .Where(k => IsBelow(k, _path))
        .Select(k => k[(_path.Length == 0 ? 0 : _path.Length + 1)..].Split('\\')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Does nothing in this stub; the real RegistryKey releases its registry handle here.
    /// </summary>
    public void Dispose()
    {
    }

    private string Combine(string name) => _path.Length == 0 ? name.Trim('\\') : _path + "\\" + name.Trim('\\');

    private static bool IsBelow(string key, string parent) =>
        parent.Length == 0 || key.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> NewValues() => new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        lock (FileLock)
        {
            var keys = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_filePath))
            {
                return keys;
            }

            var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_filePath));
            foreach (var (path, values) in stored ?? [])
            {
                keys[path] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            }

            return keys;
        }
    }

    private void Update(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        lock (FileLock)
        {
            var keys = Load();
            change(keys);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(keys, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
        }
    }
}
