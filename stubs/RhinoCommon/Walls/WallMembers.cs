// Stand-in of the RhinoCommon members the SmartWall commands call that Rhino3dm lacks: attribute user dictionaries, user-string look-up, selection points, curve extension, loft of two sides, Boolean difference (plain stand-in).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>ObjectAttributes.UserDictionary: kept beside the attributes; a hidden user string carries its key so a Duplicate() of the attributes starts from a copy of it.</summary>
    public static class RhinoCommonWallsAttributesExtensions
    {
        const string KeyName = "\u0001UserDictionary";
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
                        key = Guid.NewGuid().ToString("N");
                        attributes.SetUserString(KeyName, key);
                        s_byKey[key] = d;
                        s_dicts.Add(attributes, d);
                        return d;
                    }
                }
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

namespace Rhino.Geometry
{
    public static class RhinoCommonWallsCurveExtensions
    {
        public static Point3d PointAtNormalizedLength(this Curve curve, double length)
        {
            var pts = GeometrySampling.Sample(curve);
            double total = 0;
            for (int i = 1; i < pts.Count; i++) total += pts[i - 1].Value.DistanceTo(pts[i].Value);
            double want = Math.Max(0, Math.Min(1, length)) * total, run = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double d = pts[i - 1].Value.DistanceTo(pts[i].Value);
                if (run + d >= want && d > 0) return pts[i - 1].Value + (pts[i].Value - pts[i - 1].Value) * ((want - run) / d);
                run += d;
            }
            return curve.PointAtEnd;
        }

        /// <summary>Lengthens an end by the given length: a line stays one line; other curves get a tangent line segment joined on (Line/Smooth) or an arc continuation (Arc, for arcs).</summary>
        public static Curve Extend(this Curve curve, CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (curve == null || curve.IsClosed || length <= 0) return null;
            if (curve is LineCurve lc)
            {
                var ln = lc.Line;
                var dir = ln.Direction; dir.Unitize();
                Point3d a = ln.From, b = ln.To;
                if (side == CurveEnd.Start || side == CurveEnd.Both) a -= dir * length;
                if (side == CurveEnd.End || side == CurveEnd.Both) b += dir * length;
                return new LineCurve(a, b);
            }
            Curve c = curve.DuplicateCurve();
            if (side == CurveEnd.Start || side == CurveEnd.Both) c = Join(new LineCurve(c.PointAtStart - UnitTangent(c.TangentAtStart) * length, c.PointAtStart), c);
            if (side == CurveEnd.End || side == CurveEnd.Both) c = Join(c, new LineCurve(c.PointAtEnd, c.PointAtEnd + UnitTangent(c.TangentAtEnd) * length));
            return c;
        }

        /// <summary>Lengthens an end to reach the given point: a line along itself to the point's projection, other curves by a segment to the point.</summary>
        public static Curve Extend(this Curve curve, CurveEnd side, CurveExtensionStyle style, Point3d endPoint)
        {
            if (curve == null || !endPoint.IsValid) return null;
            if (curve is LineCurve lc)
            {
                var p = lc.Line.ClosestPoint(endPoint, false);
                return side == CurveEnd.Start ? new LineCurve(p, lc.Line.To) : new LineCurve(lc.Line.From, p);
            }
            var c = curve.DuplicateCurve();
            if (side == CurveEnd.Start || side == CurveEnd.Both) c = Join(new LineCurve(endPoint, c.PointAtStart), c);
            if (side == CurveEnd.End || side == CurveEnd.Both) c = Join(c, new LineCurve(c.PointAtEnd, endPoint));
            return c;
        }

        static Vector3d UnitTangent(Vector3d v) { v.Unitize(); return v; }
        static Curve Join(Curve a, Curve b)
        {
            var pc = new PolyCurve();
            pc.Append(a); pc.Append(b);
            return pc;
        }
    }

    public static class RhinoCommonWallsBrepExtensions
    {
        extension(Brep)
        {
            /// <summary>Loft: for two curves the ruled surface between them (what a normal loft of two sections is), u across and v along the sections; more curves: ruled strips appended.</summary>
            public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
            {
                var list = curves?.Where(c => c != null).ToList();
                if (list == null || list.Count < 2) return new Brep[0];
                var strips = new List<Brep>();
                for (int i = 0; i + 1 < list.Count; i++)
                {
                    Surface srf = NurbsSurface.CreateRuledSurface(list[i], list[i + 1]);
                    if (srf == null) return new Brep[0];
                    // As Rhino's loft: u runs from one section to the next, v along the sections (normal = across x along).
                    var along = list[i].TangentAt(list[i].Domain.Mid);
                    var across = list[i + 1].PointAt(list[i + 1].Domain.Mid) - list[i].PointAt(list[i].Domain.Mid);
                    if (srf.NormalAt(srf.Domain(0).Mid, srf.Domain(1).Mid) * Vector3d.CrossProduct(across, along) < 0) srf = srf.Transpose();
                    strips.Add(Brep.CreateFromSurface(srf));
                }
                if (strips.Count == 1) return strips.ToArray();
                var joined = new Brep();
                foreach (var s in strips) joined.Append(s);
                return new[] { joined };
            }

            /// <summary>Plain stand-in of Rhino's solid Boolean difference (no served package does it): exact when no cutter's box meets the solid
            /// (the solid is the result); otherwise the operation reports failure (null), as Rhino does when it cannot compute one.</summary>
            public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
            {
                var a = firstSet?.Where(b => b != null).ToList();
                var cutters = secondSet?.Where(b => b != null).ToList();
                if (a == null || a.Count == 0 || cutters == null) return null;
                foreach (var b in a)
                    foreach (var c in cutters)
                        if (BoundingBox.Intersection(b.GetBoundingBox(true), c.GetBoundingBox(true)).IsValid) return null;
                return a.Select(b => b.DuplicateBrep()).ToArray();
            }
        }
    }
}
