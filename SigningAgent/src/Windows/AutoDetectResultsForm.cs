/*
 * Lists the driver auto-detection results and returns the path of the driver the user picks. Each
 * AutoDetectResult becomes a row marked ✓ when certificates were read, ○ when the driver loaded
 * but found none, and ✗ when it did not load. The first ✓ row is preselected. Only loaded rows can
 * be used: selection changes enable the use button, and Use, reached by that button, Enter or row
 * activation, sets SelectedPath and closes with OK. Closing otherwise returns Cancel and leaves
 * SelectedPath null.
 */
using SigningAgent.Config;

namespace SigningAgent.Windows;

public record AutoDetectResult(
    string Path,
    string VendorName,
    bool Loaded,
    int CertificateCount,
    string Message);

public class AutoDetectResultsForm : Form
{
    private readonly ListView _listView;
    private readonly Button _useButton;

    public string? SelectedPath { get; private set; }

    public AutoDetectResultsForm(List<AutoDetectResult> results)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Kết quả tìm tự động";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(680, 360);

        // One of three prompts is picked by the best outcome present: any driver that read
        // certificates, else any driver that loaded, else none that worked.
        var header = new Label
        {
            Text = results.Any(r => r.CertificateCount > 0)
                ? "Driver có dấu ✓ đã đọc được USB Token đang cắm và đã được chọn sẵn. Bấm \"Dùng driver này\" để dùng, hoặc chọn dòng khác."
                : results.Any(r => r.Loaded)
                    ? "Chưa thấy USB Token nào cắm vào máy. Các driver có dấu ○ đã hoạt động: chọn driver của nhà cung cấp USB Token bạn dùng rồi bấm \"Dùng driver này\" (có thể cắm token sau)."
                    : "Đã tìm thấy các driver sau nhưng chưa driver nào hoạt động được.",
            Location = new Point(12, 10),
            Size = new Size(656, 40),
        };

        _listView = new ListView
        {
            Location = new Point(12, 54),
            Size = new Size(656, 254),
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            ShowItemToolTips = true,
        };
        _listView.Columns.Add("", 28);
        _listView.Columns.Add("Nhà cung cấp", 170);
        _listView.Columns.Add("Driver", 160);
        _listView.Columns.Add("Kết quả", 280);

        // Ensures only the first row with certificates is preselected.
        var selected = false;
        foreach (var r in results)
        {
            var icon = r.CertificateCount > 0 ? "✓" : r.Loaded ? "○" : "✗";
            var item = new ListViewItem(new[] { icon, r.VendorName, Path.GetFileName(r.Path), r.Message })
            {
                // The record is stored on the row so that Selected can cast it back.
                Tag = r,
                ToolTipText = r.Path + "\n" + r.Message,
                ForeColor = r.Loaded ? SystemColors.WindowText : SystemColors.GrayText,
            };
            if (!selected && r.CertificateCount > 0)
            {
                item.Selected = true;
                selected = true;
            }
            _listView.Items.Add(item);
        }

        _useButton = new Button
        {
            Text = "Dùng driver này",
            Location = new Point(448, 320),
            Size = new Size(132, 28),
        };

        _listView.SelectedIndexChanged += (_, _) => UpdateUseButton();
        _listView.ItemActivate += (_, _) =>
        {
            if (_useButton.Enabled) Use();
        };
        _useButton.Click += (_, _) => Use();

        var closeButton = new Button
        {
            Text = "Đóng",
            Location = new Point(588, 320),
            Size = new Size(80, 28),
            DialogResult = DialogResult.Cancel,
        };

        Controls.AddRange(new Control[] { header, _listView, _useButton, closeButton });
        AcceptButton = _useButton;
        CancelButton = closeButton;
        // Called directly here because the preselection happened before SelectedIndexChanged had a
        // handler, so the initial button state would otherwise be missed.
        UpdateUseButton();
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The column widths are rescaled by the monitor DPI over 96. At 144 DPI the factor is 1.5,
        // giving 42, 255 and 240 pixels. The last column takes the remaining width minus a
        // scrollbar, but never less than 300.
        var dpi = DeviceDpi / 96f;
        _listView.Columns[0].Width = (int)(28 * dpi);
        _listView.Columns[1].Width = (int)(170 * dpi);
        _listView.Columns[2].Width = (int)(160 * dpi);
        var remaining = _listView.ClientSize.Width
            - _listView.Columns[0].Width - _listView.Columns[1].Width - _listView.Columns[2].Width
            - SystemInformation.VerticalScrollBarWidth;
        _listView.Columns[3].Width = Math.Max((int)(200 * dpi), remaining);
    }

    /// <summary>
    /// Null unless exactly one row is selected.
    /// </summary>
    private AutoDetectResult? Selected =>
        _listView.SelectedItems.Count == 1 ? (AutoDetectResult)_listView.SelectedItems[0].Tag : null;

    private void UpdateUseButton() => _useButton.Enabled = Selected?.Loaded == true;

    private void Use()
    {
        // Rechecked here because Use is reached from several events, so an unloaded driver is
        // never returned.
        if (Selected is not { Loaded: true } r)
        {
            return;
        }
        SelectedPath = r.Path;
        DialogResult = DialogResult.OK;
        Close();
    }
}
