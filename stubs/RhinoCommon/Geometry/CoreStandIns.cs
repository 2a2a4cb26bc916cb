// Stand-in of Rhino's curve offset, planar curve union (Clipper2), brep offset and face shrinking: polylines at the document's tolerance; the brep offset moves faces along their normals and its solid is the two sides with ruled walls, appended, not joined; ShrinkSurfaceToEdge leaves the face as it is.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public static class RhinoCommonCoreOffsetExtensions
    {
        /// <summary>Offsets the curve in the plane by the distance to the side of tangent × plane normal, with sharp (mitred) corners.</summary>
        public static Curve[] Offset(this Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var pts = GeometrySampling.Points(curve).Select(p => plane.ClosestPoint(p)).ToList();
            bool closed = curve.IsClosed && pts.Count > 2;
            if (closed && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            if (n < 2) return new Curve[0];
            var lines = new List<Line>();
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                var dir = b - a; if (!dir.Unitize()) continue;
                var side = Vector3d.CrossProduct(dir, plane.ZAxis) * distance;
                lines.Add(new Line(a + side, b + side));
            }
            if (lines.Count == 0) return new Curve[0];
            var res = new List<Point3d>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!closed && i == 0) { res.Add(lines[0].From); continue; }
                var prev = lines[(i - 1 + lines.Count) % lines.Count];
                res.Add(Intersect.Intersection.LineLine(prev, lines[i], out var ta, out _) && !double.IsNaN(ta) ? prev.PointAt(ta) : lines[i].From);
            }
            if (closed) res.Add(res[0]); else res.Add(lines[lines.Count - 1].To);
            return new Curve[] { res.Count == 2 ? (Curve)new LineCurve(res[0], res[1]) : new PolylineCurve(res) };
        }

        extension(Curve)
        {
            /// <summary>The union of closed planar curves (Clipper2 on the sampled outlines in the first curve's plane); the outlines of the result.</summary>
            public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
            {
                var list = curves?.Where(c => c != null && c.IsClosed).ToList() ?? new List<Curve>();
                if (list.Count == 0) return new Curve[0];
                if (!list[0].TryGetPlane(out var plane, Math.Max(tolerance, 1e-9)))
                {
                    var nrm = GeometrySampling.PolygonArea(GeometrySampling.Points(list[0]), out var c0);
                    plane = new Plane(c0, nrm);
                }
                var paths = new PathsD();
                foreach (var c in list)
                {
                    var path = new PathD();
                    foreach (var p in GeometrySampling.Points(c)) { plane.ClosestParameter(p, out var x, out var y); path.Add(new PointD(x, y)); }
                    paths.Add(path);
                }
                int precision = Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tolerance, 1e-8)))));
                var union = Clipper.Union(paths, new PathsD(), FillRule.NonZero, precision);
                return union.Select(u =>
                {
                    var pts = u.Select(p => plane.PointAt(p.x, p.y)).ToList();
                    pts.Add(pts[0]);
                    return (Curve)new PolylineCurve(pts);
                }).ToArray();
            }
        }
    }

    public static class RhinoCommonCoreBrepOffsetExtensions
    {
        extension(Brep)
        {
            /// <summary>Each face moved along its outward normal by the distance (planar faces exactly, others by their control points); with solid, the original and the offset are appended with ruled walls along the naked edges.</summary>
            public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
            {
                outBlends = new Brep[0];
                outWalls = new Brep[0];
                if (brep == null) return new Brep[0];
                var result = new Brep();
                foreach (var face in brep.Faces) { var f = OffsetFace(face, distance); if (f != null) result.Append(f); }
                if (result.Faces.Count == 0) return new Brep[0];
                if (solid)
                {
                    var back = brep.DuplicateBrep();
                    back.Flip();
                    result.Append(back);
                    var walls = new List<Brep>();
                    foreach (var edge in brep.Edges.Where(e => e.Valence == EdgeAdjacency.Naked))
                    {
                        var face = brep.Faces[edge.AdjacentFaces()[0]];
                        var pts = GeometrySampling.Points(edge.DuplicateCurve());
                        var moved = pts.Select(p => p + Normal(face, p) * distance).ToArray();
                        var wall = Brep.CreateFromSurface(NurbsSurface.CreateRuledSurface(new PolylineCurve(pts), new PolylineCurve(moved)));
                        if (wall != null) { walls.Add(wall); result.Append(wall); }
                    }
                    outWalls = walls.ToArray();
                }
                return new[] { result };
            }
        }

        static Vector3d Normal(BrepFace face, Point3d p)
        {
            GeometrySampling.SurfaceClosest(face, p, out var u, out var v, out _);
            var n = face.NormalAt(u, v);
            if (face.OrientationIsReversed) n.Reverse();
            return n;
        }

        static Brep OffsetFace(BrepFace face, double distance)
        {
            if (face.TryGetPlane(out var plane, GeometrySampling.Tolerance * 10))
            {
                var dup = face.DuplicateFace(false);
                var n = plane.ZAxis;
                if (face.OrientationIsReversed) n.Reverse();
                dup.Translate(n * distance);
                return dup;
            }
            var ns = face.ToNurbsSurface();
            if (ns == null) return null;
            var pts = new List<Point3d>();
            for (int i = 0; i < ns.Points.CountU; i++)
                for (int j = 0; j < ns.Points.CountV; j++)
                {
                    ns.Points.GetPoint(i, j, out Point3d cp);
                    ns.Points.SetPoint(i, j, cp + Normal(face, cp) * distance);
                }
            var b = Brep.CreateFromSurface(ns);
            if (b != null && face.OrientationIsReversed) b.Flip();
            return b;
        }
    }

    public static class RhinoCommonCoreFaceExtensions
    {
        /// <summary>Stand-in: Rhino shrinks the underlying surface to the trims; here the face is left as it is (same shape, same trims).</summary>
        public static bool ShrinkSurfaceToEdge(this BrepFace face) { return face != null && face.IsValid; }
    }
}
