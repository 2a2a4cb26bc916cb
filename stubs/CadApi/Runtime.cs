// Stand-in of the CAD API's Runtime namespace: add-in entry points, command attribute, runtime classes, its exception.
#if ZWCAD
namespace ZwSoft.ZwCAD.Runtime
#else
namespace Autodesk.AutoCAD.Runtime
#endif
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    /// <summary>A runtime class: one per managed type, and one per DXF name of an entity (derived from its type's class).</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<string, RXClass> Classes = new Dictionary<string, RXClass>();
        internal RXClass(string name, string dxfName, RXClass parent) { Name = name; DxfName = dxfName; MyParent = parent; }
        public string Name { get; }
        public string DxfName { get; }
        public RXClass MyParent { get; }
        public bool IsDerivedFrom(RXClass other)
        {
            for (var c = this; c != null; c = c.MyParent) if (c == other) return true;
            return false;
        }
        internal static RXClass Get(string key, Func<RXClass> create)
        {
            lock (Classes) { if (!Classes.TryGetValue(key, out var c)) Classes[key] = c = create(); return c; }
        }
    }

    public class RXObject
    {
        public static RXClass GetClass(Type type) =>
            RXClass.Get(type.FullName, () => new RXClass(type.Name, type.Name.ToUpperInvariant(), type.BaseType == null || type == typeof(RXObject) ? null : GetClass(type.BaseType)));
    }
}
