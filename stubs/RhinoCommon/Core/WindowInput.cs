// Stand-in host part: the user at the keyboard answering modal windows (the plug-in's own WinForms dialogs) from the typed input, as with command prompts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Rhino.UI
{
    public static partial class TypedWindowInput
    {
        static Timer s_timer;
        static readonly HashSet<Form> s_seen = new HashSet<Form>();

        /// <summary>Stand-in host hook: from now on each modal window that opens on this thread is printed and answered: each text box takes the next typed answer, then the window's OK (accept) button is pressed; _Escape or no input presses Cancel. Message boxes are printed and closed.</summary>
        public static void Enable()
        {
            if (s_timer != null) return;
            s_timer = new Timer { Interval = 50 };
            s_timer.Tick += (s, e) => AnswerOpenWindows();
            s_timer.Start();
        }

        static void AnswerOpenWindows()
        {
            var forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible && (f.Modal || MessageText(f) != null) && !s_seen.Contains(f)).ToList();
            foreach (var form in forms)
            {
                s_seen.Add(form);
                s_timer.Stop();
                try { Answer(form); } finally { s_timer.Start(); }
            }
            s_seen.RemoveWhere(f => f.IsDisposed);
        }

        static void Answer(Form form)
        {
            Console.WriteLine("Window: " + form.Text);
            if (AnswerCommonDialog(form)) return;
            var text = MessageText(form);
            if (text != null)
            {
                Console.WriteLine("  " + text);
                var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var result = DialogResult.OK;
                if (buttons != MessageBoxButtons.OK)
                {
                    var a = Dialogs.Ask("  " + form.Text + " (" + buttons + ")");
                    if (a == null || !Enum.TryParse(a.TrimStart('_'), true, out result)) result = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
                }
                form.DialogResult = result;
                form.Close();
                return;
            }
            foreach (var c in AllControls(form).OfType<Label>()) Console.WriteLine("  " + c.Text);
            foreach (var box in AllControls(form).OfType<TextBox>().OrderBy(b => b.TabIndex))
            {
                var a = Dialogs.Ask("  " + form.Text);
                if (a == null) { Close(form, form.CancelButton, DialogResult.Cancel); return; }
                box.Text = a;
            }
            Close(form, form.AcceptButton, DialogResult.OK);
        }

        // The text of a WinForms message box (Mono's MessageBoxForm keeps it in a field); null for other windows.
        static string MessageText(Form form)
        {
            return form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
        }

        static void Close(Form form, IButtonControl button, DialogResult fallback)
        {
            if (button != null) button.PerformClick(); else form.DialogResult = fallback;
            if (form.Visible && form.DialogResult == DialogResult.None) form.DialogResult = fallback;
        }

        static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in AllControls(c)) yield return d;
            }
        }
    }
}
