/*
 * A modal dialog for editing the list of allowed CORS origins; the caller reads Origins after the
 * dialog closes with OK. Typed entries go through AddOrigin, which trims them, validates them with
 * AgentOptions.IsValidOrigin and drops case-insensitive duplicates. The initial origins are
 * inserted as given. Save keeps the dialog open while the list is empty, and Esc or the cancel
 * button closes it with Cancel.
 */
using SigningAgent.Config;

namespace SigningAgent.Windows;

public class AllowedOriginsForm : Form
{
    private readonly ListBox _listBox;
    private readonly TextBox _newOriginBox;

    /// <summary>
    /// Each read copies the current list items into a new array. The cast holds because only
    /// strings are ever added.
    /// </summary>
    public string[] Origins => _listBox.Items.Cast<string>().ToArray();

    /// <summary>
    /// <paramref name="isFirstRun"/> switches the wording to an explicit
    /// onboarding message — without it, a fresh install's CORS problem
    /// (every .bridetix.vn origin silently dropped by the browser) leaves the
    /// admin with no idea why their own domain is blocked.
    /// </summary>
    public AllowedOriginsForm(string[] currentOrigins, bool isFirstRun = false)
    {
        Text = isFirstRun
            ? "Signing Agent — Thiết lập lần đầu"
            : "Signing Agent — Nguồn được phép truy cập (CORS)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(440, 320);

        Label helpLabel = new()
        {
            Text = isFirstRun
                ? "Cần cho biết địa chỉ (URL) trang web hóa đơn điện tử được phép dùng ứng dụng ký này\ntrước khi có thể sử dụng. Ví dụ: https://hoadon.bridetix.vn"
                : "Địa chỉ (URL) trang web được phép gọi tới ứng dụng ký này.\nVí dụ: https://hoadon.bridetix.vn",
            AutoSize = false,
            Location = new Point(16, 12),
            Size = new Size(408, 40)
        };

        _listBox = new ListBox
        {
            Location = new Point(16, 56),
            Size = new Size(408, 150)
        };
        // The starting origins go in unvalidated and without de-duplication; only typed entries
        // are checked.
        _listBox.Items.AddRange(currentOrigins);

        _newOriginBox = new TextBox
        {
            Location = new Point(16, 214),
            Size = new Size(300, 24),
            PlaceholderText = "https://example.com"
        };

        Button addButton = new() { Text = "Thêm", Location = new Point(324, 213), Size = new Size(100, 26) };
        addButton.Click += (_, _) => AddOrigin();
        _newOriginBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                AddOrigin();
                // Suppressing the key press stops Enter from reaching the single-line TextBox,
                // which would otherwise beep.
                e.SuppressKeyPress = true;
            }
        };

        Button removeButton = new() { Text = "Xóa mục đã chọn", Location = new Point(16, 246), Size = new Size(150, 26) };
        removeButton.Click += (_, _) =>
        {
            // The selection is copied to an array first, because removing items changes the live
            // SelectedItems collection being enumerated.
            foreach (object selected in _listBox.SelectedItems.Cast<object>().ToArray())
            {
                _listBox.Items.Remove(selected);
            }
        };

        Button okButton = new() { Text = "Lưu", DialogResult = DialogResult.OK, Location = new Point(244, 280), Size = new Size(80, 28) };
        okButton.Click += (_, _) =>
        {
            // The button has already set the form's DialogResult to OK before this Click handler
            // runs. Resetting it to None when the list is empty cancels the close, so an empty
            // list can never be saved.
            if (_listBox.Items.Count == 0)
            {
                MessageBox.Show(this, "Cần ít nhất một địa chỉ được phép.", "Signing Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        };
        Button cancelButton = new() { Text = isFirstRun ? "Thoát" : "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(328, 280), Size = new Size(80, 28) };

        Controls.AddRange([helpLabel, _listBox, _newOriginBox, addButton, removeButton, okButton, cancelButton]);

        // Deliberately NOT wired to okButton — that button's DialogResult = OK
        // already closes the dialog once its Click handler accepts (returns
        // non-empty); setting Form.AcceptButton AND the button's own
        // DialogResult produces two competing OK-close paths that both fire.
        AcceptButton = null;
        // Esc triggers cancelButton, which closes the dialog with DialogResult.Cancel.
        CancelButton = cancelButton;
    }

    private void AddOrigin()
    {
        string value = _newOriginBox.Text.Trim().TrimEnd('/');
        // Blank input is ignored silently and the box is left as it was.
        if (value.Length == 0) return;

        if (!AgentOptions.IsValidOrigin(value))
        {
            MessageBox.Show(this, "Địa chỉ không hợp lệ. Nhập dạng http://... hoặc https://... không có dấu \"/\" ở cuối và không có đường dẫn con.",
                "Signing Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // An entry that differs from an existing one only by letter case is treated as a duplicate
        // and not added twice.
        if (!_listBox.Items.Cast<string>().Any(o => o.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            _listBox.Items.Add(value);
        }
        // The box is cleared only after a valid value, whether it was new or a duplicate; invalid
        // text stays so it can be corrected.
        _newOriginBox.Clear();
    }
}
