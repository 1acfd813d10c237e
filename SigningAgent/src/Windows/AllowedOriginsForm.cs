/*
 * A modal dialog for editing the list of allowed web origins. It fills a list box from the
 * caller's array and lets the user add trimmed, validated entries from the text box, by button or
 * Enter, or remove the selected rows. The caller reads the final list through Origins once
 * ShowDialog returns OK. Save keeps the dialog open while the list is empty, and isFirstRun
 * changes only the title, the prompt and the cancel caption.
 */
using SigningAgent.Config;

namespace SigningAgent.Windows;

public class AllowedOriginsForm : Form
{
    private readonly ListBox _listBox;
    private readonly TextBox _newOriginBox;

    /// <summary>
    /// Rebuilt from the list box items on each read. Every item is a string because only strings
    /// are ever added.
    /// </summary>
    public string[] Origins => _listBox.Items.Cast<string>().ToArray();

    public AllowedOriginsForm(string[] currentOrigins, bool isFirstRun = false)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = isFirstRun ? "Signing Agent — Thiết lập lần đầu" : "Signing Agent — Nguồn được phép truy cập (CORS)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(440, 320);

        var infoLabel = new Label
        {
            Text = isFirstRun
                ? "Cần cho biết địa chỉ (URL) trang web hóa đơn điện tử được phép dùng ứng dụng ký này\ntrước khi có thể sử dụng. Ví dụ: https://einvoice.example"
                : "Địa chỉ (URL) trang web được phép gọi tới ứng dụng ký này.\nVí dụ: https://einvoice.example",
            AutoSize = false,
            Location = new Point(16, 12),
            Size = new Size(408, 40)
        };

        _listBox = new ListBox
        {
            Location = new Point(16, 56),
            Size = new Size(408, 150)
        };
        // The starting origins go in as given, without the validation or duplicate check that
        // AddOrigin applies to typed entries.
        _listBox.Items.AddRange(currentOrigins);

        _newOriginBox = new TextBox
        {
            Location = new Point(16, 214),
            Size = new Size(300, 24),
            PlaceholderText = "https://example.com"
        };

        var addButton = new Button
        {
            Text = "Thêm",
            Location = new Point(324, 213),
            Size = new Size(100, 26)
        };
        addButton.Click += (_, _) => AddOrigin();
        _newOriginBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                AddOrigin();
                // Suppressing the key press stops Enter from being handled further, so in the text
                // box it only adds the entry.
                e.SuppressKeyPress = true;
            }
        };

        var removeButton = new Button
        {
            Text = "Xóa mục đã chọn",
            Location = new Point(16, 246),
            Size = new Size(150, 26)
        };
        removeButton.Click += (_, _) =>
        {
            // The selection is copied to an array first, because removing items changes
            // SelectedItems while it is being enumerated.
            foreach (var item in _listBox.SelectedItems.Cast<object>().ToArray())
            {
                _listBox.Items.Remove(item);
            }
        };

        var okButton = new Button
        {
            Text = "Lưu",
            DialogResult = DialogResult.OK,
            Location = new Point(244, 280),
            Size = new Size(80, 28)
        };
        okButton.Click += (_, _) =>
        {
            if (_listBox.Items.Count == 0)
            {
                MessageBox.Show(this, "Cần ít nhất một địa chỉ được phép.", "Signing Agent",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The OK button has already set the form's DialogResult by the time Click runs, so
                // resetting it to None keeps the dialog open.
                DialogResult = DialogResult.None;
            }
        };

        var cancelButton = new Button
        {
            Text = isFirstRun ? "Thoát" : "Hủy",
            DialogResult = DialogResult.Cancel,
            Location = new Point(328, 280),
            Size = new Size(80, 28)
        };

        Controls.AddRange(new Control[] { infoLabel, _listBox, _newOriginBox, addButton, removeButton, okButton, cancelButton });
        // With no accept button, Enter in the text box adds an origin instead of saving and
        // closing.
        AcceptButton = null;
        CancelButton = cancelButton;
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    private void AddOrigin()
    {
        var entry = _newOriginBox.Text.Trim().TrimEnd('/');
        if (entry.Length == 0)
        {
            return;
        }
        // A rejected entry is left in the text box so the user can correct it.
        if (!AgentOptions.IsValidOrigin(entry))
        {
            MessageBox.Show(this, "Địa chỉ không hợp lệ. Nhập dạng http://... hoặc https://... không có dấu \"/\" ở cuối và không có đường dẫn con.",
                "Signing Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!_listBox.Items.Cast<string>().Any(o => o.Equals(entry, StringComparison.OrdinalIgnoreCase)))
        {
            _listBox.Items.Add(entry);
        }
        _newOriginBox.Clear();
    }
}
