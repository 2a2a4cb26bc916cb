// Stand-in of Rhino's application object (RhinoCommon RhinoApp): command line on standard output, RunScript running commands with typed answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Commands;

namespace Rhino
{
    public static partial class RhinoApp
    {
        public static Version Version { get; } = new Version(8, 0, 0, 0);
        public static int ExeVersion => 8;
        public static string Name => "Rhinoceros";
        public static IntPtr MainWindowHandle() { return IntPtr.Zero; }
        public static Rhino.UI.ToolbarFileCollection ToolbarFiles { get; } = new Rhino.UI.ToolbarFileCollection();

        /// <summary>Stand-in host hook: where answers come from once a script's own answers run out (the example host reads standard input). Returns null when there is no more input.</summary>
        public static Func<string> HostInput { get { return s_hostInput; } set { s_hostInput = value; s_hostInputDone = false; } }
        static Func<string> s_hostInput;

        public static void WriteLine() { Console.WriteLine(); }
        public static void WriteLine(string message) { Console.WriteLine(message); }
        public static void WriteLine(string format, object arg0) { Console.WriteLine(format, arg0); }
        public static void WriteLine(string format, object arg0, object arg1) { Console.WriteLine(format, arg0, arg1); }
        public static void WriteLine(string format, object arg0, object arg1, object arg2) { Console.WriteLine(format, arg0, arg1, arg2); }
        public static void WriteLine(string format, params object[] args) { Console.WriteLine(format, args); }
        public static void Write(string message) { Console.Write(message); }
        public static void Write(string format, object arg0) { Console.Write(format, arg0); }
        public static void SetCommandPrompt(string prompt) { Console.WriteLine(prompt); }
        public static void SetCommandPrompt(string prompt, string promptDefault) { Console.WriteLine(prompt + " <" + promptDefault + ">"); }

        /// <summary>Runs the delegate at once on the calling thread (the stand-in has one thread of its own).</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) { method.DynamicInvoke(args); }
        public static bool InvokeRequired => false;
        public static void Wait() { }

        public static event EventHandler Idle;
        public static event EventHandler Closing;
        /// <summary>Stand-in host hook: raises Idle, as Rhino does when the command line waits.</summary>
        public static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }

        // Answers of the scripts being run, innermost last.
        static readonly List<Queue<string>> s_answers = new List<Queue<string>>();
        static bool s_hostInputDone;

        /// <summary>Splits a command line into words; double quotes keep spaces inside one word.</summary>
        internal static List<string> SplitWords(string line)
        {
            var words = new List<string>();
            if (line == null) return words;
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }

        /// <summary>The next typed answer: the script's own words first, then the host's input; null when none is left (the prompt cancels).</summary>
        static readonly Queue<string> s_outsideAnswers = new Queue<string>();
        internal static string NextAnswer()
        {
            var q = s_answers.Count > 0 ? s_answers[s_answers.Count - 1] : null;
            if (q == null) q = s_outsideAnswers; // asked outside any script (a dialog of the load): not left on the script stack
            while (q.Count == 0)
            {
                if (s_answers.Count > 1 || HostInput == null || s_hostInputDone) return null;
                var line = HostInput();
                if (line == null) { s_hostInputDone = true; return null; }
                foreach (var w in SplitWords(line)) q.Enqueue(w);
            }
            return q.Dequeue();
        }

        /// <summary>Runs a command line: the first word names a command, the following words answer its prompts; words left when it ends start the next command.</summary>
        public static bool RunScript(string script, bool echo) { return RunScript(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, script, echo); }
        public static bool RunScript(string script, string mruDisplayString, bool echo) { return RunScript(script, echo); }
        public static bool RunScript(uint documentSerialNumber, string script, bool echo)
        {
            // Inside a command Rhino runs a script only when that command has the ScriptRunner style.
            if (Command.Running != null && !Command.Running.IsScriptRunner)
            {
                Console.WriteLine("Unable to run script from command " + Command.Running.EnglishName + ": it is not a script runner.");
                return false;
            }
            var q = new Queue<string>(SplitWords(script));
            bool top = s_answers.Count == 0;
            s_answers.Add(q);
            bool ok = true;
            try
            {
                while (q.Count > 0)
                {
                    var name = q.Dequeue();
                    if (echo) Console.WriteLine("Command: " + name);
                    if (RunCommandByName(name, RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? RhinoDoc.ActiveDoc) == Result.UnknownCommand) { ok = false; break; }
                }
            }
            finally
            {
                s_answers.Remove(q);
            }
            if (top) RaiseIdle();
            return ok;
        }

        static Result RunCommandByName(string word, RhinoDoc doc)
        {
            var mode = word.Contains("-") ? RunMode.Scripted : RunMode.Interactive;
            var name = word.TrimStart('_', '-', '!', '\'');
            if (name.Length == 0) return Result.Nothing;
            var cmd = Command.LookUp(name);
            if (cmd == null)
            {
                Console.WriteLine("Unknown command: " + name);
                return Result.UnknownCommand;
            }
            return cmd.Run(doc, mode);
        }
    }
}
