// Part of the Rhino stand-in (RhinoCommon): Curve members Rhino3dm lacks (exact for lines/polylines/arcs, sampled otherwise).
// Curve.CreateBooleanIntersection is computed with Clipper2 on the sampled outlines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public static class CurveStandInMembers
{
    public static double GetLength(this Curve curve) => StandInGeo.Length(curve);
    public static double GetLength(this Curve curve, Interval subdomain) => StandInGeo.Length(curve, subdomain.Min, subdomain.Max);

    public static bool ClosestPoint(this Curve curve, Point3d testPoint, out double t)
    {
        t = StandInGeo.ClosestParameter(curve, testPoint); return true;
    }

    public static bool ClosestPoint(this Curve curve, Point3d testPoint, out double t, double maximumDistance)
    {
        t = StandInGeo.ClosestParameter(curve, testPoint);
        return maximumDistance <= 0 || curve.PointAt(t).DistanceTo(testPoint) <= maximumDistance;
    }

    public static bool ClosestPoints(this Curve curve, Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
    {
        StandInGeo.Sample(curve, StandInGeo.Tol, out var a, out _); StandInGeo.Sample(otherCurve, StandInGeo.Tol, out var b, out _);
        double best = double.MaxValue; pointOnThisCurve = a[0]; pointOnOtherCurve = b[0];
        for (int i = 0; i + 1 < a.Count; i++)
            for (int j = 0; j + 1 < b.Count; j++)
            {
                var la = new Line(a[i], a[i + 1]); var lb = new Line(b[j], b[j + 1]);
                if (!Intersect.Intersection.LineLine(la, lb, out double fa, out double fb, 0, true)) { fa = 0; fb = lb.ClosestParameter(a[i]); }
                fa = Math.Max(0, Math.Min(1, fa)); fb = Math.Max(0, Math.Min(1, fb));
                var pa = la.PointAt(fa); var pb = lb.PointAt(fb); double d = pa.DistanceTo(pb);
                if (d < best) { best = d; pointOnThisCurve = pa; pointOnOtherCurve = pb; }
            }
        for (int k = 0; k < 6; k++)
        {
            pointOnThisCurve = curve.PointAt(StandInGeo.ClosestParameter(curve, pointOnOtherCurve));
            pointOnOtherCurve = otherCurve.PointAt(StandInGeo.ClosestParameter(otherCurve, pointOnThisCurve));
        }
        return true;
    }

    public static Point3d PointAtLength(this Curve curve, double length) => curve.PointAt(StandInGeo.LengthParameter(curve, length));
    public static Point3d PointAtNormalizedLength(this Curve curve, double length) => curve.PointAt(StandInGeo.LengthParameter(curve, length * StandInGeo.Length(curve)));

    public static bool LengthParameter(this Curve curve, double segmentLength, out double t)
    {
        t = StandInGeo.LengthParameter(curve, segmentLength);
        return segmentLength >= -StandInGeo.Tol && segmentLength <= StandInGeo.Length(curve) + StandInGeo.Tol;
    }

    extension(Curve curve)
    {
        public Point3d PointAtMid => curve.PointAtNormalizedLength(0.5);
    }

    public static double[] DivideByCount(this Curve curve, int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1) return null;
        double L = StandInGeo.Length(curve); var s = new List<double>();
        int n = curve.IsClosed ? segmentCount - 1 : segmentCount;
        for (int i = 0; i <= n; i++)
            if (includeEnds || (i != 0 && (i != segmentCount || curve.IsClosed))) s.Add(L * i / segmentCount);
        return StandInGeo.LengthParameters(curve, s);
    }

    public static double[] DivideByCount(this Curve curve, int segmentCount, bool includeEnds, out Point3d[] points)
    {
        var t = curve.DivideByCount(segmentCount, includeEnds);
        points = t?.Select(curve.PointAt).ToArray(); return t;
    }

    public static bool PerpendicularFrameAt(this Curve curve, double t, out Plane plane)
    {
        // frame whose Z is the tangent, X carried from the start by rotation-minimising transport
        var d = curve.Domain; var tan0 = curve.TangentAt(d.Min);
        Vector3d x = Vector3d.CrossProduct(tan0, Vector3d.ZAxis);
        if (x.Length < 1e-9) x = Vector3d.CrossProduct(tan0, Vector3d.XAxis);
        x.Unitize(); var prev = tan0; int n = 32;
        for (int i = 1; i <= n; i++)
        {
            var ti = d.Min + (t - d.Min) * i / n; var tn = curve.TangentAt(ti);
            var rot = Transform.Rotation(prev, tn, Point3d.Origin); x.Transform(rot); prev = tn;
        }
        var z = curve.TangentAt(t); x = x - (x * z) * z; x.Unitize();
        plane = new Plane(curve.PointAt(t), x, Vector3d.CrossProduct(z, x));
        return plane.IsValid;
    }

    public static PointContainment Contains(this Curve curve, Point3d testPoint, Plane plane, double tolerance)
    {
        if (!curve.IsClosed) return PointContainment.Unset;
        var poly = StandInGeo.To2d(StandInGeo.Poly(curve, tolerance), plane);
        plane.ClosestParameter(testPoint, out double s, out double tt);
        int r = StandInGeo.InPolygon(poly, new Point2d(s, tt), StandInGeo.T(tolerance));
        return r > 0 ? PointContainment.Inside : r == 0 ? PointContainment.Coincident : PointContainment.Outside;
    }

    /// <summary>
    /// Without a plane argument, this stub tests in the curve's own plane when the curve is planar
    /// and falls back to World XY only otherwise, unlike Rhino, which projects both the curve and
    /// the point onto the World XY plane.
    /// </summary>
    public static PointContainment Contains(this Curve curve, Point3d testPoint) => curve.Contains(testPoint, curve.TryGetPlane(out Plane p) ? p : Plane.WorldXY, StandInGeo.Tol);

    /// <summary>
    /// angleTolerance and minimumLength are ignored in this stub, unlike Rhino, which uses both.
    /// Only tolerance, which sets the sampling, and a positive maximumLength, which splits each
    /// longer segment into equal parts, shape the result.
    /// </summary>
    public static PolylineCurve ToPolyline(this Curve curve, double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        StandInGeo.Sample(curve, tolerance, out var p, out _);
        if (maximumLength > 0)
        {
            var q = new List<Point3d> { p[0] };
            for (int i = 1; i < p.Count; i++) { int k = (int)Math.Ceiling(p[i - 1].DistanceTo(p[i]) / maximumLength); for (int j = 1; j <= k; j++) q.Add(p[i - 1] + (p[i] - p[i - 1]) * j / k); }
            p = q;
        }
        return new PolylineCurve(p);
    }

    public static bool MakeClosed(this Curve curve, double tolerance)
    {
        if (curve.IsClosed) return true;
        if (tolerance > 0 && curve.PointAtStart.DistanceTo(curve.PointAtEnd) > tolerance) return false;
        return curve.SetEndPoint(curve.PointAtStart);
    }

    public static Curve Trim(this Curve curve, CurveEnd side, double length)
    {
        double L = StandInGeo.Length(curve), a = 0, b = L;
        if (side == CurveEnd.Start || side == CurveEnd.Both) a = length;
        if (side == CurveEnd.End || side == CurveEnd.Both) b = L - length;
        if (b - a <= 0) return null;
        return curve.Trim(StandInGeo.LengthParameter(curve, a), StandInGeo.LengthParameter(curve, b));
    }

    public static Curve Extend(this Curve curve, CurveEnd side, double length, CurveExtensionStyle style)
    {
        if (length < 0) return curve.Trim(side, -length);
        Curve c = curve.DuplicateCurve();
        foreach (var end in new[] { CurveEnd.Start, CurveEnd.End })
        {
            if (side != end && side != CurveEnd.Both) continue;
            c = ExtendEnd(c, end == CurveEnd.Start, length, style);
            if (c == null) return null;
        }
        return c;
    }

    public static Curve Extend(this Curve curve, CurveEnd side, CurveExtensionStyle style, Point3d endPoint)
    {
        bool start = side == CurveEnd.Start;
        var p = start ? curve.PointAtStart : curve.PointAtEnd;
        var dir = start ? -curve.TangentAtStart : curve.TangentAtEnd;
        double along = (endPoint - p) * dir;
        if (style != CurveExtensionStyle.Line && along > 0) { var e = ExtendEnd(curve.DuplicateCurve(), start, along, style); if (e != null && (start ? e.PointAtStart : e.PointAtEnd).DistanceTo(endPoint) < 1e-6) return e; }
        return Attach(curve, start, endPoint);
    }

    static Curve ExtendEnd(Curve c, bool start, double len, CurveExtensionStyle style)
    {
        var p = start ? c.PointAtStart : c.PointAtEnd;
        var dir = start ? -c.TangentAtStart : c.TangentAtEnd;
        if (c is ArcCurve ac && !ac.IsCompleteCircle && style != CurveExtensionStyle.Line)
        {
            var arc = ac.Arc; double da = len / arc.Radius;
            var iv = arc.AngleDomain; iv = start ? new Interval(iv.T0 - da, iv.T1) : new Interval(iv.T0, iv.T1 + da);
            if (iv.Length >= 2 * Math.PI) return null;
            arc.AngleDomain = iv; return new ArcCurve(arc);
        }
        if (StandInGeo.ExactPolyline(c, out var pts, out _))
        {
            if (start) pts[0] = pts[0] + dir * len; else pts[pts.Count - 1] = pts[pts.Count - 1] + dir * len;
            return StandInGeo.FromPoints(pts);
        }
        return Attach(c, start, p + dir * len);
    }

    static Curve Attach(Curve c, bool start, Point3d to)
    {
        var from = start ? c.PointAtStart : c.PointAtEnd;
        if (from.DistanceTo(to) < 1e-12) return c.DuplicateCurve();
        var seg = new LineCurve(start ? to : from, start ? from : to);
        if (c is LineCurve && seg.TangentAtStart.IsParallelTo(c.TangentAtStart, 1e-9) == 1)
            return new LineCurve(start ? to : c.PointAtStart, start ? c.PointAtEnd : to);
        var pc = new PolyCurve();
        if (start) { pc.Append(seg); pc.Append(c.DuplicateCurve()); } else { pc.Append(c.DuplicateCurve()); pc.Append(seg); }
        return pc;
    }

    public static Curve[] PullToBrepFace(this Curve curve, BrepFace face, double tolerance)
    {
        StandInGeo.Sample(curve, tolerance, out var p, out _);
        var q = p.Select(x => StandInGeo.SurfaceClosest(face, x, out double u, out double v) ? face.PointAt(u, v) : x).ToList();
        var c = StandInGeo.FromPoints(q);
        return c == null ? new Curve[0] : new[] { c };
    }

    public static Curve[] DuplicateSegments(this Curve curve)
    {
        if (curve is PolyCurve pc) return pc.Explode();
        if (StandInGeo.ExactPolyline(curve, out var p, out _)) return Enumerable.Range(0, p.Count - 1).Select(i => (Curve)new LineCurve(p[i], p[i + 1])).ToArray();
        var ts = new List<double>(); var d = curve.Domain; double t0 = d.Min;
        while (curve.GetNextDiscontinuity(Continuity.G1_continuous, t0, d.Max, out double t) && t < d.Max - 1e-12) { ts.Add(t); t0 = t; }
        return ts.Count == 0 ? new[] { curve.DuplicateCurve() } : curve.Split(ts);
    }

    /// <summary>
    /// preserveTangents is ignored in this stub, unlike Rhino, which keeps the end tangents when it
    /// is true. The result is always a fit through evenly resampled points.
    /// </summary>
    public static NurbsCurve Rebuild(this Curve curve, int pointCount, int degree, bool preserveTangents)
    {
        var pts = StandInGeo.Resample(curve, Math.Max(pointCount, degree + 1));
        if (curve.IsClosed) { pts.RemoveAt(pts.Count - 1); return NurbsCurve.Create(true, degree, pts); }
        return NurbsCurve.Create(false, degree, pts);
    }

    /// <summary>As Rhino: a positive distance goes to the right of the direction (tangent x plane normal): outward for a curve counter-clockwise about the normal.</summary>
    public static Curve[] Offset(this Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
        // When no offset can be made, this stub returns an empty array, unlike Rhino, which
        // returns null on failure. Callers that test for null will not see the failure here.
        if (distance == 0) return new[] { curve.DuplicateCurve() };
        if (curve.TryGetArc(out Arc arc, StandInGeo.T(tolerance) * 0.01) && arc.Plane.Normal.IsParallelTo(plane.Normal, 1e-6) != 0 && !(curve is PolylineCurve))
        {
            double r = arc.Radius + distance * (arc.Plane.Normal * plane.Normal > 0 ? 1 : -1);
            if (r <= 0) return new Curve[0];
            arc.Radius = r; if (curve.IsClosed) return new Curve[] { new ArcCurve(new Circle(arc.Plane, r)) };
            return new Curve[] { new ArcCurve(arc) };
        }
        StandInGeo.Sample(curve, tolerance, out var pts, out _);
        var o = OffsetPolyline(pts, curve.IsClosed, plane, -distance, cornerStyle, StandInGeo.T(tolerance));
        var c = o == null ? null : StandInGeo.FromPoints(o);
        return c == null ? new Curve[0] : new[] { c };
    }

    /// <summary>Offset of a polyline in a plane; positive distance goes to the left of the direction (plane normal x tangent).</summary>
    internal static List<Point3d> OffsetPolyline(List<Point3d> pts, bool closed, Plane plane, double d, CurveOffsetCornerStyle style, double tol)
    {
        var p = new List<Point3d>(); var z = new List<double>();
        foreach (var x in pts)
        {
            plane.ClosestParameter(x, out double s, out double t); var q = new Point3d(s, t, plane.DistanceTo(x));
            if (p.Count == 0 || new Point2d(p[p.Count - 1].X, p[p.Count - 1].Y).DistanceTo(new Point2d(q.X, q.Y)) > 1e-12) p.Add(q);
        }
        if (closed && p.Count > 2 && new Point2d(p[0].X, p[0].Y).DistanceTo(new Point2d(p[p.Count - 1].X, p[p.Count - 1].Y)) < 1e-9) p.RemoveAt(p.Count - 1);
        int n = p.Count; if (n < 2) return null;
        int segs = closed ? n : n - 1;
        var nrm = new Vector2d[segs];
        for (int i = 0; i < segs; i++) { var a = p[i]; var b = p[(i + 1) % n]; var v = new Vector2d(b.X - a.X, b.Y - a.Y); v.Unitize(); nrm[i] = new Vector2d(-v.Y, v.X); }
        var r = new List<Point3d>();
        Point3d Off(Point3d q, Vector2d nn) => new Point3d(q.X + nn.X * d, q.Y + nn.Y * d, q.Z);
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            if (!hasPrev) { r.Add(Off(p[i], nrm[0])); continue; }
            if (!hasNext) { r.Add(Off(p[i], nrm[segs - 1])); continue; }
            var n0 = nrm[(i - 1 + segs) % segs]; var n1 = nrm[i % segs];
            double cross = n0.X * n1.Y - n0.Y * n1.X, dot = n0.X * n1.X + n0.Y * n1.Y;
            if (Math.Abs(cross) < 1e-12 && dot > 0) { r.Add(Off(p[i], n1)); continue; }
            bool gap = cross * d < 0; // the two offset segments part at a convex corner
            if (!gap || style == CurveOffsetCornerStyle.Sharp || style == CurveOffsetCornerStyle.None)
            {
                var bis = n0 + n1; double k = 1 + dot;
                if (k < 1e-9) { r.Add(Off(p[i], n0)); r.Add(Off(p[i], n1)); continue; }
                r.Add(new Point3d(p[i].X + bis.X * d / k, p[i].Y + bis.Y * d / k, p[i].Z));
            }
            else if (style == CurveOffsetCornerStyle.Chamfer) { r.Add(Off(p[i], n0)); r.Add(Off(p[i], n1)); }
            else
            {
                double a0 = Math.Atan2(n0.Y, n0.X), a1 = Math.Atan2(n1.Y, n1.X), da = a1 - a0;
                while (da > Math.PI) da -= 2 * Math.PI; while (da < -Math.PI) da += 2 * Math.PI;
                double R = Math.Abs(d); int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(da) / (2 * Math.Acos(Math.Max(-1, 1 - tol / Math.Max(R, tol))))));
                k = Math.Min(k, 64); double sgn = Math.Sign(d);
                for (int j = 0; j <= k; j++) { double a = a0 + da * j / k; r.Add(new Point3d(p[i].X + sgn * R * Math.Cos(a), p[i].Y + sgn * R * Math.Sin(a), p[i].Z)); }
            }
        }
        if (closed) r.Add(r[0]);
        return r.Select(q => plane.PointAt(q.X, q.Y, q.Z)).ToList();
    }

    public static Curve[] OffsetOnSurface(this Curve curve, BrepFace face, double distance, double fittingTolerance)
    {
        if (face.TryGetPlane(out Plane pl, StandInGeo.T(fittingTolerance)))
        {
            if (face.OrientationIsReversed) pl.Flip();
            return curve.Offset(pl, -distance, fittingTolerance, CurveOffsetCornerStyle.Sharp);   // positive to the left, as the sampled path below
        }
        StandInGeo.Sample(curve, fittingTolerance, out var p, out var ts);
        var q = new List<Point3d>();
        for (int i = 0; i < p.Count; i++)
        {
            StandInGeo.SurfaceClosest(face, p[i], out double u, out double v);
            var nrm = face.NormalAt(u, v); if (face.OrientationIsReversed) nrm.Reverse();
            var side = Vector3d.CrossProduct(nrm, curve.TangentAt(ts[i])); side.Unitize();
            var moved = p[i] + side * distance;
            StandInGeo.SurfaceClosest(face, moved, out u, out v); q.Add(face.PointAt(u, v));
        }
        var c = StandInGeo.FromPoints(q); return c == null ? new Curve[0] : new[] { c };
    }

    extension(Curve)
    {
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var c = curve.DuplicateCurve(); return c.Transform(Transform.PlanarProjection(plane)) ? c : null;
        }

        // tolerance is ignored in this stub, unlike Rhino, which uses it. The tween is a pointwise
        // blend of matching vertices or evenly resampled points.
        public static Curve[] CreateTweenCurves(Curve curve0, Curve curve1, int numCurves, double tolerance)
        {
            int n = 0;
            if (StandInGeo.ExactPolyline(curve0, out var a, out _) && StandInGeo.ExactPolyline(curve1, out var b, out _) && a.Count == b.Count) n = a.Count;
            return Tween(curve0, curve1, numCurves, n);
        }

        public static Curve[] CreateTweenCurvesWithSampling(Curve curve0, Curve curve1, int numCurves, int numSamples, double tolerance) => Tween(curve0, curve1, numCurves, Math.Max(2, numSamples));

        public static Arc CreateFillet(Curve curve0, Curve curve1, double radius, double t0Base, double t1Base)
        {
            return Fillet(curve0, curve1, radius, t0Base, t1Base, out _, out _, out _, out _);
        }

        // arcExtension and angleTolerance are ignored in this stub, unlike Rhino, which uses
        // arcExtension to choose how arcs are extended to meet the fillet. The fillet here is
        // always built from the tangent lines at the picked points.
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            double t0 = StandInGeo.ClosestParameter(curve0, point0), t1 = StandInGeo.ClosestParameter(curve1, point1);
            var arc = Fillet(curve0, curve1, radius, t0, t1, out double s0, out double s1, out _, out _);
            if (!arc.IsValid) return new Curve[0];
            var list = new List<Curve>();
            if (trim)
            {
                var d0 = curve0.Domain; var d1 = curve1.Domain;
                var c0 = t0 < s0 ? curve0.Trim(d0.Min, s0) : curve0.Trim(s0, d0.Max);
                var c1 = t1 < s1 ? curve1.Trim(d1.Min, s1) : curve1.Trim(s1, d1.Max);
                if (c0 != null) list.Add(c0); if (c1 != null) list.Add(c1); list.Add(new ArcCurve(arc));   // as Rhino: the trimmed curves, then the arc
            }
            else list.Add(new ArcCurve(arc));
            return join ? Curve.JoinCurves(list, StandInGeo.T(tolerance)) : list.ToArray();
        }

        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            StandInGeo.Sample(curve, tolerance, out var p, out _);
            bool closed = curve.IsClosed; if (closed && p.Count > 1) p.RemoveAt(p.Count - 1);
            int n = p.Count; if (n < 3) return curve.DuplicateCurve();
            var starts = new Point3d[n]; var ends = new Point3d[n]; var arcs = new Arc?[n];
            for (int i = 0; i < n; i++)
            {
                starts[i] = ends[i] = p[i];
                if (!closed && (i == 0 || i == n - 1)) continue;
                var a = p[(i - 1 + n) % n]; var b = p[i]; var c = p[(i + 1) % n];
                Vector3d u0 = a - b, u1 = c - b; double l0 = u0.Length, l1 = u1.Length; u0.Unitize(); u1.Unitize();
                double ang = Vector3d.VectorAngle(u0, u1); if (ang < 1e-6 || Math.PI - ang <= Math.Max(angleTolerance, 1e-9)) continue;
                double dist = Math.Min(radius / Math.Tan(ang / 2), Math.Min(l0, l1) / 2); double r = dist * Math.Tan(ang / 2);
                var bis = u0 + u1; bis.Unitize(); var ctr = b + bis * (r / Math.Sin(ang / 2));
                starts[i] = b + u0 * dist; ends[i] = b + u1 * dist; arcs[i] = new Arc(starts[i], ctr + (b - ctr) * (r / (b - ctr).Length), ends[i]);
            }
            var parts = new List<Curve>();
            for (int i = 0; i < n; i++)
            {
                if (arcs[i].HasValue) parts.Add(new ArcCurve(arcs[i].Value));
                if (i + 1 < n || closed) { var e = ends[i]; var s = starts[(i + 1) % n]; if (e.DistanceTo(s) > 1e-12) parts.Add(new LineCurve(e, s)); }
            }
            var j = Curve.JoinCurves(parts, StandInGeo.T(tolerance));
            return j != null && j.Length > 0 ? j[0] : curve.DuplicateCurve();
        }

        // Closed planar curves: the regions inside both (Clipper2 on the outlines sampled in curveA's plane).
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
        {
            if (!curveA.IsClosed || !curveB.IsClosed || !curveA.TryGetPlane(out Plane pl, StandInGeo.T(tolerance) * 10)) return new Curve[0];
            Clipper2Lib.PathD P(Curve c) => new Clipper2Lib.PathD(StandInGeo.Poly(c, StandInGeo.T(tolerance)).Select(p => { pl.ClosestParameter(p, out var x, out var y); return new Clipper2Lib.PointD(x, y); }));
            var r = Clipper2Lib.Clipper.Intersect(new Clipper2Lib.PathsD { P(curveA) }, new Clipper2Lib.PathsD { P(curveB) }, Clipper2Lib.FillRule.NonZero, 8);
            return r.Select(p => (Curve)new PolylineCurve(p.Select(q => pl.PointAt(q.x, q.y)).Concat(new[] { pl.PointAt(p[0].x, p[0].y) }))).ToArray();
        }
    }

    static bool Inside(Curve inner, Curve outer, double tol)
    {
        if (!outer.IsClosed || !outer.TryGetPlane(out Plane pl, StandInGeo.T(tol) * 10)) return false;
        return StandInGeo.Poly(inner, tol).All(x => outer.Contains(x, pl, StandInGeo.T(tol)) != PointContainment.Outside);
    }

    static Curve[] Tween(Curve c0, Curve c1, int count, int n)
    {
        if (n < 2) { StandInGeo.Sample(c0, StandInGeo.Tol, out var p0, out _); StandInGeo.Sample(c1, StandInGeo.Tol, out var p1, out _); n = Math.Max(Math.Max(p0.Count, p1.Count), 2); }
        List<Point3d> a, b;
        if (StandInGeo.ExactPolyline(c0, out a, out _) && StandInGeo.ExactPolyline(c1, out b, out _) && a.Count == n && b.Count == n) { }
        else { a = StandInGeo.Resample(c0, n); b = StandInGeo.Resample(c1, n); }
        var r = new List<Curve>();
        for (int k = 1; k <= count; k++)
        {
            double f = (double)k / (count + 1);
            r.Add(StandInGeo.FromPoints(a.Select((x, i) => x + (b[i] - x) * f).ToList()));
        }
        return r.ToArray();
    }

    /// <summary>Fillet arc between the tangent lines of two curves at t0/t1 (exact for lines).</summary>
    static Arc Fillet(Curve c0, Curve c1, double radius, double t0, double t1, out double s0, out double s1, out Point3d p0, out Point3d p1)
    {
        s0 = t0; s1 = t1; p0 = p1 = Point3d.Unset;
        var l0 = new Line(c0.PointAt(t0), c0.TangentAt(t0), 1); var l1 = new Line(c1.PointAt(t1), c1.TangentAt(t1), 1);
        if (!Intersect.Intersection.LineLine(l0, l1, out double a, out double b, 0, false)) return Arc.Unset;
        var x = 0.5 * (l0.PointAt(a) + l1.PointAt(b));
        Vector3d Side(Curve c, Line l, double t)
        {
            var dir = l.Direction; dir.Unitize(); var away = c.PointAt(t) - x;
            if (away.Length < 1e-9) away = c.PointAt(c.Domain.Mid) - x;
            return away * dir >= 0 ? dir : -dir;
        }
        var u0 = Side(c0, l0, t0); var u1 = Side(c1, l1, t1);
        double ang = Vector3d.VectorAngle(u0, u1); if (ang < 1e-9 || ang > Math.PI - 1e-9) return Arc.Unset;
        double dist = radius / Math.Tan(ang / 2);
        p0 = x + u0 * dist; p1 = x + u1 * dist;
        var bis = u0 + u1; bis.Unitize(); var ctr = x + bis * (radius / Math.Sin(ang / 2));
        s0 = StandInGeo.ClosestParameter(c0, p0); s1 = StandInGeo.ClosestParameter(c1, p1);
        return new Arc(p0, ctr - bis * radius, p1);
    }

    /// <summary>
    /// options is ignored in this stub, unlike Rhino, which honours the CurveSimplifyOptions flags.
    /// Here only colinear merging and short-segment deletion are applied.
    /// </summary>
    public static Curve Simplify(this PolylineCurve curve, CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
    {
        var pl = curve.ToPolyline(); pl.MergeColinearSegments(angleToleranceRadians, true); pl.DeleteShortSegments(distanceTolerance);
        return StandInGeo.FromPoints(pl);
    }
}

public static class GeometryBaseStandInMembers
{
    extension(GeometryBase)
    {
        // Only curves, compared by sampled points, and meshes, compared by counts and vertex
        // positions, get a content check in this stub. Any other geometry is compared by bounding
        // box alone, so two different shapes with equal boxes count as equal, unlike Rhino, which
        // compares the geometry itself.
        public static bool GeometryEquals(GeometryBase first, GeometryBase second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null || first.GetType() != second.GetType()) return false;
            if (first is Curve a && second is Curve b)
            {
                if (!a.Domain.Equals(b.Domain)) return false;
                StandInGeo.Sample(a, StandInGeo.Tol, out var pa, out _); StandInGeo.Sample(b, StandInGeo.Tol, out var pb, out _);
                return pa.Count == pb.Count && pa.Zip(pb, (x, y) => x.EpsilonEquals(y, 1e-12)).All(e => e);
            }
            if (first is Mesh ma && second is Mesh mb)
                return ma.Vertices.Count == mb.Vertices.Count && ma.Faces.Count == mb.Faces.Count && Enumerable.Range(0, ma.Vertices.Count).All(i => ma.Vertices[i] == mb.Vertices[i]);
            var ba = first.GetBoundingBox(false); var bb = second.GetBoundingBox(false);
            return ba.Min.EpsilonEquals(bb.Min, 1e-12) && ba.Max.EpsilonEquals(bb.Max, 1e-12);
        }
    }
}
