/*
 * Shows a fixed-size modal that asks for one line of text, starting from the given text with all
 * of it selected. The dialog closes through its OK or Cancel button, or with Enter or Escape, and
 * ResultText gives the trimmed entry.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DesktopNest
{
    /// <summary>
    /// A small modal that asks for one line of text. ResultText is the text without surrounding
    /// spaces.
    /// </summary>
    public class PromptDialog : Form
    {
        private readonly TextBox _textBox;

        public PromptDialog(string title, string prompt, string initialText)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 132);
            Font = new Font("Microsoft YaHei UI", 9.75f, FontStyle.Regular);

            Label promptLabel = new Label();
            promptLabel.Text = prompt;
            promptLabel.AutoSize = true;
            promptLabel.Location = new Point(16, 14);
            Controls.Add(promptLabel);

            _textBox = new TextBox();
            _textBox.Text = initialText;
            _textBox.Location = new Point(18, 42);
            _textBox.Width = 324;
            Controls.Add(_textBox);

            Button okButton = new Button();
            okButton.Text = "确定";
            // Setting DialogResult on the button makes a click close the modal dialog with that
            // result, with no click handler needed.
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(176, 86);
            okButton.Size = new Size(78, 30);
            Controls.Add(okButton);

            Button cancelButton = new Button();
            cancelButton.Text = "取消";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(264, 86);
            cancelButton.Size = new Size(78, 30);
            Controls.Add(cancelButton);

            // Enter clicks OK and Escape clicks Cancel, so the dialog closes from the keyboard
            // with the matching result.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Selecting on Shown, once the box is visible, lets the first keystroke replace the
            // initial text.
            Shown += (sender, e) => _textBox.SelectAll();
        }

        public string ResultText
        {
            // Trims on every read, so "  Notes " gives "Notes" and an all-space entry gives an
            // empty string.
            get { return _textBox.Text.Trim(); }
        }
    }
}
