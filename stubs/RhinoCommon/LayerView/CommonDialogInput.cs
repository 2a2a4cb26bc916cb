// Stand-in host part: the user answering WinForms file and folder dialogs (Mono's SaveFileDialog/OpenFileDialog/FolderBrowserDialog windows) from the typed input.
using System.Reflection;
using System.Windows.Forms;

namespace Rhino.UI
{
    public static partial class TypedWindowInput
    {
        /// <summary>A file dialog takes the typed path as its file name and presses its accept button; a folder dialog takes it as the selected folder; _Escape cancels. False for other windows.</summary>
        static bool AnswerCommonDialog(Form form)
        {
            var owner = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            if (!(owner is FileDialog) && !(owner is FolderBrowserDialog)) return false;
            var a = Dialogs.Ask("  " + form.Text);
            if (a == null) { form.DialogResult = DialogResult.Cancel; return true; }
            if (owner is FolderBrowserDialog fb) { fb.SelectedPath = a; form.DialogResult = DialogResult.OK; return true; }
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner)).Text = a;
            form.AcceptButton.PerformClick();
            return true;
        }
    }
}
