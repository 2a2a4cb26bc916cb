// Stand-in of Rhino's commands (RhinoCommon Rhino.Commands): the command registry, Command, Result, RunMode and the command events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styleFlags) { Styles = styleFlags; }
        public Style Styles { get; }
    }

    public partial class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command cmd, RhinoDoc doc, Result result) { _cmd = cmd; Document = doc; CommandResult = result; }
        readonly Command _cmd;
        public string CommandEnglishName => _cmd.EnglishName;
        public Result CommandResult { get; }
        public RhinoDoc Document { get; }
    }

    public abstract partial class Command
    {
        // Registered commands by English name, as Rhino's command list (built-in stand-in commands are found on first look-up).
        static readonly Dictionary<string, Command> s_registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static bool s_builtinsFound;

        protected Command() { }

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public Guid Id
        {
            get
            {
                var g = GetType().GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>();
                return g != null ? new Guid(g.Value) : GetType().GUID;
            }
        }
        public PlugIn PlugIn { get; internal set; }
        public Rhino.PersistentSettings Settings { get; } = new Rhino.PersistentSettings();

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        protected virtual void OnHelp() { }

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        /// <summary>Registers the command under its English name; false (and not registered) when the name is taken, as Rhino refuses it.</summary>
        internal static bool Register(Command command, PlugIn owner)
        {
            FindBuiltins();
            if (string.IsNullOrEmpty(command.EnglishName) || s_registry.ContainsKey(command.EnglishName)) return false;
            command.PlugIn = owner;
            s_registry[command.EnglishName] = command;
            return true;
        }

        // The stand-in's own commands (Rhino's commands that plug-ins run through RunScript) are the Command classes of this assembly.
        static void FindBuiltins()
        {
            if (s_builtinsFound) return;
            s_builtinsFound = true;
            foreach (var t in typeof(Command).Assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                Register((Command)Activator.CreateInstance(t), null);
        }

        /// <summary>The registered command of that English or local name, or null.</summary>
        public static Command LookUp(string name)
        {
            FindBuiltins();
            if (s_registry.TryGetValue(name, out var c)) return c;
            return s_registry.Values.FirstOrDefault(x => string.Equals(x.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The command being run (the innermost one), or null.</summary>
        internal static Command Running { get; private set; }
        internal bool IsScriptRunner => (GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles & Style.ScriptRunner) == Style.ScriptRunner;

        /// <summary>Runs the command as Rhino does: BeginCommand, RunCommand, EndCommand.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            BeginCommand?.Invoke(this, new CommandEventArgs(this, doc, Result.Nothing));
            Result r;
            var outer = Running;
            Running = this;
            try { r = RunCommand(doc, mode); }
            catch (Exception ex)
            {
                Console.WriteLine("Unhandled exception in command " + EnglishName + ": " + ex);
                r = Result.Failure;
            }
            finally { Running = outer; }
            EndCommand?.Invoke(this, new CommandEventArgs(this, doc, r));
            return r;
        }
    }
}

namespace Rhino
{
    /// <summary>Stand-in of Rhino's persistent settings: values in memory for the session.</summary>
    public partial class PersistentSettings
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        T Get<T>(string key, T defaultValue) { return _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue; }
        public bool GetBool(string key, bool defaultValue) { return Get(key, defaultValue); }
        public int GetInteger(string key, int defaultValue) { return Get(key, defaultValue); }
        public double GetDouble(string key, double defaultValue) { return Get(key, defaultValue); }
        public string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
        public void SetString(string key, string value) { _values[key] = value; }
        public bool ContainsKey(string key) { return _values.ContainsKey(key); }
    }
}
