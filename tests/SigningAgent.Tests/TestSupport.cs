using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Forms, environment variables and the shared SoftHSM token don't mix with parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SigningAgent.Tests;

internal static class TestEnvironment
{
    public static readonly string Root = Directory.CreateTempSubdirectory("signing-agent-tests-").FullName;

    /// <summary>
    /// Runs before any test: the agent's config.json, log and registry stand-in go to a folder of
    /// the tests' own, and Mono's WinForms gets the switch that NOTES.md names.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
        Directory.CreateDirectory(ConfigFolder);
    }

    public static string ConfigFolder => Path.Combine(Root, "config", "SigningAgent");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Run(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{fileName} {string.Join(' ', arguments)}: {output.Result}{error}");
    }
}

/// <summary>
/// SoftHSM2 standing in for the USB token: "Token A" with two RSA keys and their certificates
/// (CKA_ID 01 and 02), made once in the tests' folder. SOFTHSM2_CONF points at it, so the worker
/// processes that the tests start see it.
/// </summary>
internal sealed class SoftHsmToken
{
    public const string ModulePath = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";

    private static readonly Lazy<SoftHsmToken> Instance = new(() => new SoftHsmToken());

    public static SoftHsmToken Shared => Instance.Value;

    public string ConfPath { get; }

    /// <summary>A SoftHSM configuration whose folder holds no initialized token.</summary>
    public string EmptyConfPath { get; }

    public X509Certificate2[] Certificates { get; }

    private SoftHsmToken()
    {
        var folder = Directory.CreateTempSubdirectory("softhsm-").FullName;
        EmptyConfPath = WriteConf(folder, "empty");
        ConfPath = WriteConf(folder, "token");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", ConfPath);

        TestEnvironment.Run("softhsm2-util", "--init-token", "--free", "--label", "Token A", "--pin", Pin, "--so-pin", "5678");
        Certificates =
        [
            Import(folder, "01", "Nguyen Van A"),
            Import(folder, "02", "Tran Thi B"),
        ];
    }

    public static void UseConf(string confPath) => Environment.SetEnvironmentVariable("SOFTHSM2_CONF", confPath);

    private static string WriteConf(string folder, string name)
    {
        var tokenFolder = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        var confPath = Path.Combine(folder, name + ".conf");
        File.WriteAllText(confPath, $"directories.tokendir = {tokenFolder}\nobjectstore.backend = file\n");
        return confPath;
    }

    private static X509Certificate2 Import(string folder, string id, string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}, O=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        var keyPath = Path.Combine(folder, id + ".pem");
        var certificatePath = Path.Combine(folder, id + ".der");
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllBytes(certificatePath, certificate.RawData);
        TestEnvironment.Run("softhsm2-util", "--import", keyPath, "--token", "Token A", "--label", name, "--id", id, "--pin", Pin);
        TestEnvironment.Run("pkcs11-tool", "--module", ModulePath, "--token-label", "Token A", "--login", "--pin", Pin,
            "--write-object", certificatePath, "--type", "cert", "--id", id, "--label", name);
        return X509CertificateLoader.LoadCertificate(certificate.RawData);
    }
}

/// <summary>Drives Mono's WinForms from a test: pumps messages and answers the modal windows.</summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = [];

    /// <summary>
    /// One thread for every window of the tests, as the agent has under Application.Run: Mono's
    /// WindowsFormsSynchronizationContext posts to the thread that first made it.
    /// </summary>
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in Work.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true,
        };
        thread.Start();
        return thread;
    }

    /// <summary>Runs a test's body on the UI thread.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
    public static void PumpUntil(Func<bool> condition, int seconds = 30)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(seconds), "Timed out waiting on the window.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs the action; each modal window that opens meanwhile is handed to the answer, which must
    /// close it. Returns the titles and texts of the message boxes seen.
    /// </summary>
    public static List<string> Answering(Action action, Action<Form>? answer = null, int expectMessages = 0)
    {
        var before = Application.OpenForms.Cast<Form>().ToHashSet();
        var handled = new HashSet<Form>();
        var messages = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !before.Contains(f)).ToList())
            {
                if (!handled.Add(form))
                {
                    continue;
                }

                if (form.GetType().Name == "MessageBoxForm")
                {
                    messages.Add(MessageText(form));
                    form.Close();
                }
                else if (answer is not null)
                {
                    answer(form);
                }
            }
        };
        timer.Start();
        action();
        PumpUntil(() => messages.Count >= expectMessages);
        timer.Stop();
        return messages;
    }

    /// <summary>Mono's message box draws its text itself; the text is one of its string fields.</summary>
    private static string MessageText(Form messageBox) => string.Join(" | ", messageBox.GetType()
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(f => f.FieldType == typeof(string))
        .Select(f => f.GetValue(messageBox) as string)
        .Where(s => !string.IsNullOrEmpty(s) && s != messageBox.Text));

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Find<T>(Control parent, string text) where T : Control =>
        All(parent).OfType<T>().First(c => c.Text == text);

    public static void Click(Control parent, string buttonText) => Find<Button>(parent, buttonText).PerformClick();

    public static T Field<T>(object owner, string name) => (T)owner.GetType()
        .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}
