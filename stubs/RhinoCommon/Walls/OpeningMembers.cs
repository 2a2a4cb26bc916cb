// Stand-in of the RhinoCommon members the door and window commands call that Rhino3dm lacks: curve segments, length parameters, frames, pulls and
// offsets on faces, face/plane/line intersections on the faces' meshes, planar splits and curve intersections (Clipper2), containment, contours,
// render materials. Plain stand-ins (no served package does them): Brep.CreateBooleanUnion (the breps come back as they are, not united),
// Brep.CreatePipe (circles lofted along the sampled rail, uncapped), Brep.CapPlanarHoles (null: not capped), Intersection.BrepBrep (none found),
// Brep.Split of non-planar breps (the brep comes back whole).
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Geometry
{
    public static class RhinoCommonWallsOpeningCurveExtensions
    {
        public static Curve[] DuplicateSegments(this Curve curve)
        {
            if (curve is PolylineCurve pc) { var pl = pc.ToPolyline(); return Enumerable.Range(0, pl.SegmentCount).Select(i => (Curve)new LineCurve(pl.SegmentAt(i))).ToArray(); }
            if (curve is PolyCurve poly) return poly.Explode().SelectMany(c => c.DuplicateSegments()).ToArray();
            if (curve is NurbsCurve nc && nc.Degree == 1 && nc.TryGetPolyline(out var p1)) return Enumerable.Range(0, p1.SegmentCount).Select(i => (Curve)new LineCurve(p1.SegmentAt(i))).ToArray();
            return new[] { curve.DuplicateCurve() };
        }

        /// <summary>The curve parameter at an arc length from the start (sampled at the document tolerance).</summary>
        internal static double ParameterAtLength(Curve curve, double length)
        {
            var s = GeometrySampling.Sample(curve);
            double run = 0;
            for (int i = 1; i < s.Count; i++)
            {
                double d = s[i - 1].Value.DistanceTo(s[i].Value);
                if (run + d >= length && d > 0) return s[i - 1].Key + (s[i].Key - s[i - 1].Key) * ((length - run) / d);
                run += d;
            }
            return length <= 0 ? curve.Domain.Min : curve.Domain.Max;
        }

        public static Point3d PointAtLength(this Curve curve, double length) { return curve.PointAt(ParameterAtLength(curve, length)); }

        public static double[] DivideByCount(this Curve curve, int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var s = GeometrySampling.Sample(curve);
            double total = 0;
            for (int i = 1; i < s.Count; i++) total += s[i - 1].Value.DistanceTo(s[i].Value);
            var ts = new List<double>();
            for (int k = includeEnds ? 0 : 1; k <= (includeEnds ? segmentCount : segmentCount - 1); k++)
                if (!(curve.IsClosed && includeEnds && k == segmentCount)) ts.Add(ParameterAtLength(curve, total * k / segmentCount));
            return ts.ToArray();
        }

        /// <summary>A plane at the point whose Z axis is the curve's tangent there.</summary>
        public static bool PerpendicularFrameAt(this Curve curve, double t, out Plane plane)
        {
            var tan = curve.TangentAt(t);
            plane = new Plane(curve.PointAt(t), tan);
            return tan.IsValid && !tan.IsZero;
        }

        /// <summary>The curve's sample points moved to their closest points on the face, as a polyline.</summary>
        public static Curve[] PullToBrepFace(this Curve curve, BrepFace face, double tolerance)
        {
            var pts = GeometrySampling.Points(curve).Select(p => { GeometrySampling.SurfaceClosest(face, p, out _, out _, out var q); return q; }).ToList();
            return pts.Count < 2 ? new Curve[0] : new Curve[] { new PolylineCurve(pts) };
        }

        /// <summary>Each sample point moved along the face, across the curve (toward the loop's inside for a positive distance), then back onto the face.</summary>
        public static Curve[] OffsetOnSurface(this Curve curve, BrepFace face, double distance, double fittingTolerance)
        {
            var s = GeometrySampling.Sample(curve);
            var centre = new Point3d(s.Aggregate(Vector3d.Zero, (a, kv) => a + new Vector3d(kv.Value)) / Math.Max(1, s.Count));
            var pts = new List<Point3d>();
            foreach (var kv in s)
            {
                GeometrySampling.SurfaceClosest(face, kv.Value, out var u, out var v, out _);
                var side = Vector3d.CrossProduct(face.NormalAt(u, v), curve.TangentAt(kv.Key));
                side.Unitize();
                if ((centre - kv.Value) * side < 0) side = -side;
                GeometrySampling.SurfaceClosest(face, kv.Value + side * distance, out _, out _, out var q);
                pts.Add(q);
            }
            return pts.Count < 2 ? new Curve[0] : new Curve[] { new PolylineCurve(pts) };
        }
    }

    public static class RhinoCommonWallsOpeningStaticExtensions
    {
        extension(Curve)
        {
            /// <summary>The regions inside both closed planar curves (Clipper2 on their sampled outlines, in curveA's plane).</summary>
            public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
            {
                if (!curveA.TryGetPlane(out var pl, Math.Max(tolerance, 1e-6) * 10)) return new Curve[0];
                var r = Clipper.Intersect(new PathsD { WallsPlanar.Path(curveA, pl) }, new PathsD { WallsPlanar.Path(curveB, pl) }, FillRule.NonZero, 8);
                return r.Select(p => (Curve)WallsPlanar.Curve(p, pl)).ToArray();
            }
        }

        extension(Surface)
        {
            /// <summary>The curve swept straight along the direction (a ruled surface between the curve and its moved copy).</summary>
            public static Surface CreateExtrusion(Curve profile, Vector3d direction)
            {
                var moved = profile.DuplicateCurve();
                moved.Translate(direction);
                return NurbsSurface.CreateRuledSurface(profile, moved);
            }
        }

        extension(BrepFace.ShrinkDisableSide)
        {
            public static BrepFace.ShrinkDisableSide None => 0;
        }

        extension(Brep)
        {
            public static Curve[] CreateContourCurves(Brep brepToContour, Point3d contourStart, Point3d contourEnd, double interval)
            {
                var dir = contourEnd - contourStart;
                double len = dir.Length;
                if (len <= 0 || interval <= 0) return new Curve[0];
                dir.Unitize();
                var all = new List<Curve>();
                for (double d = 0; d <= len + 1e-9; d += interval)
                {
                    Rhino.Geometry.Intersect.Intersection.BrepPlane(brepToContour, new Plane(contourStart + dir * d, dir), GeometrySampling.Tolerance, out var cs, out _);
                    all.AddRange(cs);
                }
                return all.ToArray();
            }

            /// <summary>Plain stand-in: no Boolean solver; the breps come back as they are.</summary>
            public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
            {
                return breps?.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();
            }

            /// <summary>Plain stand-in: circles of the radius perpendicular to the rail at its sample points, lofted (no caps).</summary>
            public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
            {
                var circles = GeometrySampling.Sample(rail).Select(kv => { rail.PerpendicularFrameAt(kv.Key, out var pl); return (Curve)new ArcCurve(new Circle(pl, radius)); }).ToList();
                return Brep.CreateFromLoft(circles, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            }
        }
    }

    public static class RhinoCommonWallsOpeningBrepExtensions
    {
        /// <summary>Plain stand-in: holes are not capped (null, as Rhino gives when it cannot cap).</summary>
        public static Brep CapPlanarHoles(this Brep brep, double tolerance) { return null; }

        /// <summary>Even-odd count of the faces' mesh crossings along a ray from the point.</summary>
        public static bool IsPointInside(this Brep brep, Point3d point, double tolerance, bool strictlyIn)
        {
            var m = new Mesh();
            foreach (var part in Mesh.CreateFromBrep(brep, null)) m.Append(part);
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            int hits = 0;
            var ray = new Ray3d(point, dir);
            double t;
            while ((t = Rhino.Geometry.Intersect.Intersection.MeshRay(m, ray)) > 0 && hits < 1000)
            {
                hits++;
                ray = new Ray3d(ray.PointAt(t) + dir * Math.Max(tolerance, 1e-9), dir);
            }
            return hits % 2 == 1;
        }

        /// <summary>Planar breps: the outer loop cut by the curves (a straight cutter splits it along its line, a closed one into inside and outside),
        /// as trimmed planes; non-planar breps come back whole (plain stand-in).</summary>
        public static Brep[] Split(this Brep brep, IEnumerable<Curve> cuttingCurves, double intersectionTolerance)
        {
            var face = brep.Faces.Count == 1 ? brep.Faces[0] : null;
            var loops = face == null ? null : GeometrySampling.PlanarLoops(face);
            if (loops == null || !face.TryGetPlane(out var pl, GeometrySampling.Tolerance * 10)) return new[] { brep.DuplicateBrep() };
            var pieces = new PathsD { WallsPlanar.Path(new PolylineCurve(loops[0]), pl) };
            foreach (var c in cuttingCurves.Where(c => c != null))
            {
                PathsD a, b;
                if (c.IsClosed) { var cp = new PathsD { WallsPlanar.Path(c, pl) }; a = Clipper.Intersect(pieces, cp, FillRule.NonZero, 8); b = Clipper.Difference(pieces, cp, FillRule.NonZero, 8); }
                else
                {
                    pl.ClosestParameter(c.PointAtStart, out var x0, out var y0); pl.ClosestParameter(c.PointAtEnd, out var x1, out var y1);
                    double dx = x1 - x0, dy = y1 - y0, l = Math.Sqrt(dx * dx + dy * dy);
                    if (l <= 0) continue;
                    dx /= l; dy /= l;
                    double big = 1e7;
                    var half = new PathD { new PointD(x0 - dx * big, y0 - dy * big), new PointD(x0 + dx * big, y0 + dy * big), new PointD(x0 + dx * big - dy * big, y0 + dy * big + dx * big), new PointD(x0 - dx * big - dy * big, y0 - dy * big + dx * big) };
                    a = Clipper.Intersect(pieces, new PathsD { half }, FillRule.NonZero, 8); b = Clipper.Difference(pieces, new PathsD { half }, FillRule.NonZero, 8);
                }
                pieces = new PathsD(a.Concat(b).Where(p => Math.Abs(Clipper.Area(p)) > 1e-12));
            }
            if (pieces.Count < 2) return new[] { brep.DuplicateBrep() };
            return pieces.Select(p => Brep.CreatePlanarBreps(WallsPlanar.Curve(p, pl), intersectionTolerance)?.FirstOrDefault()).Where(x => x != null).ToArray();
        }
    }

    public static class RhinoCommonWallsSurfaceExtensions
    {
        public static bool ClosestPoint(this Surface surface, Point3d testPoint, out double u, out double v)
        {
            GeometrySampling.SurfaceClosest(surface, testPoint, out u, out v, out _);
            return true;
        }
    }

    internal static class WallsPlanar
    {
        internal static PathD Path(Curve c, Plane pl)
        {
            var p = new PathD();
            foreach (var q in GeometrySampling.Points(c)) { pl.ClosestParameter(q, out var x, out var y); p.Add(new PointD(x, y)); }
            return p;
        }
        internal static PolylineCurve Curve(PathD p, Plane pl)
        {
            var pts = p.Select(q => pl.PointAt(q.x, q.y)).ToList();
            pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        /// <summary>Slices the triangles of a mesh with a plane into segments, chained into polylines.</summary>
        internal static List<Curve> Section(Mesh m, Plane pl, double tol)
        {
            var segs = new List<Line>();
            foreach (var f in m.Faces)
            {
                var tris = f.IsQuad ? new[] { new[] { f.A, f.B, f.C }, new[] { f.A, f.C, f.D } } : new[] { new[] { f.A, f.B, f.C } };
                foreach (var t in tris)
                {
                    var p = t.Select(i => (Point3d)m.Vertices[i]).ToArray();
                    var d = p.Select(q => pl.DistanceTo(q)).ToArray();
                    var cut = new List<Point3d>();
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3;
                        if (Math.Abs(d[i]) <= tol) cut.Add(p[i]);
                        else if (d[i] * d[j] < 0 && Math.Abs(d[j]) > tol) cut.Add(p[i] + (p[j] - p[i]) * (d[i] / (d[i] - d[j])));
                    }
                    if (cut.Count >= 2 && cut[0].DistanceTo(cut[1]) > tol) segs.Add(new Line(cut[0], cut[1]));
                }
            }
            var curves = new List<Curve>();
            while (segs.Count > 0)
            {
                var chain = new List<Point3d> { segs[0].From, segs[0].To };
                segs.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < segs.Count; i++)
                    {
                        var s = segs[i];
                        if (s.From.DistanceTo(chain[chain.Count - 1]) <= tol) chain.Add(s.To);
                        else if (s.To.DistanceTo(chain[chain.Count - 1]) <= tol) chain.Add(s.From);
                        else if (s.To.DistanceTo(chain[0]) <= tol) chain.Insert(0, s.From);
                        else if (s.From.DistanceTo(chain[0]) <= tol) chain.Insert(0, s.To);
                        else continue;
                        segs.RemoveAt(i); grew = true; break;
                    }
                }
                var pl2 = new Polyline(chain);
                pl2.MergeColinearSegments(tol, true);
                curves.Add(new PolylineCurve(pl2));
            }
            return curves;
        }

        internal static Mesh FaceMesh(BrepFace face)
        {
            var m = new Mesh();
            foreach (var part in Mesh.CreateFromBrep(face.DuplicateFace(false), null)) m.Append(part);
            return m;
        }
    }

    public static class RhinoCommonWallsIntersectionExtensions
    {
        extension(Rhino.Geometry.Intersect.Intersection)
        {
            /// <summary>The curve's sampled segments against the face's mesh: crossing points (no overlaps).</summary>
            public static bool CurveBrepFace(Curve curve, BrepFace face, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
            {
                overlapCurves = new Curve[0];
                var m = WallsPlanar.FaceMesh(face);
                var hits = new List<Point3d>();
                var pts = GeometrySampling.Points(curve);
                for (int i = 1; i < pts.Length; i++)
                {
                    var dir = pts[i] - pts[i - 1];
                    double len = dir.Length;
                    if (len <= 0) continue;
                    var ray = new Ray3d(pts[i - 1], dir / len);
                    double t = RhinoCommonAnalysisMeshExtensions.RayHit(m, ray);
                    if (t >= 0 && t <= len && !hits.Any(h => h.DistanceTo(ray.PointAt(t)) <= tolerance)) hits.Add(ray.PointAt(t));
                }
                intersectionPoints = hits.ToArray();
                return true;
            }

            /// <summary>The section of the brep's faces (their meshes) by the plane, chained into polylines.</summary>
            public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
            {
                var m = new Mesh();
                foreach (var part in Mesh.CreateFromBrep(brep, null)) m.Append(part);
                intersectionCurves = WallsPlanar.Section(m, plane, Math.Max(tolerance, 1e-9)).ToArray();
                intersectionPoints = new Point3d[0];
                return true;
            }

            /// <summary>Plain stand-in: no brep/brep intersection is computed (none found).</summary>
            public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
            {
                intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
                return false;
            }
        }
    }
}

namespace Rhino.Render
{
    /// <summary>A render material made from a basic material.</summary>
    public partial class RenderMaterial
    {
        internal Material Material;
        public string Name { get; set; }
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var m = new Material();
            m.CopyFrom(material);
            return new RenderMaterial { Material = m, Name = material?.Name };
        }
    }


    /// <summary>The document's render materials.</summary>
    public partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly List<RenderMaterial> _items = new List<RenderMaterial>();
        public int Count => _items.Count;
        public bool Add(RenderMaterial c) { if (c == null || _items.Contains(c)) return false; _items.Add(c); return true; }
        public IEnumerator<RenderMaterial> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        RenderMaterialTable _renderMaterials;
        public RenderMaterialTable RenderMaterials => _renderMaterials ?? (_renderMaterials = new RenderMaterialTable());
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        RenderMaterial _renderMaterial;
        /// <summary>The object's render material; setting it puts its material in the document's material table and on the object.</summary>
        public RenderMaterial RenderMaterial
        {
            get { return _renderMaterial; }
            set
            {
                _renderMaterial = value;
                if (value == null || Document == null) return;
                _attributes.MaterialIndex = Document.Materials.Add(value.Material);
                _attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
        }
    }
}
