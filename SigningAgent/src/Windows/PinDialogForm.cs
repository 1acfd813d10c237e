/*
 * Builds a fixed-size dialog laid out in 96-DPI design coordinates and scaled by DPI. It shows the
 * token label and a masked text box. The typed text is exposed as Pin once the user confirms.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SigningAgent.Windows;

/// <summary>
/// Modal dialog asking the user for a token PIN. TopMost and focused on
/// show so it appears above other windows.
/// </summary>
public class PinDialogForm : Form
{
    private readonly TextBox _pinBox;

    /// <summary>
    /// Stays null until OK is clicked or Enter is pressed; cancelling or closing the window leaves
    /// it null.
    /// </summary>
    public string Pin { get; private set; }

    public PinDialogForm(string tokenLabel)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Signing Agent — Nhập mã PIN";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(360, 150);

        var prompt = new Label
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

        var okButton = new Button
        {
            Text = "Xác nhận",
            DialogResult = DialogResult.OK,
            Location = new Point(180, 100),
            Size = new Size(80, 28),
        };
        // The button's own DialogResult would already close a modal form, so the handler's real
        // job is copying the text into Pin before the form closes.
        okButton.Click += (_, _) =>
        {
            Pin = _pinBox.Text;
            DialogResult = DialogResult.OK;
        };

        var cancelButton = new Button
        {
            Text = "Hủy",
            DialogResult = DialogResult.Cancel,
            Location = new Point(264, 100),
            Size = new Size(80, 28),
        };

        Controls.AddRange([prompt, _pinBox, okButton, cancelButton]);
        // Enter clicks okButton, which runs the Click handler above and so fills Pin; Escape
        // triggers cancelButton.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        ResumeLayout(performLayout: false);
        PerformLayout();

        // Focus is set on Shown rather than in the constructor, because the text box can't take
        // focus before the window is visible.
        Shown += (_, _) => _pinBox.Focus();
    }
}
