// Stand-in of geometry members Rhino3dm lacks (lengths, closest points, area properties, curve intersections, mesh face points): computed from the input; curves and surfaces are sampled at the document's tolerance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public partial class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public double AreaError => 0;
        public Vector3d CentroidError => Vector3d.Zero;

        static AreaMassProperties Of(double area, Vector3d weighted) { return area > 0 ? new AreaMassProperties { Area = area, Centroid = new Point3d(weighted / area) } : null; }

        /// <summary>A closed planar curve: the area it encloses.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve) { return Compute(closedPlanarCurve, GeometrySampling.Tolerance); }
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var a = GeometrySampling.PolygonArea(GeometrySampling.Points(closedPlanarCurve), out var c).Length;
            return Of(a, new Vector3d(c) * a);
        }
        public static AreaMassProperties Compute(Mesh mesh) { return Compute(mesh, true, true, false, false); }
        public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (mesh == null) return null;
            double sum = 0; var w = Vector3d.Zero;
            foreach (var f in mesh.Faces)
            {
                Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C];
                Tri(a, b, c, ref sum, ref w);
                if (f.IsQuad) Tri(a, c, mesh.Vertices[f.D], ref sum, ref w);
            }
            return Of(sum, w);
        }
        static void Tri(Point3d a, Point3d b, Point3d c, ref double sum, ref Vector3d w)
        {
            var ar = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
            sum += ar;
            w += (new Vector3d(a) + new Vector3d(b) + new Vector3d(c)) * (ar / 3.0);
        }
        public static AreaMassProperties Compute(Surface surface) { return Compute(surface, true, true, false, false); }
        public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (surface == null) return null;
            double sum = 0; var w = Vector3d.Zero;
            AddSurface(surface, ref sum, ref w);
            return Of(sum, w);
        }
        public static AreaMassProperties Compute(Brep brep) { return Compute(brep, true, true, false, false); }
        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null) return null;
            double sum = 0; var w = Vector3d.Zero;
            foreach (var f in brep.Faces) AddSurface(f, ref sum, ref w);
            return Of(sum, w);
        }

        // Planar trimmed faces: outer loop minus inner loops, exactly for polygonal loops. Other surfaces: a fine grid over the domain.
        static void AddSurface(Surface s, ref double sum, ref Vector3d w)
        {
            var loops = s is BrepFace face ? GeometrySampling.PlanarLoops(face) : null;
            if (loops != null)
            {
                for (int i = 0; i < loops.Count; i++)
                {
                    var a = GeometrySampling.PolygonArea(loops[i], out var c).Length * (i == 0 ? 1 : -1);
                    sum += a; w += new Vector3d(c) * a;
                }
                return;
            }
            var m = GeometrySampling.SurfaceGrid(s, 64);
            var mp = Compute(m);
            if (mp != null) { sum += mp.Area; w += new Vector3d(mp.Centroid) * mp.Area; }
        }
    }

    public static class RhinoCommonCoreCurveExtensions
    {
        /// <summary>The length of the sampled curve (exact for lines and polylines).</summary>
        public static double GetLength(this Curve curve)
        {
            var p = GeometrySampling.Points(curve);
            double len = 0;
            for (int i = 1; i < p.Length; i++) len += p[i - 1].DistanceTo(p[i]);
            return len;
        }

        /// <summary>The parameter of the curve point nearest the test point: nearest sampled segment, then refined on the curve.</summary>
        public static bool ClosestPoint(this Curve curve, Point3d testPoint, out double t)
        {
            t = curve.Domain.T0;
            var s = GeometrySampling.Sample(curve);
            if (s.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 1; i < s.Count; i++)
            {
                var seg = new Line(s[i - 1].Value, s[i].Value);
                var k = seg.ClosestParameter(testPoint);
                k = Math.Max(0, Math.Min(1, k));
                var d = seg.PointAt(k).DistanceTo(testPoint);
                if (d < best) { best = d; t = s[i - 1].Key + k * (s[i].Key - s[i - 1].Key); }
            }
            if (curve is LineCurve || curve is PolylineCurve) return true;
            double step = curve.Domain.Length / Math.Max(1, s.Count - 1);
            var dom = curve.Domain;
            for (int it = 0; it < 60 && step > 1e-14; it++)
            {
                double a = Math.Max(dom.Min, t - step), b = Math.Min(dom.Max, t + step);
                double da = curve.PointAt(a).DistanceTo(testPoint), db = curve.PointAt(b).DistanceTo(testPoint), dt = curve.PointAt(t).DistanceTo(testPoint);
                if (da < dt && da <= db) t = a; else if (db < dt) t = b; else step *= 0.5;
            }
            return true;
        }
        public static bool ClosestPoint(this Curve curve, Point3d testPoint, out double t, double maximumDistance)
        {
            return ClosestPoint(curve, testPoint, out t) && (maximumDistance <= 0 || curve.PointAt(t).DistanceTo(testPoint) <= maximumDistance);
        }
    }

    public static class RhinoCommonCoreBrepExtensions
    {
        public static Point3d ClosestPoint(this Brep brep, Point3d testPoint)
        {
            return ClosestPoint(brep, testPoint, out var p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;
        }

        /// <summary>Nearest point over the faces (inside their trims for planar faces) and the edges; maximumDistance 0 means no limit.</summary>
        public static bool ClosestPoint(this Brep brep, Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = RhinoMath.UnsetValue; normal = Vector3d.Unset;
            if (brep == null) return false;
            double best = double.MaxValue;
            foreach (var face in brep.Faces)
            {
                GeometrySampling.SurfaceClosest(face, testPoint, out var u, out var v, out var p);
                var loops = GeometrySampling.PlanarLoops(face);
                if (loops != null && face.TryGetPlane(out var plane, GeometrySampling.Tolerance * 10))
                {
                    p = plane.ClosestPoint(testPoint);
                    bool inside = GeometrySampling.InsidePolygon(p, loops[0], plane) && !loops.Skip(1).Any(l => GeometrySampling.InsidePolygon(p, l, plane));
                    if (!inside) continue;
                    GeometrySampling.SurfaceClosest(face, p, out u, out v, out _);
                }
                var d = p.DistanceTo(testPoint);
                if (d < best)
                {
                    best = d; closestPoint = p; s = u; t = v; ci = new ComponentIndex(ComponentIndexType.BrepFace, face.FaceIndex);
                    normal = face.NormalAt(u, v); if (face.OrientationIsReversed) normal.Reverse();
                }
            }
            foreach (var edge in brep.Edges)
            {
                var c = edge.DuplicateCurve();
                if (!c.ClosestPoint(testPoint, out var et)) continue;
                var p = c.PointAt(et);
                var d = p.DistanceTo(testPoint);
                if (d < best - 1e-12)
                {
                    best = d; closestPoint = p; ci = new ComponentIndex(ComponentIndexType.BrepEdge, edge.EdgeIndex);
                    var f = brep.Faces[edge.AdjacentFaces()[0]];
                    GeometrySampling.SurfaceClosest(f, p, out s, out t, out _);
                    normal = f.NormalAt(s, t); if (f.OrientationIsReversed) normal.Reverse();
                }
            }
            return closestPoint.IsValid && (maximumDistance <= 0 || best <= maximumDistance);
        }
    }

    public static class RhinoCommonCoreMeshExtensions
    {
        /// <summary>The point of the face at the given barycentric weights (t3 weighs the fourth vertex of a quad).</summary>
        public static Point3d PointAt(this Mesh mesh, int faceIndex, double t0, double t1, double t2, double t3)
        {
            var f = mesh.Faces[faceIndex];
            var p = new Vector3d(mesh.Vertices[f.A]) * t0 + new Vector3d(mesh.Vertices[f.B]) * t1 + new Vector3d(mesh.Vertices[f.C]) * t2 + new Vector3d(mesh.Vertices[f.D]) * t3;
            return new Point3d(p);
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    /// <summary>The events found by a curve intersection, in order along the first curve.</summary>
    public partial class CurveIntersections : IList<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] { get { return _events[index]; } set { throw new NotSupportedException(); } }
        public bool IsReadOnly => true;
        public int IndexOf(IntersectionEvent item) { return _events.IndexOf(item); }
        public bool Contains(IntersectionEvent item) { return _events.Contains(item); }
        public void CopyTo(IntersectionEvent[] array, int arrayIndex) { _events.CopyTo(array, arrayIndex); }
        public IEnumerator<IntersectionEvent> GetEnumerator() { return _events.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        void IList<IntersectionEvent>.Insert(int index, IntersectionEvent item) { throw new NotSupportedException(); }
        void IList<IntersectionEvent>.RemoveAt(int index) { throw new NotSupportedException(); }
        void ICollection<IntersectionEvent>.Add(IntersectionEvent item) { throw new NotSupportedException(); }
        void ICollection<IntersectionEvent>.Clear() { throw new NotSupportedException(); }
        bool ICollection<IntersectionEvent>.Remove(IntersectionEvent item) { throw new NotSupportedException(); }
        public void Dispose() { }

        /// <summary>Makes a point event (Rhino3dm's IntersectionEvent has no public setters).</summary>
        internal static IntersectionEvent PointEvent(Point3d a, double ta, Point3d b, double tb)
        {
            var e = new IntersectionEvent();
            void Set(string f, object v) { typeof(IntersectionEvent).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(e, v); }
            Set("m_type", 1); Set("m_A0", a); Set("m_A1", a); Set("m_B0", b); Set("m_B1", b); Set("m_a0", ta); Set("m_a1", ta); Set("m_b0", tb); Set("m_b1", tb);
            return e;
        }
    }

    public static class RhinoCommonCoreIntersectionExtensions
    {
        extension(Intersection)
        {
            /// <summary>Crossings of two curves: sampled segments meeting within the tolerance, refined on both curves (overlaps are reported as their points).</summary>
            public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
            {
                var sa = GeometrySampling.Sample(curveA);
                var sb = GeometrySampling.Sample(curveB);
                var events = new List<IntersectionEvent>();
                var found = new List<Point3d>();
                for (int i = 1; i < sa.Count; i++)
                {
                    var la = new Line(sa[i - 1].Value, sa[i].Value);
                    for (int j = 1; j < sb.Count; j++)
                    {
                        var lb = new Line(sb[j - 1].Value, sb[j].Value);
                        if (!Intersection.LineLine(la, lb, out var a, out var b, tolerance, true)) continue;
                        var pa = la.PointAt(a);
                        if (la.PointAt(a).DistanceTo(lb.PointAt(b)) > tolerance || found.Any(p => p.DistanceTo(pa) <= tolerance)) continue;
                        double ta = sa[i - 1].Key + a * (sa[i].Key - sa[i - 1].Key), tb = sb[j - 1].Key + b * (sb[j].Key - sb[j - 1].Key);
                        curveA.ClosestPoint(pa, out ta);
                        curveB.ClosestPoint(curveA.PointAt(ta), out tb);
                        found.Add(pa);
                        events.Add(CurveIntersections.PointEvent(curveA.PointAt(ta), ta, curveB.PointAt(tb), tb));
                    }
                }
                return new CurveIntersections(events.OrderBy(e => e.ParameterA).ToList());
            }

            public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
            {
                return Intersection.CurveCurve(curve, new LineCurve(line), tolerance, overlapTolerance);
            }
        }
    }
}
