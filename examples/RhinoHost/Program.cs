using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    /// <summary>
    /// The Rhino example host: opens a .3dm if one is named, loads the named plug-in assemblies as Rhino does
    /// (only a successful load creates their commands), then runs the typed command lines: the other arguments
    /// first, then standard input; while a window with a page is open, a line that is a JSON object is what the user does on
    /// that page. Prompts and windows that need more answers read them from standard input. While it waits for a typed line,
    /// window messages are handled, so windows a command leaves open stay live.
    /// "_-SaveAs file.3dm" writes the document.
    /// Usage: mono RhinoHost.exe [model.3dm] [plugin.dll ...] ["command line" ...]
    /// </summary>
    public static class Program
    {
        /// <summary>Ends the process with Run's exit code through Environment.Exit, as Rhino's exit does, without waiting for
        /// the plug-in's background tasks: Mono's return from Main aborts the thread-pool threads, and one caught starting a
        /// timer (the usage reporter's Task.Delay) makes Mono itself abort (exit 134).</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var code = Run(args);
            Environment.Exit(code);
            return code;
        }

        // Standard input's lines, read on a background thread so that the window thread can handle messages while it waits.
        static readonly BlockingCollection<string> s_typed = new BlockingCollection<string>();

        static int Run(string[] args)
        {
            new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) s_typed.Add(l); s_typed.CompleteAdding(); }) { IsBackground = true }.Start();
            RhinoApp.HostInput = NextLine;
            TypedWindowInput.Enable();
            var doc = RhinoDoc.CreateHeadless(null);
            var lines = new System.Collections.Generic.List<string>();
            foreach (var arg in args)
            {
                var ext = Path.GetExtension(arg).ToLowerInvariant();
                if (ext == ".3dm" && File.Exists(arg))
                {
                    doc = RhinoDoc.OpenFile(arg);
                    RhinoApp.WriteLine(doc == null ? "Unable to open " + arg : "Opened " + arg + ": " + doc.Objects.Count + " objects.");
                    if (doc == null) return 1;
                }
                else if (ext == ".dll" || ext == ".rhp")
                {
                    RhinoApp.WriteLine("Loading plug-in " + arg);
                    var loaded = PlugIn.LoadPlugIn(Path.GetFullPath(arg), out var id);
                    var plugIn = PlugIn.Find(id);
                    RhinoApp.WriteLine(loaded
                        ? "Plug-in loaded: " + plugIn.Name + ", " + plugIn.GetCommands().Length + " commands."
                        : "Plug-in not loaded; no command registered.");
                }
                else lines.Add(arg);
            }
            foreach (var line in lines) Type(line);
            RhinoApp.RaiseIdle();
            string typed;
            while ((typed = NextLine()) != null)
            {
                if (typed.Trim().Length > 0) Type(typed);
            }
            return 0;
        }

        /// <summary>The next typed line (the command loop's and the prompts' alike, so all keep their order), null at the end of input;
        /// window messages are handled until it comes.</summary>
        static string NextLine()
        {
            string line;
            while (!s_typed.TryTake(out line, 20))
            {
                if (s_typed.IsCompleted) return null;
                Application.DoEvents();
            }
            return line;
        }

        /// <summary>A typed line: a page message (a JSON object) goes to the page in front while a page window is open, any other line is a command line.</summary>
        static void Type(string line)
        {
            if (!TypedPageInput.Type(line)) RhinoApp.RunScript(line, true);
        }
    }
}
