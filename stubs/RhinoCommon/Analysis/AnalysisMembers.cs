// Stand-in of the RhinoCommon members the shadow, sunlight and wind analysis commands call that Rhino3dm lacks: brep meshing, mesh outlines (Clipper2 union of the projected triangles), closest point, ray casts, the document sun, fonts and text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Clipper2Lib;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Geometry
{
    public static class RhinoCommonAnalysisMeshExtensions
    {
        extension(Mesh)
        {
            /// <summary>Planar faces: their outer trim loop (sampled at tolerance) cut into triangles; faces with holes and curved faces: a grid over the face's domain whose cells lie inside the trims.</summary>
            public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            {
                if (brep == null) return new Mesh[0];
                var result = new List<Mesh>();
                foreach (var face in brep.Faces)
                {
                    var m = new Mesh();
                    var loops = GeometrySampling.PlanarLoops(face);
                    if (loops != null && loops.Count == 1) Triangulate(m, loops[0]);
                    else
                    {
                        var g = GeometrySampling.SurfaceGrid(face, 24);
                        if (loops != null && face.TryGetPlane(out var pl, GeometrySampling.Tolerance * 10))
                        {
                            foreach (var f in g.Faces)
                            {
                                var c = (new Vector3d(g.Vertices[f.A]) + new Vector3d(g.Vertices[f.B]) + new Vector3d(g.Vertices[f.C]) + new Vector3d(g.Vertices[f.D])) / 4;
                                if (loops.Count(l => GeometrySampling.InsidePolygon(new Point3d(c), l, pl)) % 2 == 1) m.Faces.AddFace(f);
                            }
                            m.Vertices.AddVertices(g.Vertices.ToPoint3dArray());
                            m.Compact();
                        }
                        else m = g;
                    }
                    if (face.OrientationIsReversed) m.Flip(true, true, true);
                    m.Normals.ComputeNormals();
                    result.Add(m);
                }
                return result.ToArray();
            }
        }

        static void Triangulate(Mesh m, Point3d[] loop)
        {
            var merged = new Polyline(loop);
            if (merged.Count > 4) merged.MergeColinearSegments(1e-6, true);
            var pts = merged.ToList();
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return;
            var n = GeometrySampling.PolygonArea(pts, out var c);
            var pl = new Plane(c, n);
            int b = m.Vertices.Count;
            foreach (var p in pts) m.Vertices.Add(p);
            var uv = pts.Select(p => { pl.ClosestParameter(p, out var x, out var y); return new Point2d(x, y); }).ToList();
            var idx = Enumerable.Range(0, pts.Count).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int i0 = idx[(i + idx.Count - 1) % idx.Count], i1 = idx[i], i2 = idx[(i + 1) % idx.Count];
                    if (Cross(uv[i0], uv[i1], uv[i2]) <= 0) continue;
                    bool ear = true;
                    foreach (var k in idx)
                        if (k != i0 && k != i1 && k != i2 && Cross(uv[i0], uv[i1], uv[k]) >= 0 && Cross(uv[i1], uv[i2], uv[k]) >= 0 && Cross(uv[i2], uv[i0], uv[k]) >= 0) { ear = false; break; }
                    if (!ear) continue;
                    m.Faces.AddFace(b + i0, b + i1, b + i2);
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut) break;
            }
            if (idx.Count == 3) m.Faces.AddFace(b + idx[0], b + idx[1], b + idx[2]);
        }

        static double Cross(Point2d a, Point2d b, Point2d c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }

        static IEnumerable<Point3d[]> Triangles(Mesh mesh)
        {
            foreach (var f in mesh.Faces)
            {
                yield return new Point3d[] { mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C] };
                if (f.IsQuad) yield return new Point3d[] { mesh.Vertices[f.A], mesh.Vertices[f.C], mesh.Vertices[f.D] };
            }
        }

        /// <summary>The outlines of the mesh seen along the plane's normal: its triangles projected onto the plane and united (Clipper2); polylines on the plane.</summary>
        public static Polyline[] GetOutlines(this Mesh mesh, Plane plane)
        {
            var paths = new PathsD();
            foreach (var t in Triangles(mesh))
            {
                var p = new PathD();
                foreach (var v in t) { plane.ClosestParameter(v, out var x, out var y); p.Add(new PointD(x, y)); }
                if (Clipper.Area(p) < 0) p.Reverse();
                if (Math.Abs(Clipper.Area(p)) > 0) paths.Add(p);
            }
            var union = Clipper.Union(paths, new PathsD(), FillRule.NonZero, 6);
            return union.Select(p =>
            {
                var pl = new Polyline(p.Select(q => plane.PointAt(q.x, q.y)));
                pl.Add(pl[0]);
                return pl;
            }).ToArray();
        }

        public static Point3d ClosestPoint(this Mesh mesh, Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var t in Triangles(mesh))
            {
                var q = TriClosest(testPoint, t[0], t[1], t[2]);
                var d = q.DistanceTo(testPoint);
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        static Point3d TriClosest(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        /// <summary>Möller–Trumbore over the mesh's triangles: the ray parameter of the first hit, or -1.</summary>
        internal static double RayHit(Mesh mesh, Ray3d ray)
        {
            double best = -1;
            var d = ray.Direction;
            foreach (var t in Triangles(mesh))
            {
                Vector3d e1 = t[1] - t[0], e2 = t[2] - t[0], pv = Vector3d.CrossProduct(d, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < 1e-14) continue;
                Vector3d tv = ray.Position - t[0];
                double u = (tv * pv) / det;
                if (u < 0 || u > 1) continue;
                var qv = Vector3d.CrossProduct(tv, e1);
                double v = (d * qv) / det;
                if (v < 0 || u + v > 1) continue;
                double s = (e2 * qv) / det;
                if (s > 1e-9 && (best < 0 || s < best)) best = s;
            }
            return best;
        }
    }

    public static class RhinoCommonAnalysisIntersectionExtensions
    {
        extension(Rhino.Geometry.Intersect.Intersection)
        {
            public static double MeshRay(Mesh mesh, Ray3d ray) { return RhinoCommonAnalysisMeshExtensions.RayHit(mesh, ray); }
        }
    }

    public static class RhinoCommonAnalysisBrepExtensions
    {
        extension(Brep)
        {
            public static Brep[] CreatePlanarBreps(Curve inputLoop) { return Brep.CreatePlanarBreps(new[] { inputLoop }, GeometrySampling.Tolerance); }
            public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) { return Brep.CreatePlanarBreps(new[] { inputLoop }, tolerance); }

            /// <summary>The curves are joined into closed loops; each outer loop (one not inside another) becomes a trimmed plane with the loops inside it as holes.</summary>
            public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
            {
                var loops = Curve.JoinCurves(inputLoops.Where(c => c != null), Math.Max(tolerance, 1e-9)).Where(c => c.IsClosed && c.TryGetPlane(out _, Math.Max(tolerance, 1e-6) * 10)).ToList();
                if (loops.Count == 0) return null;
                var polys = loops.Select(GeometrySampling.Points).ToList();
                var result = new List<Brep>();
                for (int i = 0; i < loops.Count; i++)
                {
                    loops[i].TryGetPlane(out var pl, Math.Max(tolerance, 1e-6) * 10);
                    int depth = Enumerable.Range(0, loops.Count).Count(j => j != i && GeometrySampling.InsidePolygon(polys[i][0], polys[j], pl));
                    if (depth % 2 == 1) continue;
                    var trims = new List<Curve> { loops[i] };
                    for (int j = 0; j < loops.Count; j++)
                        if (j != i && GeometrySampling.InsidePolygon(polys[j][0], polys[i], pl)) trims.Add(loops[j]);
                    var b = Brep.CreateTrimmedPlane(pl, trims);
                    if (b != null) result.Add(b);
                }
                return result.Count > 0 ? result.ToArray() : null;
            }
        }
    }
}

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        public SubD SubD() { return Geometry() as SubD; }
    }

    public static class RhinoCommonAnalysisTextExtensions
    {
        static readonly ConditionalWeakTable<TextEntity, StrongBox<int>> s_font = new ConditionalWeakTable<TextEntity, StrongBox<int>>();
        extension(TextEntity text)
        {
            /// <summary>The index of the document font the text uses (kept beside the entity).</summary>
            public int FontIndex
            {
                get { return s_font.TryGetValue(text, out var b) ? b.Value : 0; }
                set { s_font.GetOrCreateValue(text).Value = value; }
            }
        }
    }
}

namespace Rhino.Display
{
    /// <summary>A text of a height on a plane (the old Rhino text class; added to the document as a text object).</summary>
    public partial class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's lights; its sun is a Rhino3dm Rhino.Render.Sun (real solar position).</summary>
    public partial class LightTable
    {
        public Sun Sun { get; } = new Sun();
    }

    /// <summary>The document's fonts: names with their face style, found or added.</summary>
    public partial class FontTable
    {
        readonly List<string> _fonts = new List<string>();
        public int Count => _fonts.Count;
        public int FindOrCreate(string face, bool bold, bool italic)
        {
            var key = face + (bold ? " Bold" : "") + (italic ? " Italic" : "");
            int i = _fonts.IndexOf(key);
            if (i >= 0) return i;
            _fonts.Add(key);
            return _fonts.Count - 1;
        }
    }

    public partial class ObjectTable
    {
        public Guid AddText(TextEntity text) { return AddObject(text, null); }
        public Guid AddText(TextEntity text, ObjectAttributes attributes) { return AddObject(text, attributes); }
        public Guid AddText(Rhino.Display.Text3d text3d) { return AddText(text3d, null); }
        public Guid AddText(Rhino.Display.Text3d text3d, ObjectAttributes attributes)
        {
            return AddObject(new TextEntity { Plane = text3d.TextPlane, PlainText = text3d.Text, TextHeight = text3d.Height }, attributes);
        }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        LightTable _lights;
        FontTable _fonts;
        public LightTable Lights => _lights ?? (_lights = new LightTable());
        public FontTable Fonts => _fonts ?? (_fonts = new FontTable());
    }
}

namespace Rhino.Geometry
{
    public static class RhinoCommonAnalysisSubDExtensions
    {
        /// <summary>The SubD as a brep through its control-net mesh (Rhino3dm meshes the net; the limit surface is not computed).</summary>
        public static Brep ToBrep(this SubD subd) { var m = Mesh.CreateFromSubDControlNet(subd); return m == null ? null : Brep.CreateFromMesh(m, true); }
    }
}
