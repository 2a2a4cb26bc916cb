// Stand-in host part: the user answering WinForms file and folder dialogs (Mono's SaveFileDialog/OpenFileDialog/FolderBrowserDialog windows) from the typed input.
using System.Reflection;
using System.Threading;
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
            // Mono's dialog loads picture thumbnails on a thread that holds a lock while it waits for this (the window) thread,
            // and closing the dialog takes that lock: the window's events run until the lock is free, and it is held through
            // the close, so the dialog never waits on a thread that waits on it.
            var view = typeof(FileDialog).GetField("mwfFileView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            var thumbnails = view.GetType().GetField("thumbCreator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
            var gate = thumbnails?.GetType().GetField("lockobject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(thumbnails) ?? new object();
            while (!Monitor.TryEnter(gate, 20)) Application.DoEvents();
            try { form.AcceptButton.PerformClick(); }
            finally { Monitor.Exit(gate); }
            return true;
        }
    }
}
