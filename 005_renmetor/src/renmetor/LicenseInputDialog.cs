/*
 * Builds a fixed-size activation form with a label, a key box and OK and Cancel buttons, all
 * worded in Chinese or English; the typed key is read back, trimmed, through SecretKey.
 */
using System.Globalization;
using System.Windows.Forms;

namespace RenmeTor
{
    /// <summary>The activation dialog: a key field with OK and Cancel, in Rhino's UI language as the plug-in chooses it.</summary>
    public class LicenseInputDialog : Form
    {
        private readonly TextBox _keyBox;

        public LicenseInputDialog()
        {
            // Rhino's language identifier is turned into a culture, and only a two-letter name of
            // "zh" gives Chinese text; any other language gives English.
            bool isChinese = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            Text = isChinese ? "RenmeTor 激活" : "RenmeTor Activation";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(380, 110);

            var label = new Label { Text = isChinese ? "请输入密钥：" : "Enter your key:", Left = 12, Top = 12, Width = 356 };
            _keyBox = new TextBox { Left = 12, Top = 36, Width = 356 };
            // Because this button has a DialogResult, clicking it closes a modally shown form with
            // OK.
            var ok = new Button { Text = isChinese ? "确定" : "OK", DialogResult = DialogResult.OK, Left = 212, Top = 72, Width = 75 };
            var cancel = new Button { Text = isChinese ? "取消" : "Cancel", DialogResult = DialogResult.Cancel, Left = 293, Top = 72, Width = 75 };
            Controls.AddRange(new Control[] { label, _keyBox, ok, cancel });
            // Enter presses OK and Escape presses Cancel, so the dialog can be answered from the
            // keyboard.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The key as typed, without surrounding spaces.</summary>
        public string SecretKey => _keyBox.Text.Trim();
    }
}
