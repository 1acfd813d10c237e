/*
 * Builds a fixed-layout control window in the constructor and then runs an embedded web host.
 * StartServiceAsync builds and starts the host only after at least one allowed origin and one
 * driver path are configured. StopServiceAsync tears the host down, and a non-null _app is the one
 * running flag. While the host runs, the window hides to a tray icon whose menu can reopen the
 * window, stop the service or exit, and a user close only hides the window. Token status checks
 * run on the thread pool through one shared task under a lock, and their results reach the
 * controls through Invoke. Driver paths and origins edited here are written into _options and
 * saved before they take effect.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Signing;
using SigningAgent.Vendors;

namespace SigningAgent.Windows;

/// <summary>
/// The agent's configuration/control window. "Exit" in the tray menu stops the embedded
/// service; while it is running, closing the window just hides it to the system tray so
/// signing keeps working.
/// </summary>
public class MainForm : Form
{
    private const string AppTitle = "Signing Agent";
    /// <summary>
    /// Created on first use and reused by the window, the tray icon and ApplyTokenStatus. It falls
    /// back to the generic system application icon if extraction returns null or throws.
    /// </summary>
    private static readonly Lazy<Icon> AppIcon = new(() =>
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    });

    // Small, restrained visual language: one accent color, system font, generous spacing.
    private static readonly Color AccentColor = Color.FromArgb(37, 99, 235);
    /// <summary>
    /// OkColor marks a Ready token and a running service, WarnColor marks non-ready states and an
    /// empty origin list, and ErrorColor marks Error statuses and doubles as the Stop button
    /// background.
    /// </summary>
    private static readonly Color OkColor = Color.FromArgb(22, 130, 76);
    private static readonly Color WarnColor = Color.FromArgb(180, 95, 6);
    private static readonly Color ErrorColor = Color.FromArgb(190, 40, 40);
    private static readonly Color MutedColor = Color.FromArgb(107, 114, 128);
    private static readonly Color HelperColor = Color.FromArgb(130, 130, 130);

    /// <summary>
    /// Shared, mutable configuration. Array members are replaced whole (see AddDriverPath) and then
    /// persisted through Save.
    /// </summary>
    private readonly AgentOptions _options;
    /// <summary>
    /// A single instance for the life of the window. It is passed to every host that
    /// StartServiceAsync builds and is also used by the status checks.
    /// </summary>
    private readonly UsbTokenService _tokenService;
    /// <summary>
    /// Null whenever the service is stopped, including after a failed start; IsRunning reads only
    /// this.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Created by ShowTrayIcon when the service starts and disposed and cleared by HideTrayIcon, so
    /// it exists only while running.
    /// </summary>
    private NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only by ExitAsync, so that OnFormClosing lets the following Close go through instead of
    /// hiding the window.
    /// </summary>
    private bool _reallyClosing;

    // Status display (service + USB token), refreshed on demand only.
    private readonly Label _statusDotLabel;
    private readonly Label _serviceStatusLabel;
    private readonly Label _originsValueLabel;
    private readonly Button _editOriginsButton;
    private readonly Label _tokenStatusLabel;
    private readonly TextBox _driverPathTextBox;
    private readonly CheckBox _autoStartCheckBox;

    // One check at a time, shared by the explicit button and the driver-added check — so
    // returning to (and staying on) this window never re-checks by itself. A request made
    // while a check is running reuses that check; the driver-added check waits for it and
    // then checks again.
    private Task<AgentStatus>? _statusCheckTask;
    /// <summary>
    /// Guards reads and writes of _statusCheckTask in RefreshTokenStatus and CheckStatusFreshAsync.
    /// </summary>
    private readonly object _statusCheckLock = new();

    private readonly Button _startStopButton;
    /// <summary>
    /// AutoPopDelay is in milliseconds, so the long two-line hints stay visible for 15 seconds.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        AutoPopDelay = 15000,
        InitialDelay = 400,
        ReshowDelay = 200,
    };

    /// <summary>
    /// PromptPin is handed to the token service before any window handle exists. Until the form is
    /// shown, PromptPin answers null instead of prompting.
    /// </summary>
    public MainForm(AgentOptions options, bool startImmediatelyAndMinimize)
    {
        _options = options;
        _tokenService = new UsbTokenService(options, PromptPin);

        Text = AppTitle;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 9.0f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        BackColor = Color.White;
        // Every control below uses absolute coordinates in this 500x660 client area. The groups
        // are stacked at y 78, 210 and 490 with the status bar at 596, so growing one group means
        // shifting everything under it.
        ClientSize = new Size(500, 660);

        // --- Header -----------------------------------------------------------------------
        var titleLabel = new Label
        {
            Text = AppTitle,
            Location = new Point(20, 16),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 30, 30),
        };
        var subtitleLabel = new Label
        {
            Text = "Ứng dụng ký số bằng USB Token cho trình duyệt trên máy này",
            Location = new Point(21, 46),
            AutoSize = true,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = HelperColor,
        };

        // --- Connection group -------------------------------------------------------------
        var connectionGroup = MakeGroupBox("Kết nối", new Point(20, 78), new Size(460, 120));

        var portCaption = MakeCaption("Cổng lắng nghe:", new Point(16, 26));
        var portValueLabel = new Label
        {
            Text = options.Port.ToString(),
            Location = new Point(150, 26),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
        };

        var originsCaption = MakeCaption("Trang web được phép kết nối (CORS):", new Point(16, 52));
        // Fixed size with AutoSize off. Origins are joined one per line, so only about two fit and
        // any further lines fall outside the label's bounds.
        _originsValueLabel = new Label
        {
            Location = new Point(16, 70),
            Size = new Size(340, 34),
            AutoSize = false,
        };
        _editOriginsButton = MakeButton("Sửa...", new Point(364, 66), new Size(80, 26));
        // StartServiceAsync disables this button and StopServiceAsync re-enables it, so origins
        // can only be edited while the service is stopped.
        _editOriginsButton.Click += (_, _) => EditAllowedOrigins();
        _toolTip.SetToolTip(_editOriginsButton, "Chọn địa chỉ (URL) của trang hóa đơn điện tử được phép gọi ứng dụng này.\nChỉ những trang trong danh sách mới ký được qua USB Token.");

        connectionGroup.Controls.AddRange(new Control[]
        {
            portCaption, portValueLabel, originsCaption, _originsValueLabel, _editOriginsButton,
        });

        // --- USB Token group --------------------------------------------------------------
        var usbGroup = MakeGroupBox("USB Token", new Point(20, 210), new Size(460, 268));

        var vendorCaption = MakeCaption("Tải phần mềm nhà cung cấp (nếu chưa cài):", new Point(16, 22));
        var vendorPanel = new FlowLayoutPanel
        {
            Location = new Point(16, 40),
            Size = new Size(428, 66),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
        };
        // Only vendors that have a DownloadUrl get a link. The URL is stored as the LinkData of
        // one link spanning the whole text and read back when it is clicked.
        foreach (var vendor in VendorCatalog.Vendors.Where(v => v.DownloadUrl is not null))
        {
            var link = new LinkLabel
            {
                Text = vendor.DisplayName,
                AutoSize = true,
                Margin = new Padding(0, 2, 16, 2),
            };
            link.Links.Add(0, vendor.DisplayName.Length, vendor.DownloadUrl);
            // The cast relies on the LinkData set just above always being a string URL.
            link.LinkClicked += (_, e) => OpenVendorDownloadPage((string)e.Link!.LinkData!);
            vendorPanel.Controls.Add(link);
        }

        var pathCaption = MakeCaption("Đường dẫn file driver (.dll) đã cài/đã tải:", new Point(16, 112));
        _driverPathTextBox = new TextBox
        {
            Location = new Point(16, 130),
            Size = new Size(300, 24),
            PlaceholderText = @"C:\...\vendor_pkcs11.dll",
        };
        // Enter adds the typed path just like the add button does. SuppressKeyPress keeps the key
        // from being processed further by the single-line box.
        _driverPathTextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AddDriverPath(_driverPathTextBox.Text);
        };
        var browseButton = MakeButton("Duyệt...", new Point(322, 129), new Size(66, 26));
        browseButton.Click += (_, _) => BrowseForDriverFile();
        _toolTip.SetToolTip(browseButton, "Mở hộp thoại chọn file của Windows.\nNếu hộp thoại không mở được, có thể gõ/dán trực tiếp đường dẫn vào ô bên cạnh rồi bấm \"Thêm\".");
        var addButton = MakeButton("Thêm", new Point(394, 129), new Size(50, 26));
        addButton.Click += (_, _) => AddDriverPath(_driverPathTextBox.Text);
        var pathHelper = MakeHelper("Tên file thường có dạng \"..._pkcs11.dll\" (vd: vnpt_pkcs11.dll, viettelca_pkcs11.dll, fastca_pkcs11.dll, eTPKCS11.dll).", new Point(16, 160), 428);

        var tokenCaption = MakeCaption("Trạng thái USB Token:", new Point(16, 196));
        // No check runs at startup. The label only says whether any driver path is configured
        // until a check is requested.
        _tokenStatusLabel = new Label
        {
            Text = options.ExtraModulePaths.Length == 0 ? "Chưa cấu hình driver" : "Chưa kiểm tra",
            Location = new Point(16, 214),
            Size = new Size(312, 42),
            AutoSize = false,
            ForeColor = MutedColor,
        };
        var checkStatusButton = MakeButton("Kiểm tra lại", new Point(336, 214), new Size(108, 26));
        // An explicit check always reports its result in a message box as well as in the label.
        checkStatusButton.Click += (_, _) => RefreshTokenStatus(showDialogWhenChecked: true);
        _toolTip.SetToolTip(checkStatusButton, "Kiểm tra xem USB Token đã cắm, driver đã đọc được, và chứng thư số có hợp lệ hay không.");

        usbGroup.Controls.AddRange(new Control[]
        {
            vendorCaption, vendorPanel, pathCaption, _driverPathTextBox, browseButton, addButton,
            pathHelper, tokenCaption, _tokenStatusLabel, checkStatusButton,
        });

        // --- Other group ------------------------------------------------------------------
        var otherGroup = MakeGroupBox("Khác", new Point(20, 490), new Size(460, 94));

        // Reflects the current auto-start state, or shows unchecked when reading it fails.
        _autoStartCheckBox = new CheckBox
        {
            Text = "Khởi động cùng Windows",
            Location = new Point(16, 26),
            AutoSize = true,
            Checked = TryIsAutoStartEnabled(),
        };
        // Click is used rather than CheckedChanged. The rollback assignment in OnAutoStartClicked
        // changes Checked in code, which does not raise Click, so the rollback cannot trigger
        // another registry write.
        _autoStartCheckBox.Click += (_, _) => OnAutoStartClicked();
        _toolTip.SetToolTip(_autoStartCheckBox, "Tự động chạy ứng dụng (thu nhỏ xuống khay hệ thống) mỗi khi đăng nhập Windows,\nkhông cần mở tay và bấm Bắt đầu mỗi lần.");

        var openConfigFolderButton = MakeButton("Mở thư mục cấu hình", new Point(16, 56), new Size(214, 28));
        openConfigFolderButton.Click += (_, _) => OpenConfigFolder();
        _toolTip.SetToolTip(openConfigFolderButton, "Mở thư mục chứa file cấu hình (config.json) trên máy này.");

        var openLogButton = MakeButton("Mở tệp nhật ký (log)", new Point(238, 56), new Size(206, 28));
        openLogButton.Click += (_, _) => OpenLogFile();
        _toolTip.SetToolTip(openLogButton, "Mở file ghi lại hoạt động và lỗi của ứng dụng — hữu ích khi cần báo lỗi cho bộ phận hỗ trợ.");

        otherGroup.Controls.AddRange(new Control[]
        {
            _autoStartCheckBox, openConfigFolderButton, openLogButton,
        });

        // --- Status bar + Start/Stop ------------------------------------------------------
        var statusBar = new Panel
        {
            Location = new Point(20, 596),
            Size = new Size(460, 48),
            BackColor = Color.FromArgb(247, 248, 250),
        };
        _statusDotLabel = new Label
        {
            Text = "●",
            Location = new Point(14, 12),
            AutoSize = true,
            Font = new Font("Segoe UI", 12f),
            ForeColor = MutedColor,
        };
        _serviceStatusLabel = new Label
        {
            Text = "Dịch vụ: Chưa chạy",
            Location = new Point(34, 15),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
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
        _startStopButton.FlatAppearance.BorderSize = 0;
        _startStopButton.Click += async (_, _) => await OnStartStopClickAsync();
        _toolTip.SetToolTip(_startStopButton, "Bắt đầu: khởi động dịch vụ ký USB Token và thu nhỏ xuống khay hệ thống.\nDừng: tắt hẳn dịch vụ — trang web sẽ không còn kết nối được nữa.");

        statusBar.Controls.AddRange(new Control[] { _statusDotLabel, _serviceStatusLabel, _startStopButton });

        Controls.AddRange(new Control[]
        {
            titleLabel, subtitleLabel, connectionGroup, usbGroup, otherGroup, statusBar,
        });

        // Fills the origins label once before the window is first shown. Later changes go through
        // EditAllowedOrigins.
        UpdateOriginsLabel();

        FormClosing += OnFormClosing;

        if (startImmediatelyAndMinimize)
        {
            // Shown fires on first display, after the handle exists, so PIN prompts and status
            // updates can reach the form. A successful start then hides it to the tray, while
            // missing origins or drivers leave it visible with a warning.
            Shown += async (_, _) => await OnStartStopClickAsync();
        }
    }

    private static GroupBox MakeGroupBox(string title, Point location, Size size) => new()
    {
        Text = title,
        Location = location,
        Size = size,
        Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(60, 60, 60),
    };

    private static Label MakeCaption(string text, Point location) => new()
    {
        Text = text,
        Location = location,
        AutoSize = true,
        Font = new Font("Segoe UI", 9f),
        ForeColor = Color.FromArgb(60, 60, 60),
    };

    /// <summary>
    /// Fixed height of 32 with AutoSize off, which leaves room for about two lines of small italic
    /// helper text.
    /// </summary>
    private static Label MakeHelper(string text, Point location, int width) => new()
    {
        Text = text,
        Location = location,
        Size = new Size(width, 32),
        AutoSize = false,
        Font = new Font("Segoe UI", 8f, FontStyle.Italic),
        ForeColor = HelperColor,
    };

    /// <summary>
    /// Buttons use the native system style, while the Start/Stop button is flat so its BackColor
    /// can be shown.
    /// </summary>
    private static Button MakeButton(string text, Point location, Size size) => new()
    {
        Text = text,
        Location = location,
        Size = size,
        FlatStyle = FlatStyle.System,
    };

    /// <summary>
    /// An empty list shows a prompt in the warning color; otherwise every origin appears on its own
    /// line in black.
    /// </summary>
    private void UpdateOriginsLabel()
    {
        _originsValueLabel.Text = _options.AllowedOrigins.Length == 0
            ? "(chưa cấu hình — bấm \"Sửa...\" để thêm)"
            : string.Join("\n", _options.AllowedOrigins);
        _originsValueLabel.ForeColor = _options.AllowedOrigins.Length == 0
            ? WarnColor
            : Color.Black;
    }

    private bool IsRunning => _app is not null;

    /// <summary>
    /// Shared toggle for the button and the auto-start path in Shown; the choice rests only on
    /// IsRunning.
    /// </summary>
    private async Task OnStartStopClickAsync()
    {
        if (IsRunning) await StopServiceAsync();
        else await StartServiceAsync();
    }

    private async Task StartServiceAsync()
    {
        // With no origins, the user is warned and the editor opens at once. Starting continues
        // only if the dialog saved at least one origin.
        if (_options.AllowedOrigins.Length == 0)
        {
            MessageBox.Show(this, "Cần cấu hình ít nhất một nguồn (CORS) được phép trước khi bắt đầu.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            EditAllowedOrigins();
            if (_options.AllowedOrigins.Length == 0) return;
        }

        // Unlike the origins case, no dialog opens here; focus moves to the path box and the start
        // is abandoned.
        if (_options.ExtraModulePaths.Length == 0)
        {
            MessageBox.Show(this, "Cần thêm ít nhất một driver USB Token trước khi bắt đầu — xem mục \"USB Token\" ở trên.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _driverPathTextBox.Focus();
            return;
        }

        // Disabled across the awaited start, so a second click cannot build a second host.
        _startStopButton.Enabled = false;
        try
        {
            // The same token service instance goes into each new host, so the PIN callback and
            // status checks share it.
            _app = AgentHostFactory.Build(_options, true, _tokenService);
            await _app.StartAsync();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Failed to start the service", ex);
            MessageBox.Show(this, $"Không thể khởi động dịch vụ: {ex.Message}", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Disposed and cleared so IsRunning stays false after a failed Build or StartAsync.
            if (_app is not null) await _app.DisposeAsync();
            _app = null;
            _startStopButton.Enabled = true;
            return;
        }
        AgentLog.Info($"{AppTitle} starting — listening on http://127.0.0.1:{_options.Port}");

        // From here the UI shows "running": a green dot, the button turned into Stop with the
        // error color, and origins locked.
        SetServiceStatus(running: true);
        _startStopButton.Text = "Dừng";
        _startStopButton.BackColor = ErrorColor;
        _startStopButton.Enabled = true;
        _editOriginsButton.Enabled = false;

        // The tray icon is created before the window hides, so the running app stays reachable.
        ShowTrayIcon();
        Hide();
    }

    private async Task StopServiceAsync()
    {
        // StopAsync and DisposeAsync errors are only logged; the host is disposed and the state
        // below is reset either way, so the UI always returns to "stopped".
        _startStopButton.Enabled = false;
        // The inner finally makes DisposeAsync run even when StopAsync throws, and an exception
        // from either lands in the outer catch.
        if (_app is not null)
        {
            try
            {
                try { await _app.StopAsync(); }
                finally { await _app.DisposeAsync(); }
            }
            catch (Exception ex)
            {
                AgentLog.Error("Error while stopping the service", ex);
            }
            _app = null;
        }

        SetServiceStatus(running: false);
        _startStopButton.Text = "Bắt đầu";
        _startStopButton.BackColor = AccentColor;
        _startStopButton.Enabled = true;
        _editOriginsButton.Enabled = true;

        // The window is restored and brought to the front in every case, including a stop chosen
        // from the tray menu.
        HideTrayIcon();
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void SetServiceStatus(bool running)
    {
        _serviceStatusLabel.Text = running ? "Dịch vụ: Đang chạy" : "Dịch vụ: Chưa chạy";
        _statusDotLabel.ForeColor = running ? OkColor : MutedColor;
    }

    private void ShowTrayIcon()
    {
        // Makes repeated starts reuse the existing icon instead of stacking a second one.
        if (_trayIcon is not null) return;

        var menu = new ContextMenuStrip();
        // A disabled first item that only labels the menu with the port in use.
        menu.Items.Add(new ToolStripMenuItem($"{AppTitle} — cổng {_options.Port}") { Enabled = false });
        menu.Items.Add(new ToolStripMenuItem("Mở cửa sổ chính", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); }));
        menu.Items.Add(new ToolStripMenuItem("Dừng dịch vụ", null, async (_, _) => await StopServiceAsync()));
        menu.Items.Add(new ToolStripSeparator());
        // Exit goes through ExitAsync, which sets the closing flag before stopping, so the final
        // Close is not turned back into a hide.
        menu.Items.Add(new ToolStripMenuItem("Thoát", null, async (_, _) => await ExitAsync()));

        // Visible is set at creation, so the icon appears immediately.
        _trayIcon = new NotifyIcon
        {
            Icon = AppIcon.Value,
            Text = "Signing Agent — đang chạy",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _trayIcon.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    private void HideTrayIcon()
    {
        if (_trayIcon is null) return;
        _trayIcon.Visible = false;
        // The context menu is disposed here along with the icon, then the field is cleared so
        // ShowTrayIcon can build a fresh one.
        _trayIcon.ContextMenuStrip?.Dispose();
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    /// <summary>
    /// The order matters: the flag must be set before Close, otherwise OnFormClosing would cancel
    /// the close while the service is still considered running.
    /// </summary>
    private async Task ExitAsync()
    {
        _reallyClosing = true;
        if (IsRunning) await StopServiceAsync();
        HideTrayIcon();
        Close();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_reallyClosing) return; // e.g. Exit from the tray menu already stopped the service
        if (!IsRunning) return;     // nothing is running — just let the application close normally
        if (e.CloseReason != CloseReason.UserClosing) return; // logoff or shutdown must not be blocked

        // Closing the window should not silently kill a running signing agent; hide it instead.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Starts a new check only when none is pending, and only then resets the label. Otherwise it
    /// attaches to the running check. For example, two quick clicks share one check, and each
    /// click's continuation applies the same result, so two dialogs appear.
    /// </summary>
    private void RefreshTokenStatus(bool showDialogWhenChecked = false)
    {
        Task<AgentStatus> current;
        lock (_statusCheckLock)
        {
            if (_statusCheckTask is null || _statusCheckTask.IsCompleted)
            {
                _tokenStatusLabel.Text = "Đang kiểm tra...";
                _tokenStatusLabel.ForeColor = MutedColor;
                _statusCheckTask = Task.Run(CheckStatusOnce);
            }
            current = _statusCheckTask;
        }

        // The continuation runs on the thread pool, and ApplyTokenStatus marshals to the UI
        // thread. t.Result cannot throw because CheckStatusOnce turns every exception into a
        // status.
        _ = current.ContinueWith(
            t => ApplyTokenStatus(t.Result, showDialogWhenChecked),
            TaskScheduler.Default);
    }

    // Never lets an error escape to TaskScheduler.Default — that would bubble up and
    // crash the whole app.
    private AgentStatus CheckStatusOnce()
    {
        try
        {
            return _tokenService.GetStatus();
        }
        catch (Exception ex)
        {
            AgentLog.Error("[status] Unexpected error while checking USB Token status", ex);
            // An error status is shown in red by ApplyTokenStatus and carries the exception
            // message to the user.
            return new AgentStatus(AgentStatusKind.Error, "Lỗi khi kiểm tra USB Token: " + ex.Message);
        }
    }

    /// <summary>
    /// Called right after a driver is added and its settings are saved. It always starts a
    /// fresh check, so a token that was already plugged in when the driver is added is
    /// picked up immediately.
    /// </summary>
    private async Task<AgentStatus> CheckStatusFreshAsync()
    {
        // Two checks never run at once: if one is already in progress (e.g. an explicit
        // "Kiểm tra lại"), wait for it to finish before starting this one — rather than
        // returning the already-in-progress task, which would silently treat this check as
        // already handled.
        Task<AgentStatus>? prior;
        lock (_statusCheckLock)
        {
            // Only a snapshot is taken under the lock; the wait happens outside it, so the lock is
            // never held across an await.
            prior = _statusCheckTask;
        }
        if (prior is not null && !prior.IsCompleted)
        {
            await prior;
        }

        Task<AgentStatus> current;
        lock (_statusCheckLock)
        {
            _tokenStatusLabel.Text = "Đang kiểm tra kết nối...";
            _tokenStatusLabel.ForeColor = MutedColor;
            // Stored as the shared task, so a RefreshTokenStatus issued during this check reuses
            // it instead of starting another.
            current = _statusCheckTask = Task.Run(CheckStatusOnce);
        }
        return await current;
    }

    // Only touches the form while its handle exists — i.e. after the window has actually
    // been opened/shown once. This keeps the form available for later use but does not
    // force its native window to be created at launch time.
    private void ApplyTokenStatus(AgentStatus status, bool showDialogWhenChecked)
    {
        // Without a handle the result is dropped, because Invoke needs a created window.
        if (!IsHandleCreated) return;

        Invoke(() =>
        {
            _tokenStatusLabel.Text = status.Message;
            // Ready is green and Error is red; every other status kind uses the warning color.
            _tokenStatusLabel.ForeColor = status.Kind switch
            {
                AgentStatusKind.Ready => OkColor,
                AgentStatusKind.Error => ErrorColor,
                _ => WarnColor,
            };

            if (_trayIcon is not null)
            {
                var tooltip = $"{AppTitle}\n{status.Message}";
                // Keeps the tray tooltip within the 127-character limit that NotifyIcon.Text
                // enforces; for example, a 200-character status is cut to its first 127
                // characters.
                _trayIcon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
                // Any status other than Ready swaps the tray icon to the system warning icon, and
                // the next Ready status restores the app icon.
                _trayIcon.Icon = status.Kind == AgentStatusKind.Ready ? AppIcon.Value : SystemIcons.Warning;
            }

            if (showDialogWhenChecked)
            {
                MessageBox.Show(this, status.Message, $"{AppTitle} — Trạng thái USB Token", MessageBoxButtons.OK,
                    status.Kind == AgentStatusKind.Ready ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        });
    }

    // Called by UsbTokenService (on its own background task for the HTTP request) while
    // signing/login needs the PIN. Blocks that background thread until the user answers, so
    // it must never be called from the UI thread itself (that would deadlock).
    private string? PromptPin(string tokenLabel)
    {
        // Returning null is the same answer as a cancelled dialog, and it is given while the
        // window has never been shown.
        if (!IsHandleCreated) return null;

        string? result = null;
        // Invoke runs the dialog on the UI thread and waits for it. The captured result variable
        // carries the PIN back to the calling thread.
        Invoke(() =>
        {
            using var dialog = new PinDialogForm(tokenLabel);
            result = dialog.ShowDialog(this) == DialogResult.OK ? dialog.Pin : null;
        });
        return result;
    }

    private void OpenVendorDownloadPage(string url)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser rather than be
            // treated as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AgentLog.Error("Could not open vendor download page " + url, ex);
            MessageBox.Show(this, $"Không mở được trình duyệt. Vui lòng truy cập thủ công: {url}", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BrowseForDriverFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Chọn file driver PKCS#11 (.dll) của USB Token",
            Filter = "Thư viện PKCS#11 (*.dll)|*.dll|Tất cả file (*.*)|*.*",
            CheckFileExists = true,
            AutoUpgradeEnabled = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The chosen path is shown in the box first; AddDriverPath clears the box again only after
        // a successful save.
        _driverPathTextBox.Text = dialog.FileName;
        AddDriverPath(dialog.FileName);
    }

    private async void AddDriverPath(string rawPath)
    {
        // Trims whitespace and then surrounding quotes, so a pasted ` "C:\a\b.dll" ` becomes
        // `C:\a\b.dll`.
        var path = rawPath.Trim().Trim('"');
        if (path.Length == 0)
        {
            MessageBox.Show(this, "Vui lòng gõ hoặc chọn đường dẫn file driver (.dll).", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Không tìm thấy file tại đường dẫn này. Vui lòng kiểm tra lại.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Comparison ignores case, so C:\A.dll and c:\a.dll count as the same driver.
        if (_options.ExtraModulePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Đường dẫn này đã được thêm trước đó.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Check that the file really is a native DLL — a bare "File.Exists" check would
        // happily accept the wrong file (e.g. an installer), leaving the token reader unable
        // to open it later with an unhelpful error.
        if (!await Task.Run(() => PeBitnessReader.LooksLikeNativePe(path)))
        {
            MessageBox.Show(this,
                $"File này không phải là một thư viện driver (.dll) hợp lệ. Vui lòng chọn đúng file driver PKCS#11 đã cài hoặc đã tải từ nhà cung cấp chữ ký số (thường có dạng \"..._pkcs11.dll\").",
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Builds a new array one element longer and appends to it, instead of mutating the
        // existing one. For example, two existing paths give a length of 3 with the new path at
        // index 2.
        var newPaths = new string[_options.ExtraModulePaths.Length + 1];
        Array.Copy(_options.ExtraModulePaths, newPaths, _options.ExtraModulePaths.Length);
        newPaths[^1] = path;
        _options.ExtraModulePaths = newPaths;

        // When the save fails, the method stops before clearing the box or checking the token.
        if (!TrySaveOptions()) return;

        _driverPathTextBox.Clear();

        // Force a fresh read right away, so a USB Token already plugged in when this driver
        // was added is picked up immediately, and a missing one is reported just as quickly.
        var result = await CheckStatusFreshAsync();
        // A Ready result only updates the label, while any other result also pops a dialog
        // explaining it.
        ApplyTokenStatus(result, showDialogWhenChecked: result.Kind != AgentStatusKind.Ready);

        // A Ready token starts the service automatically. That start can still stop to ask for
        // origins if none are configured.
        if (result.Kind == AgentStatusKind.Ready && !IsRunning)
        {
            await StartServiceAsync();
        }
    }

    private void EditAllowedOrigins(bool isFirstRun = false)
    {
        // The dialog starts from the current origins. Cancelling leaves both the options and the
        // label unchanged.
        using var dialog = new AllowedOriginsForm(_options.AllowedOrigins, isFirstRun);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _options.AllowedOrigins = dialog.Origins;
        if (!TrySaveOptions()) return;
        // The label is refreshed only after a successful save.
        UpdateOriginsLabel();
    }

    /// <summary>
    /// On failure it logs, warns once, and returns false. Callers then stop their remaining steps.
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

    private void OpenConfigFolder()
    {
        try
        {
            // The folder is created first so that opening it works even before any configuration
            // has been saved. Failures are ignored.
            var dir = Path.GetDirectoryName(AgentOptions.ConfigFilePath)!;
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch { /* best effort */ }
    }

    private void OpenLogFile()
    {
        try
        {
            Directory.CreateDirectory(AgentLog.LogDirectory);
            var logPath = Path.Combine(AgentLog.LogDirectory, "agent.log");
            // Creates an empty log file if none exists yet, so the shell always has a file to
            // open.
            if (!File.Exists(logPath)) File.Create(logPath).Dispose();
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Static because it is called from the constructor's checkbox initializer.
    /// </summary>
    private static bool TryIsAutoStartEnabled()
    {
        try { return AutoStartManager.IsEnabled(); }
        catch (Exception ex)
        {
            AgentLog.Error("Could not read auto-start registry state", ex);
            return false;
        }
    }

    private void OnAutoStartClicked()
    {
        // When Click fires, Checked already holds the newly toggled value. On failure it is
        // flipped back so the box matches the unchanged setting.
        var wanted = _autoStartCheckBox.Checked;
        try
        {
            AutoStartManager.SetEnabled(wanted);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Could not update auto-start registry state", ex);
            MessageBox.Show(this, "Không thể cập nhật cài đặt khởi động cùng Windows. Xem tệp nhật ký (log) để biết chi tiết.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _autoStartCheckBox.Checked = !wanted;
        }
    }

    /// <summary>
    /// The tray icon, if still present, and the tooltip component are not child controls, so they
    /// are disposed here; the base class disposes the controls.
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
