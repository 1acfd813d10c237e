/*
 * Builds a fixed-size, always-on-top dialog that asks for the PIN of a named token through a
 * masked text box with OK and Cancel buttons. Only the OK path fills Pin, so it stays null after
 * Cancel or closing the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SigningAgent.Windows;

/// <summary>
/// Simple WinForms PIN dialog. Returns the typed PIN on OK, null on Cancel.
/// Skips validation of the typed PIN.
/// </summary>
public class PinDialogForm : Form
{
    private readonly TextBox _pinBox;

    public string? Pin { get; private set; }

    public PinDialogForm(string tokenLabel)
    {
        Text = "Signing Agent — Nhập mã PIN";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(360, 150);

        var lbl = new Label
        {
            Text = $"Nhập mã PIN cho:\n{tokenLabel}",
            AutoSize = false,
            Location = new Point(16, 16),
            Size = new Size(328, 40),
        };

        _pinBox = new TextBox
        {
            UseSystemPasswordChar = true,
            Location = new Point(16, 64),
            Size = new Size(328, 24),
        };

        var okBtn = new Button
        {
            Text = "Xác nhận",
            DialogResult = DialogResult.OK,
            Location = new Point(180, 100),
            Size = new Size(80, 28),
        };
        // Pressing Enter also reaches this handler, because the form clicks its accept button on
        // Enter. An empty box gives an empty string, not null.
        okBtn.Click += (_, _) => { Pin = _pinBox.Text; DialogResult = DialogResult.OK; };

        var cancelBtn = new Button
        {
            Text = "Hủy",
            DialogResult = DialogResult.Cancel,
            Location = new Point(264, 100),
            Size = new Size(80, 28),
        };

        Controls.AddRange([lbl, _pinBox, okBtn, cancelBtn]);
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
        // Focus is set once the form is displayed, because controls cannot take focus before then.
        Shown += (_, _) => _pinBox.Focus();
    }
}
