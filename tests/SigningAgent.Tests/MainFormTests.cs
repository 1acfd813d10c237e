/*
 * Drives MainForm and its dialogs on the UI thread through the Ui helpers: it clicks buttons by
 * their text, answers dialogs and message boxes as they open, and pumps messages until the window
 * or service reaches a state. Each test starts with no config file and the token configuration
 * selected, and Open saves options to disk and loads them back before building the window, so the
 * form sees settings as a start from config.json does. Forms go into _forms, and Dispose disposes
 * their tray icons and then the forms on the UI thread. One test instead starts the built agent as
 * a separate process to check a failed start-up.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using SigningAgent.Config;
using SigningAgent.Windows;
using Xunit;

namespace SigningAgent.Tests;

/// <summary>The agent's window as Program starts it, driven through its own controls.</summary>
public sealed class MainFormTests : IDisposable
{
    private const string Origin = "https://einvoice.example";

    /// <summary>
    /// Every window a test made; disposed in Dispose together with its tray icon.
    /// </summary>
    private readonly List<Form> _forms = [];

    public MainFormTests()
    {
        SoftHsmToken.UseConf(SoftHsmToken.Shared.ConfPath);
        // No config file, so options load as defaults unless a test saves some.
        File.Delete(AgentOptions.ConfigFilePath);
    }

    public void Dispose()
    {
        Ui.Run(() =>
        {
            foreach (var form in _forms.Where(f => !f.IsDisposed))
            {
                // The tray icon is a private field, read by reflection and disposed before its
                // form.
                Ui.Field<NotifyIcon?>(form, "_trayIcon")?.Dispose();
                form.Dispose();
            }
        });
    }

    /// <summary>
    /// Saving and loading through the config file also tests the round trip; DoEvents lets the
    /// shown window handle its queued messages before the test looks at it.
    /// </summary>
    private MainForm Open(AgentOptions options, bool autoStart = false)
    {
        options.Save();
        var form = new MainForm(AgentOptions.Load(), autoStart);
        _forms.Add(form);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Options the service can start with: a free port, one allowed origin and the SoftHSM library
    /// as driver.
    /// </summary>
    private static AgentOptions Configured() => new()
    {
        Port = TestEnvironment.FreePort(),
        AllowedOrigins = [Origin],
        ExtraModulePaths = [SoftHsmToken.ModulePath],
    };

    /// <summary>
    /// The status label is the one whose text starts with Dịch vụ:; Single fails the test if there
    /// is not exactly one.
    /// </summary>
    private static string ServiceStatus(Form form) => Ui.All(form).OfType<Label>().Single(l => l.Text.StartsWith("Dịch vụ:")).Text;

    /// <summary>
    /// True if a TCP connection to the loopback port succeeds; a refused connection raises
    /// SocketException and gives false.
    /// </summary>
    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Clicks a tray menu item by its text, reached through the private _trayIcon field.
    /// </summary>
    private static void TrayMenu(MainForm form, string item) =>
        Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

    [Fact]
    public void Start_ShowsTheSettingsFromConfigJson()
    {
        Ui.Run(() =>
        {
            // Built before any config file exists, then after a truncated one is written: both
            // must fall back to the default port 47215 and no driver.
            var defaults = new MainForm(AgentOptions.Load(), false);
            File.WriteAllText(AgentOptions.ConfigFilePath, "{ \"Port\": ");
            var unreadable = new MainForm(AgentOptions.Load(), false);
            _forms.AddRange([defaults, unreadable]);
            // _forms holds only these two windows at this point.
            foreach (var form in _forms)
            {
                Assert.Contains(Ui.All(form), c => c.Text == "47215");
                Assert.Contains(Ui.All(form), c => c.Text == "Chưa chọn driver");
            }

            var saved = Open(new AgentOptions
            {
                Port = 47999,
                AllowedOrigins = [Origin, "http://localhost:5173"],
                ExtraModulePaths = [SoftHsmToken.ModulePath],
            });

            Assert.Contains(Ui.All(saved), c => c.Text == "47999");
            // Origins are shown one per line, joined with a newline.
            Assert.Contains(Ui.All(saved), c => c.Text == Origin + "\nhttp://localhost:5173");
            // The driver is shown both as file name and as full path.
            Assert.Contains(Ui.All(saved), c => c.Text == "libsofthsm2.so");
            Assert.Contains(Ui.All(saved), c => c.Text == SoftHsmToken.ModulePath);
            Assert.Equal("Dịch vụ: Chưa chạy", ServiceStatus(saved));
        });
    }

    [Fact]
    public void Service_StartsFromTheWindow_SignsWithThePinDialog_AndStopsFromTheTray()
    {
        Ui.Run(() =>
        {
            var options = Configured();
            var form = Open(options);

            // Starting hides the window to the tray and disables origin editing while the service
            // runs.
            Ui.Click(form, "Bắt đầu");
            Ui.PumpUntil(() => ServiceStatus(form) == "Dịch vụ: Đang chạy");
            Assert.False(form.Visible);
            Assert.False(Ui.Find<Button>(form, "Sửa...").Enabled);

            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{options.Port}") };
            var data = "<HDon>2</HDon>"u8.ToArray();
            var prompts = new List<string>();
            // The requests run on a pool thread because the PIN dialog opens on the UI thread this
            // test runs on, which must keep pumping messages meanwhile; Answering pumps until the
            // task ends and fills in the PIN when the dialog shows.
            var signing = Task.Run(async () =>
            {
                var certificates = (await http.GetFromJsonAsync<JsonObject>("/certificates"))!["certificates"]!.AsArray();
                var id = certificates.First(c => c!["subjectDn"]!.GetValue<string>().Contains("Nguyen Van A"))!["id"]!.GetValue<string>();
                // No digestAlgorithm is sent and the signature is checked with SHA256 below, so
                // that is the default.
                var response = await http.PostAsJsonAsync("/sign", new { certificateId = id, dataToSignBase64 = Convert.ToBase64String(data) });
                return (await response.Content.ReadFromJsonAsync<JsonObject>())!["signatureValueBase64"]!.GetValue<string>();
            });
            Ui.Answering(() => Ui.PumpUntil(() => signing.IsCompleted), dialog =>
            {
                Assert.IsType<PinDialogForm>(dialog);
                prompts.Add(Ui.All(dialog).OfType<Label>().Single().Text);
                Ui.All(dialog).OfType<TextBox>().Single().Text = SoftHsmToken.Pin;
                Ui.Click(dialog, "Xác nhận");
            });

            using var publicKey = SoftHsmToken.Shared.Certificates[0].GetRSAPublicKey()!;
            Assert.True(publicKey.VerifyData(data, Convert.FromBase64String(signing.Result), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // One prompt, with the token's label on its own line.
            Assert.Equal(["Nhập mã PIN cho:\nToken A"], prompts);

            // Stopping brings the window back and frees the port.
            TrayMenu(form, "Dừng dịch vụ");
            Ui.PumpUntil(() => ServiceStatus(form) == "Dịch vụ: Chưa chạy");
            Assert.True(form.Visible);
            Assert.False(Listening(options.Port));

            // With the service stopped, closing the window disposes it.
            form.Close();
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void Autostart_RunsTheServiceInTheTray_WhoseMenuOpensHidesAndExits_AndLogoffIsNotHeldUp()
    {
        Ui.Run(() =>
        {
            var options = Configured();
            var form = Open(options, autoStart: true);

            // With autoStart the service starts without a click and the window stays hidden.
            Ui.PumpUntil(() => ServiceStatus(form) == "Dịch vụ: Đang chạy");
            Assert.False(form.Visible);
            var menu = Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip!.Items.Cast<ToolStripItem>();
            // The first menu item shows the port in use.
            Assert.Equal($"Signing Agent — cổng {options.Port}", menu.First().Text);

            TrayMenu(form, "Mở cửa sổ chính");
            Assert.True(form.Visible);
            // While the service runs, closing only hides the window; the form is not disposed.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            // A logoff or shutdown is not held up by the running service.
            var logoff = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // OnFormClosing is protected, so it is invoked by reflection with a shutdown reason;
            // Cancel must stay false.
            typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, [logoff]);
            Assert.False(logoff.Cancel);

            // Exit stops the service and disposes the form.
            TrayMenu(form, "Thoát");
            Ui.PumpUntil(() => form.IsDisposed);
            Assert.False(Listening(options.Port));
        });
    }

    [Fact]
    public void FatalStartUpError_IsLoggedAndTheAutostartedAgentEnds()
    {
        // The built agent runs as its own process with --autostart; DISPLAY is removed so no
        // window can open and start-up fails.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SigningAgent"), "--autostart")
        {
            RedirectStandardOutput = true,
        };
        startInfo.Environment.Remove("DISPLAY");

        using var process = Process.Start(startInfo)!;
        // Output is drained before waiting, so a full pipe cannot keep the child blocked.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // The failed start-up still ends the process with exit code 0; the error shows only in the
        // log.
        Assert.Equal(0, process.ExitCode);
        var log = File.ReadAllText(Path.Combine(SigningAgent.Logging.AgentLog.LogDirectory, "agent.log"));
        Assert.Contains("[ERROR] Fatal error during start-up", log);
    }

    [Fact]
    public void Start_IsRefusedWithoutAnOriginOrADriver_OrWhenThePortIsTaken()
    {
        Ui.Run(() =>
        {
            // No origins: the message comes first, then the origins dialog opens, which the test
            // cancels.
            var noOrigin = Open(new AgentOptions { ExtraModulePaths = [SoftHsmToken.ModulePath] });
            var dialogs = new List<Form>();
            var messages = Ui.Answering(() => Ui.Click(noOrigin, "Bắt đầu"), dialog =>
            {
                dialogs.Add(dialog);
                Ui.Click(dialog, "Hủy");
            });
            Assert.Equal(["Cần cấu hình ít nhất một nguồn (CORS) được phép trước khi bắt đầu."], messages);
            Assert.IsType<AllowedOriginsForm>(Assert.Single(dialogs));

            var noDriver = Open(new AgentOptions { AllowedOrigins = [Origin] });
            messages = Ui.Answering(() => Ui.Click(noDriver, "Bắt đầu"));
            Assert.StartsWith("Cần chọn driver USB Token trước khi bắt đầu", Assert.Single(messages));

            var options = Configured();
            // Holding the port makes the host fail to bind; the failure arrives later, so the test
            // pumps until Start is enabled again.
            using var taken = new TcpListener(System.Net.IPAddress.Loopback, options.Port);
            taken.Start();
            var busyPort = Open(options);
            messages = Ui.Answering(() =>
            {
                Ui.Click(busyPort, "Bắt đầu");
                Ui.PumpUntil(() => Ui.Find<Button>(busyPort, "Bắt đầu").Enabled);
            });
            Assert.StartsWith("Không thể khởi động dịch vụ: ", Assert.Single(messages));

            // Every refused start leaves the service stopped and the window shown.
            foreach (var form in new[] { noOrigin, noDriver, busyPort })
            {
                Assert.Equal("Dịch vụ: Chưa chạy", ServiceStatus(form));
                Assert.True(form.Visible);
            }
        });
    }

    [Fact]
    public void OriginsDialog_AddsRefusesAndRemoves()
    {
        Ui.Run(() =>
        {
            // The dialog starts with Origin in its list.
            using var dialog = new AllowedOriginsForm([Origin]);
            dialog.Show();
            var list = Ui.All(dialog).OfType<ListBox>().Single();
            List<string> Add(string text)
            {
                Ui.All(dialog).OfType<TextBox>().Single().Text = text;
                return Ui.Answering(() => Ui.Click(dialog, "Thêm"));
            }

            // A trailing slash is dropped, a duplicate differing only in case and blank text are
            // skipped without a message, and a path or a non-http scheme each gives one message.
            Assert.Empty(Add("http://localhost:5173/"));
            Assert.Empty(Add("HTTPS://EINVOICE.EXAMPLE"));
            Assert.Empty(Add("  "));
            Assert.StartsWith("Địa chỉ không hợp lệ", Assert.Single(Add("https://a.example/path")));
            Assert.Single(Add("ftp://x"));
            Assert.Equal([Origin, "http://localhost:5173"], dialog.Origins);

            // Removing the selected entry keeps the rest in order.
            list.SelectedIndex = 0;
            Ui.Click(dialog, "Xóa mục đã chọn");
            Assert.Equal(["http://localhost:5173"], dialog.Origins);

            list.SelectedIndex = 0;
            Ui.Click(dialog, "Xóa mục đã chọn");
            // Saving an empty list is refused with a message and the dialog does not close:
            // DialogResult stays None.
            Assert.Equal(["Cần ít nhất một địa chỉ được phép."], Ui.Answering(() => Ui.Click(dialog, "Lưu")));
            Assert.Equal(DialogResult.None, dialog.DialogResult);
        });
    }

    [Fact]
    public void EditOrigins_SavesToConfigJsonAndShowsTheList_OrChangesNothingOnCancel()
    {
        Ui.Run(() =>
        {
            var form = Open(new AgentOptions { AllowedOrigins = [Origin] });
            // Opens the origins dialog from the window, adds one origin and closes with the given
            // button.
            void Edit(string origin, string closeWith) => Ui.Answering(() => Ui.Click(form, "Sửa..."), dialog =>
            {
                Ui.All(dialog).OfType<TextBox>().Single().Text = origin;
                Ui.Click(dialog, "Thêm");
                Ui.Click(dialog, closeWith);
            });

            // Lưu saves; Hủy after an add discards it, so only the first addition reaches
            // config.json and the window.
            Edit("http://localhost:5173", "Lưu");
            Edit("https://other.example", "Hủy");

            Assert.Equal([Origin, "http://localhost:5173"], AgentOptions.Load().AllowedOrigins);
            Assert.Contains(Ui.All(form), c => c.Text == Origin + "\nhttp://localhost:5173");
        });
    }

    [Fact]
    public void Recheck_ReportsTheTokenStatusInABoxAndInColour()
    {
        Ui.Run(() =>
        {
            // Opens a window, clicks Kiểm tra lại, and returns the one message shown with the RGB
            // of the label showing the same text.
            string Check(AgentOptions options)
            {
                var form = Open(options);
                var message = Assert.Single(Ui.Answering(() => Ui.Click(form, "Kiểm tra lại"), expectMessages: 1));
                var colour = Ui.All(form).OfType<Label>().Single(l => l.Text == message).ForeColor;
                return $"{message} {colour.R},{colour.G},{colour.B}";
            }

            // Ready is shown in 22,130,76; the two warnings below in 180,95,6.
            Assert.Equal("Đã kết nối USB Token — 2 chứng thư số sẵn sàng. 22,130,76", Check(Configured()));
            Assert.StartsWith("Chưa cấu hình driver USB Token", Check(new AgentOptions()));
            Assert.EndsWith(" 180,95,6", Check(new AgentOptions()));

            // Not restored here; the next test's constructor selects the token configuration
            // again.
            SoftHsmToken.UseConf(SoftHsmToken.Shared.EmptyConfPath);
            Assert.Equal("Đã tìm thấy driver nhưng chưa phát hiện USB Token nào cắm vào máy (hoặc token không có chứng thư số). 180,95,6", Check(Configured()));
        });
    }

    [Fact]
    public void ConfigFolderAndLogFile_GoToTheDesktopOpener()
    {
        Ui.Run(() =>
        {
            var bin = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "bin")).FullName;
            var opened = Path.Combine(TestEnvironment.Root, "opened.txt");
            // A shell script named xdg-open, put first on PATH, appends each argument it gets to
            // opened.txt, one per line.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            // Mode rwxr-xr-x, so the script can be run.
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
            var logPath = Path.Combine(SigningAgent.Logging.AgentLog.LogDirectory, "agent.log");
            // Deleted first; the assertion at the end shows that opening the log creates the file
            // again.
            File.Delete(logPath);
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                var form = Open(new AgentOptions());
                Ui.Click(form, "Mở thư mục cấu hình");
                Ui.Click(form, "Mở tệp nhật ký (log)");
                // The opener runs as a separate process, so the test pumps until both lines are
                // written.
                Ui.PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            }
            finally
            {
                // PATH is restored even if the window fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // The config folder and then the log file, in click order.
            Assert.Equal([TestEnvironment.ConfigFolder, logPath], File.ReadAllLines(opened));
            Assert.True(File.Exists(logPath));
        });
    }

    [Fact]
    public void StartWithWindows_WritesTheRunValue_ReadsItBack_AndRemovesIt()
    {
        Ui.Run(() =>
        {
            // Created up front so the Run key exists; this handle reads the registry file on every
            // GetValue, so it sees what the window writes.
            using var runKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Each call opens a new window, so Checked shows what that window reads back from the
            // registry.
            CheckBox Box() => Ui.Find<CheckBox>(Open(new AgentOptions()), "Khởi động cùng Windows");
            // CheckBox.OnClick is protected and toggles Checked; it is invoked by reflection to
            // click without a mouse.
            void Toggle(CheckBox box) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(box, [EventArgs.Empty]);

            var box = Box();
            Assert.False(box.Checked);
            Toggle(box);
            // The Run value quotes the executable path and adds --autostart.
            Assert.Equal($"\"{Environment.ProcessPath}\" --autostart", runKey.GetValue("SigningAgent"));

            box = Box();
            Assert.True(box.Checked);
            Toggle(box);
            // Unticking deletes the value, and a new window shows the box cleared.
            Assert.Null(runKey.GetValue("SigningAgent"));
            Assert.False(Box().Checked);
        });
    }
}
