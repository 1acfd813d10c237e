/*
 * Runs the desktop window that controls a local signing service: it builds the host with
 * `AgentHostFactory`, starts and stops it, and keeps a tray icon while it runs. The window also
 * edits the allowed CORS origins and the USB Token driver path stored in `AgentOptions`, and saves
 * each change right away. Token status checks run off the UI thread through `UsbTokenService`, and
 * the results are marshalled back with `Invoke`. The service should only be started once origins
 * and a driver are set, because `StartServiceAsync` checks both before it builds the host. A
 * successful start hides the window to the tray, and stopping brings it back.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Signing;
using SigningAgent.Vendors;

namespace SigningAgent.Windows;

/// <summary>
/// Main window whose running state is defined entirely by `_app`: a non-null host means the service
/// is running. `_reallyClosing` separates a real exit from the X button, which only hides the
/// window while the service runs.
/// </summary>
public class MainForm : Form
{
    private const string AppTitle = "Signing Agent";
    /// <summary>
    /// Loaded on first use and reused for both the window and the tray icon. If the executable's
    /// icon cannot be read, or the extraction throws, the stock application icon is used instead.
    /// </summary>
    private static readonly Lazy<Icon> AppIcon = new(() =>
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    });

    // Palette: clean neutral base with a single blue accent and restrained state colors.
    private static readonly Color AccentColor = Color.FromArgb(37, 99, 235);
    /// <summary>
    /// `OkColor` marks a ready or running state, `WarnColor` marks missing configuration or a
    /// non-ready token, and `ErrorColor` is used for token errors and for the Stop button.
    /// </summary>
    private static readonly Color OkColor = Color.FromArgb(22, 130, 76);
    private static readonly Color WarnColor = Color.FromArgb(180, 95, 6);
    private static readonly Color ErrorColor = Color.FromArgb(190, 40, 40);
    private static readonly Color MutedColor = Color.FromArgb(107, 114, 128);
    private static readonly Color HelperColor = Color.FromArgb(130, 130, 130);
    /// <summary>
    /// Time budget for auto-detection, checked before each probe starts. A probe that is already
    /// running is not cut off when the budget runs out.
    /// </summary>
    private static readonly TimeSpan MaxAutoDetectDuration = TimeSpan.FromSeconds(60);

    private readonly AgentOptions _options;
    private readonly UsbTokenService _tokenService;
    /// <summary>
    /// Web host for the signing service. It is non-null only between a successful
    /// `StartServiceAsync` and the next `StopServiceAsync`.
    /// </summary>
    private WebApplication? _app;
    private NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only by `ExitAsync`, so that `OnFormClosing` lets the close go ahead instead of hiding
    /// the window to the tray.
    /// </summary>
    private bool _reallyClosing;

    // Deduplicates concurrent RefreshTokenStatus calls into one shared task,
    // so they all share the resulting status.
    private Task<AgentStatus>? _statusCheckTask;
    /// <summary>
    /// Guards reads and writes of `_statusCheckTask`, which is reached from both
    /// `RefreshTokenStatus` and `CheckStatusFreshAsync`.
    /// </summary>
    private readonly object _statusCheckLock = new();

    private readonly Label _statusDotLabel;
    private readonly Label _serviceStatusLabel;
    private readonly Label _originsValueLabel;
    private readonly Button _editOriginsButton;
    private readonly Label _tokenStatusLabel;
    private readonly Label _driverNameLabel;
    private readonly Label _driverPathLabel;
    private readonly Button _changeDriverButton;
    private readonly CheckBox _autoStartCheckBox;
    private readonly Button _startStopButton;

    /// <summary>
    /// Delays are in milliseconds: each tip stays up 15 s and appears after 0.4 s.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        AutoPopDelay = 15000,
        InitialDelay = 400,
        ReshowDelay = 200,
    };

    /// <summary>
    /// Upper bound on how many driver candidates `RunAutoDetectAsync` probes at the same time.
    /// </summary>
    private const int MaxParallelProbes = 4;

    /// <summary>
    /// Builds every control by hand with fixed pixel positions inside a 500×558 client area.
    /// `AutoScaleMode.Dpi` with a 96-DPI base scales these positions on high-DPI screens.
    /// `PromptPin` is handed to the token service so that it can ask the user for a PIN through
    /// this window.
    /// </summary>
    public MainForm(AgentOptions options, bool startImmediatelyAndMinimize)
    {
        _options = options;
        _tokenService = new UsbTokenService(options, PromptPin);

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = AppTitle;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        BackColor = Color.White;
        ClientSize = new Size(500, 558);

        var titleLabel = new Label
        {
            Text = AppTitle,
            Location = new Point(20, 16),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 30, 30),
        };

        var subtitleLabel = new Label
        {
            Text = "Ứng dụng ký số bằng USB Token cho trình duyệt trên máy này",
            Location = new Point(21, 46),
            AutoSize = true,
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = HelperColor,
        };

        var connectionGroup = MakeGroupBox("Kết nối", new Point(20, 78), new Size(460, 120));
        var portCaption = MakeCaption("Cổng lắng nghe:", new Point(16, 26));
        var portValueLabel = new Label
        {
            Text = options.Port.ToString(),
            Location = new Point(150, 26),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
        };
        var originsCaption = MakeCaption("Trang web được phép kết nối (CORS):", new Point(16, 52));
        _originsValueLabel = new Label
        {
            Location = new Point(16, 70),
            Size = new Size(340, 34),
            AutoSize = false,
        };
        _editOriginsButton = MakeButton("Sửa...", new Point(364, 66), new Size(80, 26));
        _editOriginsButton.Click += (_, _) => EditAllowedOrigins(false);
        _toolTip.SetToolTip(_editOriginsButton, "Chọn địa chỉ (URL) của trang hóa đơn điện tử được phép gọi ứng dụng này.\nChỉ những trang trong danh sách mới ký được qua USB Token.");
        connectionGroup.Controls.AddRange(new Control[] { portCaption, portValueLabel, originsCaption, _originsValueLabel, _editOriginsButton });

        var tokenGroup = MakeGroupBox("USB Token", new Point(20, 210), new Size(460, 166));
        var driverCaption = MakeCaption("Driver USB Token:", new Point(16, 24));
        _driverNameLabel = new Label
        {
            Location = new Point(16, 42),
            Size = new Size(312, 22),
            AutoEllipsis = true,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
        };
        _driverPathLabel = new Label
        {
            Location = new Point(16, 64),
            Size = new Size(312, 20),
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = HelperColor,
        };
        _changeDriverButton = MakeButton("Chọn driver...", new Point(336, 40), new Size(108, 28));
        _changeDriverButton.Click += async (_, _) => await OnChangeDriverClickAsync();
        _toolTip.SetToolTip(_changeDriverButton, "Tìm tự động, chọn nhà cung cấp chữ ký số, hoặc chọn file driver (.dll) của phần mềm USB Token.");
        var tokenStatusCaption = MakeCaption("Trạng thái USB Token:", new Point(16, 96));
        // The label starts out as either "no driver selected" or "not checked yet". It is not
        // filled with a real result until the user runs a check or picks a driver.
        _tokenStatusLabel = new Label
        {
            Text = options.ExtraModulePaths.Length == 0 ? "Chưa chọn driver" : "Chưa kiểm tra",
            Location = new Point(16, 114),
            Size = new Size(312, 42),
            AutoSize = false,
            ForeColor = MutedColor,
        };
        var recheckButton = MakeButton("Kiểm tra lại", new Point(336, 112), new Size(108, 26));
        recheckButton.Click += (_, _) => RefreshTokenStatus(true);
        _toolTip.SetToolTip(recheckButton, "Kiểm tra xem USB Token đã cắm, driver đã đọc được, và chứng thư số có hợp lệ hay không.");
        tokenGroup.Controls.AddRange(new Control[] { driverCaption, _driverNameLabel, _driverPathLabel, _changeDriverButton, tokenStatusCaption, _tokenStatusLabel, recheckButton });

        var otherGroup = MakeGroupBox("Khác", new Point(20, 388), new Size(460, 94));
        _autoStartCheckBox = new CheckBox
        {
            Text = "Khởi động cùng Windows",
            Location = new Point(16, 26),
            AutoSize = true,
            Checked = TryIsAutoStartEnabled(),
        };
        // Uses `Click` rather than `CheckedChanged`, so that setting `Checked` back in code after
        // a failed registry write does not trigger another write.
        _autoStartCheckBox.Click += (_, _) => OnAutoStartClicked();
        _toolTip.SetToolTip(_autoStartCheckBox, "Tự động chạy ứng dụng (thu nhỏ xuống khay hệ thống) mỗi khi đăng nhập Windows,\nkhông cần mở tay và bấm Bắt đầu mỗi lần.");
        var openConfigButton = MakeButton("Mở thư mục cấu hình", new Point(16, 56), new Size(214, 28));
        openConfigButton.Click += (_, _) => OpenConfigFolder();
        _toolTip.SetToolTip(openConfigButton, "Mở thư mục chứa file cấu hình (config.json) trên máy này.");
        var openLogButton = MakeButton("Mở tệp nhật ký (log)", new Point(238, 56), new Size(206, 28));
        openLogButton.Click += (_, _) => OpenLogFile();
        _toolTip.SetToolTip(openLogButton, "Mở file ghi lại hoạt động và lỗi của ứng dụng — hữu ích khi cần báo lỗi cho bộ phận hỗ trợ.");
        otherGroup.Controls.AddRange(new Control[] { _autoStartCheckBox, openConfigButton, openLogButton });

        var footerPanel = new Panel
        {
            Location = new Point(20, 494),
            Size = new Size(460, 48),
            BackColor = Color.FromArgb(247, 248, 250),
        };

        _statusDotLabel = new Label
        {
            Text = "●",
            Location = new Point(14, 12),
            AutoSize = true,
            Font = new Font("Segoe UI", 12F),
            ForeColor = MutedColor,
        };

        _serviceStatusLabel = new Label
        {
            Text = "Dịch vụ: Chưa chạy",
            Location = new Point(34, 15),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
        };

        _startStopButton = new Button
        {
            Text = "Bắt đầu",
            Location = new Point(324, 8),
            Size = new Size(124, 32),
            BackColor = AccentColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        // With a flat style and no border, the button shows only its background colour, which
        // `StartServiceAsync` and `StopServiceAsync` swap between accent blue and red.
        _startStopButton.FlatAppearance.BorderSize = 0;
        _startStopButton.Click += async (_, _) => await OnStartStopClickAsync();
        _toolTip.SetToolTip(_startStopButton, "Bắt đầu: khởi động dịch vụ ký USB Token và thu nhỏ xuống khay hệ thống.\nDừng: tắt hẳn dịch vụ — trang web sẽ không còn kết nối được nữa.");

        footerPanel.Controls.AddRange(new Control[] { _statusDotLabel, _serviceStatusLabel, _startStopButton });
        Controls.AddRange(new Control[] { titleLabel, subtitleLabel, connectionGroup, tokenGroup, otherGroup, footerPanel });
        // Layout was suspended during construction so that adding dozens of controls does not
        // relayout after each one. Resuming and performing layout once applies the final
        // positions.
        ResumeLayout(false);
        PerformLayout();

        UpdateOriginsLabel();
        UpdateDriverDisplay();

        FormClosing += OnFormClosing;

        // `StartServiceAsync` hides the window once the service is up. The window is therefore
        // briefly shown and then moves to the tray, unless origins or a driver are missing, in
        // which case it stays up with a warning.
        if (startImmediatelyAndMinimize)
        {
            // Started from the Windows Startup entry: start the service right away.
            Shown += async (_, _) => await OnStartStopClickAsync();
        }
    }

    /// <summary>
    /// Shared style helpers keep fonts and colours the same across groups, captions, helper texts
    /// and buttons.
    /// </summary>
    private static GroupBox MakeGroupBox(string title, Point location, Size size)
    {
        return new GroupBox
        {
            Text = title,
            Location = location,
            Size = size,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 60, 60),
        };
    }

    private static Label MakeCaption(string text, Point location)
    {
        return new Label
        {
            Text = text,
            Location = location,
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(60, 60, 60),
        };
    }

    private static Label MakeHelper(string text, Point location, int width)
    {
        return new Label
        {
            Text = text,
            Location = location,
            Size = new Size(width, 32),
            AutoSize = false,
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = HelperColor,
        };
    }

    private static Button MakeButton(string text, Point location, Size size)
    {
        return new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.System,
        };
    }

    /// <summary>
    /// With no origins, the label shows a warning-coloured hint instead of an empty box. Otherwise
    /// it lists one origin per line, and the 34-pixel fixed height shows about two lines.
    /// </summary>
    private void UpdateOriginsLabel()
    {
        _originsValueLabel.Text = _options.AllowedOrigins.Length == 0
            ? "(chưa cấu hình — bấm \"Sửa...\" để thêm)"
            : string.Join("\n", _options.AllowedOrigins);
        _originsValueLabel.ForeColor = _options.AllowedOrigins.Length == 0 ? WarnColor : Color.Black;
    }

    private bool IsRunning => _app is not null;

    /// <summary>
    /// A single button toggles the service, choosing the action from `IsRunning`.
    /// </summary>
    private async Task OnStartStopClickAsync()
    {
        if (IsRunning)
        {
            await StopServiceAsync();
        }
        else
        {
            await StartServiceAsync();
        }
    }

    /// <summary>
    /// Preconditions are checked in order. With no origins, the origins editor opens and the start
    /// continues only if at least one origin was saved. With no driver, the start is abandoned and
    /// focus moves to the driver button. After a successful start, editing origins is disabled
    /// until `StopServiceAsync` enables it again.
    /// </summary>
    private async Task StartServiceAsync()
    {
        if (_options.AllowedOrigins.Length == 0)
        {
            MessageBox.Show(this, "Cần cấu hình ít nhất một nguồn (CORS) được phép trước khi bắt đầu.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            EditAllowedOrigins();
            if (_options.AllowedOrigins.Length == 0)
            {
                return;
            }
        }

        if (_options.ExtraModulePaths.Length == 0)
        {
            MessageBox.Show(this, "Cần chọn driver USB Token trước khi bắt đầu — bấm \"Chọn driver...\" trong mục \"USB Token\".", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _changeDriverButton.Focus();
            return;
        }

        // Disabled while starting so a second click cannot build a second host. On failure _app is
        // disposed and cleared so IsRunning reports stopped again.
        _startStopButton.Enabled = false;
        try
        {
            _app = AgentHostFactory.Build(_options, true, _tokenService);
            await _app.StartAsync();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Failed to start the service", ex);
            MessageBox.Show(this, "Không thể khởi động dịch vụ: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // `Build` itself may have thrown, in which case `_app` is still null and there is
            // nothing to dispose.
            if (_app is not null)
            {
                await _app.DisposeAsync();
            }

            _app = null;
            _startStopButton.Enabled = true;
            return;
        }

        AgentLog.Info($"{AppTitle} starting — listening on http://127.0.0.1:{_options.Port}");
        SetServiceStatus(running: true);
        _startStopButton.Text = "Dừng";
        _startStopButton.BackColor = ErrorColor;
        _startStopButton.Enabled = true;
        _editOriginsButton.Enabled = false;
        ShowTrayIcon();
        Hide();
    }

    /// <summary>
    /// Can be reached from the window button, from the tray menu and from `ExitAsync`. The UI is
    /// reset to stopped in every case, including when `_app` is already null.
    /// </summary>
    private async Task StopServiceAsync()
    {
        _startStopButton.Enabled = false;

        if (_app is not null)
        {
            try
            {
                // The inner `finally` makes `DisposeAsync` run even when `StopAsync` throws. The
                // outer `catch` then only logs, so a failed stop never leaves the UI stuck.
                try
                {
                    await _app.StopAsync();
                }
                finally
                {
                    await _app.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("Error while stopping the service", ex);
            }
            // Disposed and cleared even when stopping throws, so the UI always returns to the
            // stopped state.
            _app = null;
        }

        SetServiceStatus(running: false);
        _startStopButton.Text = "Bắt đầu";
        _startStopButton.BackColor = AccentColor;
        _startStopButton.Enabled = true;
        _editOriginsButton.Enabled = true;
        HideTrayIcon();
        // Brings the window back from the tray, because the tray icon, the only other way in, was
        // just removed.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void SetServiceStatus(bool running)
    {
        _serviceStatusLabel.Text = running ? "Dịch vụ: Đang chạy" : "Dịch vụ: Chưa chạy";
        _statusDotLabel.ForeColor = running ? OkColor : MutedColor;
    }

    /// <summary>
    /// Does nothing if an icon already exists, so repeated starts do not stack icons in the tray.
    /// The first menu item is a disabled header that shows the port.
    /// </summary>
    private void ShowTrayIcon()
    {
        if (_trayIcon is not null)
        {
            return;
        }

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add(new ToolStripMenuItem($"{AppTitle} — cổng {_options.Port}") { Enabled = false });
        trayMenu.Items.Add(new ToolStripMenuItem("Mở cửa sổ chính", null, (_, _) =>
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }));
        trayMenu.Items.Add(new ToolStripMenuItem("Dừng dịch vụ", null, async (_, _) => await StopServiceAsync()));
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(new ToolStripMenuItem("Thoát", null, async (_, _) => await ExitAsync()));

        _trayIcon = new NotifyIcon
        {
            Icon = AppIcon.Value,
            Text = "Signing Agent — đang chạy",
            Visible = true,
            ContextMenuStrip = trayMenu,
        };
        _trayIcon.DoubleClick += (_, _) =>
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        };
    }

    /// <summary>
    /// The context menu is created anew in each `ShowTrayIcon`, so it is disposed here along with
    /// the icon. Hiding the icon before disposing it takes it out of the tray immediately.
    /// </summary>
    private void HideTrayIcon()
    {
        if (_trayIcon is null)
        {
            return;
        }

        _trayIcon.Visible = false;
        _trayIcon.ContextMenuStrip?.Dispose();
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    /// <summary>
    /// `_reallyClosing` must be set before `Close()`; otherwise `OnFormClosing` would cancel the
    /// close and only hide the window. The service is stopped first so that the host is disposed
    /// before the window goes away.
    /// </summary>
    private async Task ExitAsync()
    {
        _reallyClosing = true;

        if (IsRunning)
        {
            await StopServiceAsync();
        }

        HideTrayIcon();
        Close();
    }

    /// <summary>
    /// Cancels the close only for a user close while the service runs. Any other reason, such as a
    /// system shutdown, or a stopped service lets the form close normally.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_reallyClosing)
        {
            return;
        }

        // When the service is stopped, the X button closes the form normally, and a logoff or
        // shutdown always closes it.
        if (IsRunning && e.CloseReason == CloseReason.UserClosing)
        {
            // The X button hides to the tray rather than exiting, to keep the
            // service running.
            e.Cancel = true;
            Hide();
        }
    }

    /// <summary>
    /// Starts a check only when none is in flight. A call that arrives during a running check
    /// attaches to that same task and gets its result. For example, two quick clicks on Recheck
    /// lead to one `GetStatus` call and two `ApplyTokenStatus` calls. The continuation runs on the
    /// thread pool, so `ApplyTokenStatus` marshals itself back to the UI thread.
    /// </summary>
    private void RefreshTokenStatus(bool showDialogWhenChecked = false)
    {
        Task<AgentStatus> statusTask;
        lock (_statusCheckLock)
        {
            var current = _statusCheckTask;
            if (current is null || current.IsCompleted)
            {
                _tokenStatusLabel.Text = "Đang kiểm tra...";
                _tokenStatusLabel.ForeColor = MutedColor;
                _statusCheckTask = Task.Run(CheckStatusOnce);
            }
            statusTask = _statusCheckTask;
        }

        // `t.Result` does not throw here in practice, because `CheckStatusOnce` turns every
        // exception into an `Error` status.
        statusTask.ContinueWith(t => ApplyTokenStatus(t.Result, showDialogWhenChecked), TaskScheduler.Default);
    }

    /// <summary>
    /// Never throws: an exception from `GetStatus` is logged and returned as an `Error` status that
    /// carries the exception message.
    /// </summary>
    private AgentStatus CheckStatusOnce()
    {
        try
        {
            return _tokenService.GetStatus();
        }
        catch (Exception ex)
        {
            AgentLog.Error("[status] Unexpected error while checking USB Token status", ex);
            return new AgentStatus(AgentStatusKind.Error, "Lỗi khi kiểm tra USB Token: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike `RefreshTokenStatus`, always runs a new check. It first waits for any check already
    /// in flight, because that check may have started before the driver changed, and its result
    /// could describe the old driver.
    /// </summary>
    private async Task<AgentStatus> CheckStatusFreshAsync()
    {
        Task<AgentStatus>? pending;
        lock (_statusCheckLock)
        {
            pending = _statusCheckTask;
        }

        if (pending is not null && !pending.IsCompleted)
        {
            await pending;
        }

        Task<AgentStatus> fresh;
        lock (_statusCheckLock)
        {
            _tokenStatusLabel.Text = "Đang kiểm tra kết nối...";
            _tokenStatusLabel.ForeColor = MutedColor;
            // Stores the new task as well, so that a `RefreshTokenStatus` during this check
            // attaches to it instead of starting another one.
            fresh = _statusCheckTask = Task.Run(CheckStatusOnce);
        }

        return await fresh;
    }

    /// <summary>
    /// May be called from a thread-pool continuation, so all control and tray updates go through
    /// `Invoke`. Without a window handle, `Invoke` cannot marshal, so the result is dropped.
    /// `Ready` is shown in green, `Error` in red, and any other kind in amber.
    /// </summary>
    private void ApplyTokenStatus(AgentStatus status, bool showDialogWhenChecked)
    {
        if (!IsHandleCreated)
        {
            return;
        }

        Invoke(() =>
        {
            _tokenStatusLabel.Text = status.Message;
            _tokenStatusLabel.ForeColor = status.Kind switch
            {
                AgentStatusKind.Ready => OkColor,
                AgentStatusKind.Error => ErrorColor,
                _ => WarnColor,
            };

            if (_trayIcon is not null)
            {
                var trayText = "Signing Agent\n" + status.Message;
                // Tray tooltips must be at most 127 characters, so a longer text is cut. For
                // example, a 140-character text keeps only its first 127 characters.
                _trayIcon.Text = trayText.Length > 127 ? trayText.Substring(0, 127) : trayText;
                _trayIcon.Icon = status.Kind == AgentStatusKind.Ready ? AppIcon.Value : SystemIcons.Warning;
            }

            if (showDialogWhenChecked)
            {
                MessageBox.Show(this, status.Message, "Signing Agent — Trạng thái USB Token", MessageBoxButtons.OK,
                    status.Kind == AgentStatusKind.Ready ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        });
    }

    /// <summary>
    /// Called by the token service, possibly from a worker thread. `Invoke` blocks that thread
    /// until the modal PIN dialog closes. The result is null when there is no window handle or when
    /// the user cancels, and the entered PIN when the user confirms with OK.
    /// </summary>
    private string? PromptPin(string tokenLabel)
    {
        if (!IsHandleCreated)
        {
            return null;
        }

        string? result = null;
        Invoke(() =>
        {
            using var dialog = new PinDialogForm(tokenLabel);
            result = dialog.ShowDialog(this) == DialogResult.OK ? dialog.Pin : null;
        });
        return result;
    }

    /// <summary>
    /// Shows only the first configured module path. A path that no longer exists on disk is still
    /// shown, with a "file not found" suffix and the warning colour. The button text switches
    /// between "choose" and "change" depending on whether a path is set.
    /// </summary>
    private void UpdateDriverDisplay()
    {
        var path = _options.ExtraModulePaths.FirstOrDefault();
        if (path is null)
        {
            _driverNameLabel.Text = "Chưa chọn driver";
            _driverNameLabel.ForeColor = WarnColor;
            _driverPathLabel.Text = "Bấm \"Chọn driver...\" để tìm hoặc chọn driver USB Token.";
            _changeDriverButton.Text = "Chọn driver...";
            _toolTip.SetToolTip(_driverPathLabel, null);
            return;
        }

        var exists = File.Exists(path);
        _driverNameLabel.Text = DriverDescriber.DescribeVendor(path, _options.SelectedVendorId) + (exists ? "" : " (không tìm thấy file)");
        _driverNameLabel.ForeColor = exists ? Color.FromArgb(30, 30, 30) : WarnColor;
        _driverPathLabel.Text = path;
        _toolTip.SetToolTip(_driverPathLabel, path);
        _changeDriverButton.Text = "Đổi driver...";
    }

    /// <summary>
    /// The picker either requests auto-detection or returns a path with an optional vendor id. Only
    /// an explicit pick passes the vendor id on; an auto-detected path gets its vendor resolved in
    /// `SetDriverAsync`.
    /// </summary>
    private async Task OnChangeDriverClickAsync()
    {
        using var picker = new DriverPickerForm(_options.SelectedVendorId);
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (picker.AutoDetectRequested)
        {
            var detectedPath = await RunAutoDetectAsync();
            if (detectedPath is not null)
            {
                await SetDriverAsync(detectedPath, null);
            }
        }
        else if (picker.SelectedPath is not null)
        {
            await SetDriverAsync(picker.SelectedPath, picker.SelectedVendorId);
        }
    }

    /// <summary>
    /// Scans for candidate drivers on a worker thread, probes them with bounded parallelism, and
    /// lets the user choose from a results dialog. The button is disabled and used as a progress
    /// readout while this runs. The `finally` block re-enables it and restores its normal text
    /// through `UpdateDriverDisplay`.
    /// </summary>
    private async Task<string?> RunAutoDetectAsync()
    {
        var button = _changeDriverButton;
        button.Enabled = false;
        button.Text = "Đang tìm...";
        try
        {
            List<string> candidates;
            try
            {
                candidates = await Task.Run(() => Pkcs11RegistryScanner.FindCandidatePaths());
            }
            catch (Exception ex)
            {
                AgentLog.Error("[auto-detect] Registry scan failed", ex);
                // A failed scan is handled the same way as finding nothing, so the user still gets
                // the "no driver found" guidance.
                candidates = new List<string>();
            }

            if (candidates.Count == 0)
            {
                MessageBox.Show(this,
                    "Không tìm thấy driver USB Token nào trên máy này.\n\n• Nếu chưa cài phần mềm USB Token: bấm \"Chọn driver...\", chọn nhà cung cấp rồi bấm \"Tải phần mềm\" để tải và cài.\n• Nếu đã cài: bấm \"Chọn driver...\" rồi chọn file driver (.dll).",
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            var stopwatch = Stopwatch.StartNew();
            using var gate = new SemaphoreSlim(MaxParallelProbes);
            var done = 0;
            button.Text = $"Đang kiểm tra 0/{candidates.Count}";

            // The async lambdas start on the UI thread, and their awaits resume there, so `done++`
            // and the button text updates run on the UI thread. At most four probes hold the
            // semaphore at once. For example, with 10 candidates, probes 5 to 10 wait for a slot,
            // and any that gets its slot after 60 s is reported as not checked instead of being
            // loaded.
            var probes = candidates.Select(async path =>
            {
                await gate.WaitAsync();
                try
                {
                    var vendorName = DriverDescriber.DescribeVendor(path, null);
                    if (stopwatch.Elapsed > MaxAutoDetectDuration)
                    {
                        return new AutoDetectResult(path, vendorName, false, 0, "Chưa kiểm tra (đã quá thời gian quét cho phép)");
                    }

                    // The probe loads the native module, so it runs on a worker thread rather than
                    // blocking the UI thread.
                    var probe = await Task.Run(() => _tokenService.ProbeModule(path));
                    return new AutoDetectResult(path, vendorName, probe.Loaded, probe.CertificateCount, probe.Message);
                }
                finally
                {
                    gate.Release();
                    done++;
                    button.Text = $"Đang kiểm tra {done}/{candidates.Count}";
                }
            }).ToList();

            var results = (await Task.WhenAll(probes)).ToList();
            using var resultsForm = new AutoDetectResultsForm(results);
            return resultsForm.ShowDialog(this) == DialogResult.OK ? resultsForm.SelectedPath : null;
        }
        finally
        {
            button.Enabled = true;
            UpdateDriverDisplay();
        }
    }

    /// <summary>
    /// Checks a chosen path, saves it as the only module path, and restarts status checking. The
    /// path is trimmed of whitespace and then of quotes, which handles a pasted path such as
    /// `"C:\x.dll"`. The file must be a native PE exporting `C_GetFunctionList`, the PKCS#11 entry
    /// point, before it is accepted.
    /// </summary>
    private async Task SetDriverAsync(string rawPath, string? vendorId)
    {
        var path = rawPath.Trim().Trim('"');
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Không tìm thấy file tại đường dẫn này. Vui lòng kiểm tra lại.\n" + path, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var isPkcs11Driver = await Task.Run(() =>
            PeBitnessReader.LooksLikeNativePe(path) && PeBitnessReader.HasExport(path, "C_GetFunctionList"));
        if (!isPkcs11Driver)
        {
            MessageBox.Show(this,
                "File này không phải driver PKCS#11 của USB Token:\n" + path + "\n\nVui lòng chọn đúng file driver do phần mềm USB Token cài vào (thường có dạng \"..._pkcs11.dll\" hoặc \"..._csp11_v1.dll\"), hoặc dùng \"Tìm tự động\".",
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Must be computed before `ExtraModulePaths` is overwritten. The comparison ignores case,
        // so the same file chosen again does not count as a change.
        var sameDriver = _options.ExtraModulePaths.Length == 1
            && _options.ExtraModulePaths[0].Equals(path, StringComparison.OrdinalIgnoreCase);
        _options.ExtraModulePaths = new[] { path };
        // An explicit vendor id wins; otherwise the vendor is looked up from the path, with the
        // current selection as a hint, and set to null when no vendor matches.
        _options.SelectedVendorId = vendorId ?? DriverDescriber.FindCatalogVendor(path, _options.SelectedVendorId)?.VendorId;
        if (!TrySaveOptions())
        {
            return;
        }

        if (!sameDriver)
        {
            // Only a real driver change stops the workers that belong to drivers no longer
            // configured; picking the same file again keeps them running.
            _tokenService.StopWorkersNotConfigured();
        }

        UpdateDriverDisplay();
        var status = await CheckStatusFreshAsync();
        // A dialog is shown only when the token is not ready. A ready token with the service
        // stopped leads straight into `StartServiceAsync`, which then hides the window.
        ApplyTokenStatus(status, status.Kind != AgentStatusKind.Ready);
        if (status.Kind == AgentStatusKind.Ready && !IsRunning)
        {
            await StartServiceAsync();
        }
    }

    /// <summary>
    /// The label is refreshed only when both the dialog is confirmed and the save succeeds. A
    /// cancelled dialog leaves the options untouched.
    /// </summary>
    private void EditAllowedOrigins(bool isFirstRun = false)
    {
        using var dialog = new AllowedOriginsForm(_options.AllowedOrigins, isFirstRun);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _options.AllowedOrigins = dialog.Origins;
        if (!TrySaveOptions())
        {
            return;
        }

        UpdateOriginsLabel();
    }

    /// <summary>
    /// Turns any save failure into a logged error, a warning box and a `false` return, so callers
    /// can stop before updating the display.
    /// </summary>
    private bool TrySaveOptions()
    {
        try
        {
            _options.Save();
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Could not save configuration", ex);
            MessageBox.Show(this, "Không thể lưu cấu hình. Xem tệp nhật ký (log) để biết chi tiết.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// The folder is created first so that the shell always has a directory to open. Any failure is
    /// swallowed, because this action is only a convenience.
    /// </summary>
    private void OpenConfigFolder()
    {
        try
        {
            var folder = Path.GetDirectoryName(AgentOptions.ConfigFilePath)!;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// An empty `agent.log` is created if none exists, so that the shell opens a file instead of
    /// failing on a missing path. Errors are ignored here, as in `OpenConfigFolder`.
    /// </summary>
    private void OpenLogFile()
    {
        try
        {
            Directory.CreateDirectory(AgentLog.LogDirectory);
            var logPath = Path.Combine(AgentLog.LogDirectory, "agent.log");
            if (!File.Exists(logPath))
            {
                File.Create(logPath).Dispose();
            }
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called while the checkbox is being built. A registry read failure shows the option as
    /// unchecked instead of breaking window creation.
    /// </summary>
    private static bool TryIsAutoStartEnabled()
    {
        try
        {
            return AutoStartManager.IsEnabled();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Could not read auto-start registry state", ex);
            return false;
        }
    }

    /// <summary>
    /// `Click` fires after the checkbox has toggled, so `Checked` already holds the new value. If
    /// the write fails, the box is flipped back to match the actual state.
    /// </summary>
    private void OnAutoStartClicked()
    {
        var enabled = _autoStartCheckBox.Checked;
        try
        {
            AutoStartManager.SetEnabled(enabled);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Could not update auto-start registry state", ex);
            MessageBox.Show(this, "Không thể cập nhật cài đặt khởi động cùng Windows. Xem tệp nhật ký (log) để biết chi tiết.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _autoStartCheckBox.Checked = !enabled;
        }
    }

    /// <summary>
    /// The tray icon and the tooltip are not in the form's control tree, so they are disposed here
    /// explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon?.Dispose();
            _toolTip.Dispose();
        }
        base.Dispose(disposing);
    }
}
