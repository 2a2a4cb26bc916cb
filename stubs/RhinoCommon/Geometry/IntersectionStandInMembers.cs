// Part of the Rhino stand-in (RhinoCommon): Intersection members and CurveIntersections that Rhino3dm lacks (exact on polylines and planar/mesh facets, sampled otherwise).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.Geometry.Intersect
{
    /// <summary>Result list of a curve intersection.</summary>
    public class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> m_events;
        internal CurveIntersections(List<IntersectionEvent> events) { m_events = events; }
        public int Count => m_events.Count;
        public IntersectionEvent this[int index] => m_events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_events.GetEnumerator();
        /// <summary>
        /// Does nothing here, whereas RhinoCommon's Dispose releases the native array that holds
        /// the events.
        /// </summary>
        public void Dispose() { }

        internal static IntersectionEvent Event(bool overlap, Point3d a0, Point3d a1, Point3d b0, Point3d b1, double ta0, double ta1, double tb0, double tb1)
        {
            var e = new IntersectionEvent();
            void Set(string n, object v) => typeof(IntersectionEvent).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(e, v);
            Set("m_type", overlap ? 2 : 1); Set("m_A0", a0); Set("m_A1", a1); Set("m_B0", b0); Set("m_B1", b1);
            Set("m_a0", ta0); Set("m_a1", ta1); Set("m_b0", tb0); Set("m_b1", tb1);
            return e;
        }
    }
}

namespace Rhino.Geometry
{
    using Rhino.Geometry.Intersect;

    // in Rhino.Geometry, the namespace every caller imports (some call Intersection without importing Rhino.Geometry.Intersect)
    public static class IntersectionStandInMembers
    {
        extension(Intersection)
        {
            // This stub ignores overlapTolerance. Unless both curves are exact polylines, it finds
            // points by sampling each curve at a tenth of the tolerance and then refining, while
            // RhinoCommon uses overlapTolerance and solves on the exact curves.
            public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
            {
                tolerance = StandInGeo.T(tolerance);
                StandInGeo.Sample(curveA, tolerance * 0.1, out var pa, out var ta);
                StandInGeo.Sample(curveB, tolerance * 0.1, out var pb, out var tb);
                bool exact = StandInGeo.ExactPolyline(curveA, out _, out _) && StandInGeo.ExactPolyline(curveB, out _, out _);
                var ev = new List<IntersectionEvent>();
                var boxes = new BoundingBox[Math.Max(0, pb.Count - 1)];
                for (int j = 0; j + 1 < pb.Count; j++) { boxes[j] = new BoundingBox(new[] { pb[j], pb[j + 1] }); boxes[j].Inflate(tolerance); }
                for (int i = 0; i + 1 < pa.Count; i++)
                {
                    var la = new Line(pa[i], pa[i + 1]); if (la.Length <= 0) continue;
                    Point3d lo = new Point3d(Math.Min(pa[i].X, pa[i + 1].X), Math.Min(pa[i].Y, pa[i + 1].Y), Math.Min(pa[i].Z, pa[i + 1].Z)), hi = new Point3d(Math.Max(pa[i].X, pa[i + 1].X), Math.Max(pa[i].Y, pa[i + 1].Y), Math.Max(pa[i].Z, pa[i + 1].Z));
                    for (int j = 0; j + 1 < pb.Count; j++)
                    {
                        var bx = boxes[j];
                        if (lo.X > bx.Max.X || hi.X < bx.Min.X || lo.Y > bx.Max.Y || hi.Y < bx.Min.Y || lo.Z > bx.Max.Z || hi.Z < bx.Min.Z) continue;
                        var lb = new Line(pb[j], pb[j + 1]); if (lb.Length <= 0) continue;
                        double A(double f) => ta[i] + f * (ta[i + 1] - ta[i]);
                        double B(double f) => tb[j] + f * (tb[j + 1] - tb[j]);
                        var da = la.Direction; da.Unitize(); var db = lb.Direction; db.Unitize();
                        if (da.IsParallelTo(db, 1e-9) != 0 && la.DistanceTo(lb.From, false) <= tolerance)
                        {
                            double f0 = Math.Max(0, Math.Min(la.ClosestParameter(lb.From), la.ClosestParameter(lb.To))), f1 = Math.Min(1, Math.Max(la.ClosestParameter(lb.From), la.ClosestParameter(lb.To)));
                            if (f1 < f0) continue;
                            var q0 = la.PointAt(f0); var q1 = la.PointAt(f1);
                            double g0 = lb.ClosestParameter(q0), g1 = lb.ClosestParameter(q1);
                            if (q0.DistanceTo(q1) <= tolerance) ev.Add(CurveIntersections.Event(false, q0, q0, lb.PointAt(g0), lb.PointAt(g0), A(f0), A(f0), B(g0), B(g0)));
                            else ev.Add(CurveIntersections.Event(true, q0, q1, lb.PointAt(g0), lb.PointAt(g1), A(f0), A(f1), B(g0), B(g1)));
                            continue;
                        }
                        if (!Intersection.LineLine(la, lb, out double fa, out double fb, 0, true)) continue;
                        var p = la.PointAt(fa); var q = lb.PointAt(fb);
                        if (p.DistanceTo(q) > tolerance) continue;
                        double sa = A(fa), sb = B(fb);
                        if (!exact)
                            for (int k = 0; k < 8; k++) { sa = StandInGeo.ClosestParameter(curveA, curveB.PointAt(sb)); sb = StandInGeo.ClosestParameter(curveB, curveA.PointAt(sa)); }
                        p = curveA.PointAt(sa); q = curveB.PointAt(sb);
                        if (p.DistanceTo(q) <= tolerance) ev.Add(CurveIntersections.Event(false, p, p, q, q, sa, sa, sb, sb));
                    }
                }
                var keep = new List<IntersectionEvent>();
                foreach (var e in ev.OrderBy(e => e.IsOverlap ? 0 : 1))
                {
                    if (e.IsPoint && keep.Any(k => k.IsPoint ? k.PointA.DistanceTo(e.PointA) <= tolerance : new Line(k.PointA, k.PointA2).DistanceTo(e.PointA, true) <= tolerance)) continue;
                    keep.Add(e);
                }
                return new CurveIntersections(keep.OrderBy(e => e.ParameterA).ToList());
            }

            public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
            {
                var bb = curve.GetBoundingBox(false); double ext = bb.Diagonal.Length + line.Length + 1;
                var dir = line.Direction; dir.Unitize();
                var lc = new LineCurve(line.From - dir * ext, line.To + dir * ext);
                var r = Intersection.CurveCurve(curve, lc, tolerance, overlapTolerance);
                return new CurveIntersections(r.Select(e => CurveIntersections.Event(e.IsOverlap, e.PointA, e.PointA2, e.PointB, e.PointB2, e.ParameterA, e.OverlapA.T1,
                    line.ClosestParameter(e.PointB), line.ClosestParameter(e.PointB2))).ToList());
            }

            public static double MeshRay(Mesh mesh, Ray3d ray) => Intersection.MeshRay(mesh, ray, out int[] _);

            public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
            {
                double best = double.MaxValue; var faces = new List<int>(); var v = mesh.Vertices;
                foreach (var t in StandInGeo.Triangles(mesh))
                    if (StandInGeo.RayTri(ray.Position, ray.Direction, v[t.i0], v[t.i1], v[t.i2], out double s) && s >= 0)
                    {
                        if (s < best - 1e-12) { best = s; faces.Clear(); faces.Add(t.face); }
                        else if (Math.Abs(s - best) <= 1e-12 && !faces.Contains(t.face)) faces.Add(t.face);
                    }
                meshFaceIndices = faces.ToArray();
                return best == double.MaxValue ? -1.0 : best;
            }

            public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
            {
                var hits = new List<(double t, Point3d p, int f)>(); var v = mesh.Vertices;
                foreach (var t in StandInGeo.Triangles(mesh))
                    if (StandInGeo.RayTri(line.From, line.Direction, v[t.i0], v[t.i1], v[t.i2], out double s) && s >= -1e-12 && s <= 1 + 1e-12)
                        if (!hits.Any(h => Math.Abs(h.t - s) < 1e-12)) hits.Add((s, line.PointAt(s), t.face));
                hits.Sort((x, y) => x.t.CompareTo(y.t));
                faceIds = hits.Select(h => h.f).ToArray(); return hits.Select(h => h.p).ToArray();
            }

            public static Point3d[] MeshLine(Mesh mesh, Line line) => Intersection.MeshLine(mesh, line, out int[] _);

            // This stub slices a mesh of the brep, so the curves are polylines through facet cuts.
            // It returns true even when nothing is found, while RhinoCommon intersects the brep
            // surfaces exactly and returns false on failure.
            public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
            {
                tolerance = StandInGeo.T(tolerance);
                var polys = StandInGeo.MeshPlane(StandInGeo.BrepMesh(brep, tolerance), plane, tolerance);
                intersectionCurves = polys.Where(p => p.Count > 1).Select(p => StandInGeo.FromPoints(p)).Where(c => c != null).ToArray();
                intersectionPoints = polys.Where(p => p.Count == 1).Select(p => p[0]).ToArray();
                return true;
            }

            // This stub always leaves overlapCurves empty and finds points on a mesh of the brep,
            // while RhinoCommon also reports overlaps as curves.
            public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
            {
                overlapCurves = new Curve[0];
                intersectionPoints = CurveMesh(curve, StandInGeo.BrepMesh(brep, tolerance), StandInGeo.T(tolerance));
                return true;
            }

            // As with CurveBrep, this stub never reports overlaps and finds points on a mesh of
            // the face rather than on the face itself.
            public static bool CurveBrepFace(Curve curve, BrepFace face, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
            {
                overlapCurves = new Curve[0];
                intersectionPoints = CurveMesh(curve, StandInGeo.FaceMesh(face, tolerance), StandInGeo.T(tolerance));
                return true;
            }

            // In this stub the curves are polylines chained from crossing mesh triangles and
            // intersectionPoints is always empty, while RhinoCommon intersects the exact surfaces.
            public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
            {
                tolerance = StandInGeo.T(tolerance);
                var ma = StandInGeo.BrepMesh(brepA, tolerance); var mb = StandInGeo.BrepMesh(brepB, tolerance);
                var segs = new List<Line>();
                var tb = StandInGeo.Triangles(mb).Select(t => new[] { (Point3d)mb.Vertices[t.i0], mb.Vertices[t.i1], mb.Vertices[t.i2] }).ToList();
                var boxes = tb.Select(t => { var b = new BoundingBox(t); b.Inflate(tolerance); return b; }).ToList();
                foreach (var t in StandInGeo.Triangles(ma))
                {
                    var a = new[] { (Point3d)ma.Vertices[t.i0], ma.Vertices[t.i1], ma.Vertices[t.i2] }; var ba = new BoundingBox(a);
                    for (int k = 0; k < tb.Count; k++)
                        if (BoundingBox.Intersection(ba, boxes[k]).IsValid && StandInGeo.TriTri(a, tb[k], out Line s)) segs.Add(s);
                }
                var polys = StandInGeo.Chain(StandInGeo.Dedupe(segs, tolerance), tolerance);
                intersectionCurves = polys.Select(p => StandInGeo.FromPoints(p)).Where(c => c != null).ToArray();
                intersectionPoints = new Point3d[0];
                return true;
            }
        }

        static Point3d[] CurveMesh(Curve curve, Mesh m, double tol)
        {
            StandInGeo.Sample(curve, tol * 0.1, out var p, out _); var r = new List<Point3d>(); var v = m.Vertices;
            for (int i = 0; i + 1 < p.Count; i++)
                foreach (var t in StandInGeo.Triangles(m))
                    if (StandInGeo.RayTri(p[i], p[i + 1] - p[i], v[t.i0], v[t.i1], v[t.i2], out double s) && s >= -1e-12 && s <= 1 + 1e-12)
                    {
                        var q = p[i] + (p[i + 1] - p[i]) * s;
                        if (!r.Any(x => x.DistanceTo(q) <= tol)) r.Add(q);
                    }
            return r.ToArray();
        }
    }
}
