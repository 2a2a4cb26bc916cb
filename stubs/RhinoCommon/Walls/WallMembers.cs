// Stand-in of the RhinoCommon members the SmartWall commands call that neither Rhino3dm nor the shared geometry layer has: attribute user dictionaries, user-string look-up, selection points.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>ObjectAttributes.UserDictionary: kept beside the attributes, and reading it changes nothing. Once the document keeps a copy of attributes whose dictionary holds something, a hidden user string carries its key, so a Duplicate() of them starts from a copy of it.</summary>
    public static class RhinoCommonWallsAttributesExtensions
    {
        internal const string KeyName = "\u0001UserDictionary";
        static readonly ConditionalWeakTable<ObjectAttributes, ArchivableDictionary> s_dicts = new ConditionalWeakTable<ObjectAttributes, ArchivableDictionary>();
        static readonly Dictionary<string, ArchivableDictionary> s_byKey = new Dictionary<string, ArchivableDictionary>();

        extension(ObjectAttributes attributes)
        {
            public ArchivableDictionary UserDictionary
            {
                get
                {
                    lock (s_byKey)
                    {
                        if (s_dicts.TryGetValue(attributes, out var d)) return d;
                        var key = attributes.GetUserString(KeyName);
                        d = key != null && s_byKey.TryGetValue(key, out var src) ? Copy(src) : new ArchivableDictionary();
                        s_dicts.Add(attributes, d);
                        return d;
                    }
                }
            }
        }

        /// <summary>Called before the document keeps a copy of the attributes: a dictionary that holds something gets a hidden key of its own.</summary>
        internal static void CarryUserDictionary(ObjectAttributes attributes)
        {
            lock (s_byKey)
            {
                if (attributes == null || !s_dicts.TryGetValue(attributes, out var d) || d.Count == 0) return;
                var key = attributes.GetUserString(KeyName);
                if (key != null && s_byKey.TryGetValue(key, out var kept) && ReferenceEquals(kept, d)) return;
                key = Guid.NewGuid().ToString("N");
                attributes.SetUserString(KeyName, key);
                s_byKey[key] = d;
            }
        }

        static ArchivableDictionary Copy(ArchivableDictionary src)
        {
            var d = new ArchivableDictionary();
            foreach (var kv in src)
            {
                switch (kv.Value)
                {
                    case GeometryBase g: d.Set(kv.Key, g.Duplicate()); break;
                    case bool b: d.Set(kv.Key, b); break;
                    case int i: d.Set(kv.Key, i); break;
                    case double x: d.Set(kv.Key, x); break;
                    case string s: d.Set(kv.Key, s); break;
                    case Guid g2: d.Set(kv.Key, g2); break;
                    case IEnumerable<Guid> gs: d.Set(kv.Key, gs.ToArray()); break;
                }
            }
            return d;
        }
    }

    public partial class ObjRef
    {
        internal Point3d _selectionPoint = Point3d.Unset;
        /// <summary>The point the object was picked at (a typed answer "id@x,y,z"); preselected objects and a bare id have none: Unset.</summary>
        public Point3d SelectionPoint() { return _selectionPoint; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return this.Where(o => string.Equals(o.Attributes.GetUserString(key), value, cmp)).ToArray();
        }
    }
}
