/*
 * Shows a modal dialog that offers three ways to find a USB Token driver DLL, and reports the
 * choice through AutoDetectRequested, SelectedPath and SelectedVendorId once it closes with OK.
 * The auto-detect button sets only the flag. The vendor and manual routes both end in Finish,
 * which stores the path and the vendor id before closing. UpdateVendorSection rebuilds the vendor
 * hint, the download link and the button state from the combo box's current item, both on each
 * selection change and once at the end of construction. Cancel leaves all three results at their
 * defaults.
 */
using System.Windows.Forms;
using SigningAgent.Logging;
using SigningAgent.Vendors;

namespace SigningAgent.Windows;

/// <summary>
/// Modal window that asks the operator how to locate the vendor USB Token driver:
/// auto-detect, a known certificate provider (with the provider's download page),
/// or a manually typed / browsed DLL path.
/// </summary>
public class DriverPickerForm : Form
{
    /// <summary>
    /// Hint colors: green when a vendor driver is found on disk, amber when the vendor has known
    /// paths but none exists, gray for neutral guidance and for helper labels.
    /// </summary>
    private static readonly Color OkColor = Color.FromArgb(22, 130, 76);
    private static readonly Color WarnColor = Color.FromArgb(180, 95, 6);
    private static readonly Color HelperColor = Color.FromArgb(110, 110, 110);

    /// <summary>
    /// These controls are kept as fields because UpdateVendorSection and the event handlers read
    /// them after construction.
    /// </summary>
    private readonly ComboBox _vendorComboBox;
    private readonly LinkLabel _downloadLink;
    private readonly Label _vendorHint;
    private readonly Button _useVendorButton;
    private readonly TextBox _pathTextBox;

    /// <summary>True when the operator chose the automatic search.</summary>
    public bool AutoDetectRequested { get; private set; }

    /// <summary>Absolute path the operator picked; null when auto-detect was chosen instead.</summary>
    public string? SelectedPath { get; private set; }

    /// <summary>Vendor the operator picked from the catalog section; null for a manual path.</summary>
    public string? SelectedVendorId { get; private set; }

    /// <summary>
    /// preselectedVendorId may be null or unknown. In that case FindById yields nothing to
    /// preselect and the combo box starts empty.
    /// </summary>
    public DriverPickerForm(string? preselectedVendorId)
    {
        SuspendLayout();
        // Layout numbers are written for 96 DPI, and Dpi scaling enlarges them on denser screens.
        // At 144 DPI, for example, the 480x414 client area becomes about 720x621.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Chọn driver USB Token";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        ClientSize = new Size(480, 414);

        var intro = new Label
        {
            Text = "Ứng dụng dùng driver của phần mềm USB Token (do nhà cung cấp chữ ký số phát hành). Chọn một trong ba cách:",
            Location = new Point(12, 10),
            Size = new Size(456, 34)
        };

        // ----- 1. Automatic detection -----
        var autoGroup = MakeGroup("1. Tìm tự động", new Point(12, 48), new Size(456, 74));
        var autoHelper = MakeHelper(
            "Tìm driver của các phần mềm USB Token đã cài trên máy này, rồi thử đọc từng driver. Nên cắm USB Token trước.",
            new Point(12, 22), new Size(300, 44));
        var autoButton = new Button { Text = "Tìm tự động", Location = new Point(320, 26), Size = new Size(124, 30) };
        autoButton.FlatStyle = FlatStyle.Flat;
        autoButton.Click += (_, _) =>
        {
            // Only the flag is set here. SelectedPath and SelectedVendorId stay null, which tells
            // the caller to run its own search.
            AutoDetectRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        autoGroup.Controls.AddRange(new Control[] { autoHelper, autoButton });

        // ----- 2. Known provider -----
        var vendorGroup = MakeGroup("2. Chọn nhà cung cấp chữ ký số", new Point(12, 130), new Size(456, 142));

        // DropDownList blocks free typing, so SelectedItem is either a catalog VendorProfile or
        // null. DisplayMember makes each entry show its DisplayName.
        _vendorComboBox = new ComboBox
        {
            Location = new Point(12, 24),
            Size = new Size(280, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(VendorProfile.DisplayName),
            MaxDropDownItems = 16
        };
        // The catalog objects themselves are the items, so assigning a catalog entry to
        // SelectedItem later selects the matching row.
        _vendorComboBox.Items.AddRange(VendorCatalog.Vendors);

        _downloadLink = new LinkLabel
        {
            Text = "Tải phần mềm",
            Location = new Point(304, 28),
            AutoSize = true,
            Visible = false
        };
        _downloadLink.LinkClicked += (_, _) =>
        {
            // The link is hidden when there is no URL, but the handler checks the selection and
            // the URL again before opening anything.
            if (_vendorComboBox.SelectedItem is VendorProfile vendor && vendor.DownloadUrl is { } url)
                OpenUrl(url);
        };

        _vendorHint = MakeHelper("Chọn nhà cung cấp đã cấp USB Token cho bạn.", new Point(12, 54), new Size(432, 44));

        _useVendorButton = new Button { Text = "Dùng driver này", Location = new Point(304, 102), Size = new Size(140, 28), Enabled = false };
        _useVendorButton.FlatStyle = FlatStyle.Flat;
        _useVendorButton.Click += (_, _) =>
        {
            if (_vendorComboBox.SelectedItem is not VendorProfile vendor)
                return;
            // The candidate paths are checked again at click time rather than reusing the hint's
            // result. If no file exists at that moment, the click does nothing and the dialog
            // stays open.
            var foundPath = vendor.ResolveKnownModulePaths().FirstOrDefault(File.Exists);
            if (foundPath is not null)
                Finish(foundPath, vendor.VendorId);
        };

        _vendorComboBox.SelectedIndexChanged += (_, _) => UpdateVendorSection();

        vendorGroup.Controls.AddRange(new Control[] { _vendorComboBox, _downloadLink, _vendorHint, _useVendorButton });

        // ----- 3. Manual path -----
        var pathGroup = MakeGroup("3. Chọn file driver (.dll)", new Point(12, 280), new Size(456, 86));
        _pathTextBox = new TextBox { Location = new Point(12, 26), Size = new Size(290, 24), PlaceholderText = @"C:\...\vendor_pkcs11.dll" };

        var browseButton = new Button { Text = "Duyệt...", Location = new Point(308, 25), Size = new Size(66, 26) };
        browseButton.FlatStyle = FlatStyle.Flat;
        browseButton.Click += (_, _) => Browse();

        var useButton = new Button { Text = "Dùng file", Location = new Point(380, 25), Size = new Size(64, 26) };
        useButton.FlatStyle = FlatStyle.Flat;
        useButton.Click += (_, _) => UseTypedPath();

        _pathTextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops the Enter key from being passed on to the single-line
                // text box once it has triggered UseTypedPath.
                e.SuppressKeyPress = true;
                UseTypedPath();
            }
        };

        var pathHelper = MakeHelper(
            "Tên file thường có dạng \"..._pkcs11.dll\" hoặc \"..._csp11_v1.dll\", nằm trong C:\\Windows\\System32.",
            new Point(12, 56), new Size(432, 22));
        pathGroup.Controls.AddRange(new Control[] { _pathTextBox, browseButton, useButton, pathHelper });

        // ----- Cancel -----
        var cancelButton = new Button { Text = "Hủy", Location = new Point(388, 378), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
        cancelButton.FlatStyle = FlatStyle.Flat;

        // Child controls that picked up the bold group font are reset to the regular font.
        foreach (var group in new[] { autoGroup, vendorGroup, pathGroup })
            foreach (Control child in group.Controls)
                if (child.Font.Bold)
                    child.Font = new Font("Segoe UI", 9F);

        Controls.AddRange(new Control[] { intro, autoGroup, vendorGroup, pathGroup, cancelButton });
        // With CancelButton assigned, pressing Esc acts like clicking Hủy and closes the dialog
        // with DialogResult.Cancel.
        CancelButton = cancelButton;

        // Preselect the provider the configuration already points at, when there is one.
        var preselected = VendorCatalog.FindById(preselectedVendorId);
        // The catalog's Other entry is deliberately not preselected, so a configuration that
        // points at it opens with no vendor chosen.
        if (preselected is not null && preselected != VendorCatalog.Other)
            _vendorComboBox.SelectedItem = preselected;

        // This explicit call covers the case where nothing was preselected and
        // SelectedIndexChanged never fired. When a vendor was preselected, the event has already
        // run the same update.
        UpdateVendorSection();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Reacts to a provider change: shows the right hint and button state. When the
    /// vendor's driver is already on disk it is offered directly; otherwise the driver
    /// must come from the provider's installer, which is why the download link is shown.
    /// </summary>
    private void UpdateVendorSection()
    {
        var vendor = _vendorComboBox.SelectedItem as VendorProfile;
        _downloadLink.Visible = vendor?.DownloadUrl is not null;
        // The button is disabled up front, so only the branch that finds an existing file enables
        // it.
        _useVendorButton.Enabled = false;

        if (vendor is null)
        {
            SetHint("Chọn nhà cung cấp đã cấp USB Token cho bạn.", HelperColor);
            return;
        }

        var knownPaths = vendor.ResolveKnownModulePaths();
        // Candidates are tried in the order ResolveKnownModulePaths returns them, and the first
        // one that exists on disk wins.
        var foundPath = knownPaths.FirstOrDefault(File.Exists);

        if (foundPath is not null)
        {
            SetHint("Đã tìm thấy driver của " + vendor.DisplayName + " trên máy này:\n" + foundPath, OkColor);
            _useVendorButton.Enabled = true;
        }
        else if (knownPaths.Length > 0)
        {
            // The vendor has known install locations but none of them exists yet. The operator is
            // sent to the download link or to the manual path.
            SetHint("Chưa thấy driver của " + vendor.DisplayName + " trên máy này. Bấm \"Tải phần mềm\" để tải và cài phần mềm USB Token, rồi mở lại hộp thoại này. Nếu đã cài ở chỗ khác, dùng cách 3.", WarnColor);
        }
        else
        {
            // The vendor has no known install locations at all, so the operator is pointed to
            // auto-detect or a manual path instead.
            SetHint("Chưa biết vị trí driver của " + vendor.DisplayName + ". Cài phần mềm USB Token (bấm \"Tải phần mềm\" nếu chưa có), rồi dùng cách 1 (Tìm tự động) hoặc cách 3 (Chọn file).", HelperColor);
        }
    }

    private void SetHint(string text, Color color)
    {
        _vendorHint.Text = text;
        _vendorHint.ForeColor = color;
    }

    private void Browse()
    {
        // CheckFileExists makes the dialog refuse a name that does not exist.
        using var dialog = new OpenFileDialog
        {
            Title = "Chọn file driver PKCS#11 (.dll) của USB Token",
            Filter = "Thư viện PKCS#11 (*.dll)|*.dll|Tất cả file (*.*)|*.*",
            CheckFileExists = true,
            AutoUpgradeEnabled = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // The browsed file goes through the text box and UseTypedPath, so browsed and typed paths
        // share the same trimming and both finish with no vendor id.
        _pathTextBox.Text = dialog.FileName;
        UseTypedPath();
    }

    private void UseTypedPath()
    {
        // Whitespace is trimmed first and quotes second. A pasted value of  "C:\Token\a.dll"  with
        // spaces outside the quotes therefore becomes C:\Token\a.dll, which reversing the order
        // would not achieve.
        var path = _pathTextBox.Text.Trim().Trim('"');
        if (path.Length == 0)
        {
            MessageBox.Show(this, "Vui lòng gõ, dán hoặc bấm \"Duyệt...\" để chọn file driver (.dll).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Finish(path, null);
    }

    /// <summary>
    /// This is the shared exit for the vendor and manual routes. It sets both results before
    /// DialogResult, so they are in place when the caller's ShowDialog returns.
    /// </summary>
    private void Finish(string path, string? vendorId)
    {
        SelectedPath = path;
        SelectedVendorId = vendorId;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL in the default browser rather
            // than treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the URL is shown in the message, so the operator
            // can open it by hand.
            AgentLog.Error("Could not open vendor download page " + url, ex);
            MessageBox.Show(this, "Không mở được trình duyệt. Vui lòng truy cập thủ công: " + url,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Groups use a bold font that children without their own font inherit, which is why the
    /// constructor resets bold child fonts after building each group.
    /// </summary>
    private static GroupBox MakeGroup(string title, Point location, Size size) => new()
    {
        Text = title,
        Location = location,
        Size = size,
        Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
        ForeColor = Color.FromArgb(60, 60, 60)
    };

    /// <summary>
    /// Helper labels get their own smaller regular font, so they are not bold and the constructor's
    /// font reset leaves them as they are.
    /// </summary>
    private static Label MakeHelper(string text, Point location, Size size) => new()
    {
        Text = text,
        Location = location,
        Size = size,
        Font = new Font("Segoe UI", 8.5F),
        ForeColor = HelperColor
    };
}
