// Stand-in of Rhino's UI bits (RhinoCommon Rhino.UI panels, dialogs, toolbar files): registrations kept in memory, dialogs answered from the typed input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static partial class Panels
    {
        internal static readonly List<(PlugIn plugIn, Type type, string caption)> s_panels = new List<(PlugIn, Type, string)>();
        static readonly HashSet<Guid> s_open = new HashSet<Guid>();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, System.Drawing.Icon icon)
        {
            if (type == null || s_panels.Any(p => p.type == type)) return;
            s_panels.Add((plugin, type, caption));
        }
        /// <summary>
        /// The icon and panelType are dropped, so every panel is kept the same way. In Rhino,
        /// PerDoc gives each document its own panel instance and System shares one.
        /// </summary>
        public static void RegisterPanel(PlugIn plugIn, Type type, string caption, System.Drawing.Icon icon, PanelType panelType) { RegisterPanel(plugIn, type, caption, icon); }
        /// <summary>
        /// Nothing is shown: the id is only recorded and printed, with no check that such a panel
        /// was registered, and IsPanelVisible then reports it as visible.
        /// </summary>
        public static void OpenPanel(Guid panelId) { s_open.Add(panelId); RhinoApp.WriteLine("Panel opened: " + panelId); }
        public static void OpenPanel(Type panelType) { OpenPanel(panelType.GUID); }
        public static bool IsPanelVisible(Guid panelId) { return s_open.Contains(panelId); }
    }

    public enum PanelType { PerDoc = 0, System = 1 }

    /// <summary>A toolbar (.rui) file: its toolbar names and buttons read from the file's XML.</summary>
    public partial class ToolbarFile
    {
        internal ToolbarFile(string path)
        {
            Path = path;
            var x = XDocument.Load(path);
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
            Toolbars = x.Descendants("toolbar").Select(t => new ToolbarInfo((string)t.Element("text") ?? (string)t.Attribute("name"), t.Descendants("tool_bar_item").Select(b => (string)b.Attribute("macro") ?? (string)b.Element("left_macro")).ToArray())).ToList();
        }
        public string Path { get; }
        public string Name { get; }
        public Guid Id { get; } = Guid.NewGuid();
        internal List<ToolbarInfo> Toolbars { get; }
        public bool Close(bool prompt) { RhinoApp.ToolbarFiles._items.Remove(this); return true; }
    }

    internal sealed class ToolbarInfo
    {
        internal ToolbarInfo(string name, string[] macros) { Name = name; Macros = macros; }
        internal string Name { get; }
        internal string[] Macros { get; }
    }

    public partial class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        internal readonly List<ToolbarFile> _items = new List<ToolbarFile>();
        public int Count => _items.Count;
        public ToolbarFile this[int index] => _items[index];
        public ToolbarFile Open(string path)
        {
            var f = FindByPath(path);
            if (f != null) return f;
            f = new ToolbarFile(path);
            _items.Add(f);
            return f;
        }
        public ToolbarFile FindByPath(string path) { return _items.FirstOrDefault(f => string.Equals(System.IO.Path.GetFullPath(f.Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)); }
        public ToolbarFile FindByName(string name, bool ignoreCase) { return _items.FirstOrDefault(f => string.Equals(f.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)); }
        public IEnumerator<ToolbarFile> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }
    public enum ShowMessageIcon { None = 0, Error = 16, Question = 32, Exclamation = 48, Warning = 48, Information = 64 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    /// <summary>Rhino's dialogs: each prints what it shows and takes its answer from the typed input, like a prompt.</summary>
    public static partial class Dialogs
    {
        public static void ShowMessage(string message, string title) { RhinoApp.WriteLine("[" + title + "] " + message); }
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            RhinoApp.WriteLine("[" + title + "] " + message);
            if (buttons == ShowMessageButton.OK) return ShowMessageResult.OK;
            var a = Ask(title + " (" + buttons + ")");
            if (a == null) return buttons == ShowMessageButton.YesNo ? ShowMessageResult.No : ShowMessageResult.Cancel;
            return Enum.TryParse(a.TrimStart('_'), true, out ShowMessageResult r) ? r : ShowMessageResult.Cancel;
        }

        /// <summary>Prints the list and takes an item (its text or its 0-based number); null on cancel.</summary>
        public static object ShowListBox(string title, string message, IList items) { return ShowListBox(title, message, items, null); }
        /// <summary>
        /// selectedItem is ignored, so no item is offered as preselected and only a typed answer
        /// picks one.
        /// </summary>
        public static object ShowListBox(string title, string message, IList items, object selectedItem)
        {
            RhinoApp.WriteLine(title + ": " + message);
            for (int i = 0; i < items.Count; i++) RhinoApp.WriteLine("  " + i + ": " + items[i]);
            var a = Ask(title);
            if (a == null) return null;
            foreach (var it in items) if (string.Equals(it?.ToString(), a, StringComparison.OrdinalIgnoreCase)) return it;
            return int.TryParse(a, out var k) && k >= 0 && k < items.Count ? items[k] : null;
        }

        /// <summary>The next typed answer for a dialog, printed after its title; null on _Escape or no input.</summary>
        internal static string Ask(string title)
        {
            Console.Write(title + ": ");
            var a = RhinoApp.NextAnswer();
            Console.WriteLine(a ?? "(no input: cancel)");
            if (a == null || Rhino.Input.Custom.GetBaseClass.IsWord(a, "Escape") || Rhino.Input.Custom.GetBaseClass.IsWord(a, "Cancel")) return null;
            return a;
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static partial class AppearanceSettings
    {
        /// <summary>Rhino's UI language (an LCID); 1033 (English) unless set.</summary>
        public static int LanguageIdentifier { get; set; } = 1033;
    }
}
