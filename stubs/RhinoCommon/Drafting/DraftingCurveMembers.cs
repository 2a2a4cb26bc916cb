// Stand-in of curve members Rhino3dm lacks (length parameters, division by count, perpendicular frames, polyline simplification): on the curve sampled at the document's tolerance (exact for lines and polylines).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public static class RhinoCommonDraftingCurveExtensions
    {
        /// <summary>The parameter at the arc length from the start; false when the length lies outside the curve.</summary>
        public static bool LengthParameter(this Curve curve, double segmentLength, out double t)
        {
            var s = GeometrySampling.Sample(curve);
            t = curve.Domain.T0;
            double tol = GeometrySampling.Tolerance, acc = 0;
            if (segmentLength < -tol) return false;
            for (int i = 1; i < s.Count; i++)
            {
                double len = s[i - 1].Value.DistanceTo(s[i].Value);
                if (acc + len >= segmentLength)
                {
                    double k = len > 0 ? Math.Max(0, (segmentLength - acc) / len) : 0;
                    t = s[i - 1].Key + k * (s[i].Key - s[i - 1].Key);
                    return true;
                }
                acc += len;
            }
            t = curve.Domain.T1;
            return segmentLength <= acc + tol;
        }

        public static Point3d PointAtLength(this Curve curve, double length)
        {
            curve.LengthParameter(Math.Max(0, Math.Min(length, curve.GetLength())), out var t);
            return curve.PointAt(t);
        }

        /// <summary>Parameters of points at equal arc lengths (a closed curve gives count points, its start once).</summary>
        public static double[] DivideByCount(this Curve curve, int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double len = curve.GetLength();
            var res = new List<double>();
            int last = curve.IsClosed ? segmentCount - 1 : segmentCount;
            for (int k = 0; k <= last; k++)
            {
                if (!includeEnds && (k == 0 || k == segmentCount)) continue;
                curve.LengthParameter(len * k / segmentCount, out var t);
                res.Add(k == segmentCount ? curve.Domain.T1 : t);
            }
            return res.ToArray();
        }

        /// <summary>A frame with Z along the tangent, turned with minimal rotation from the start frame (X = the start's curvature direction, else any perpendicular).</summary>
        public static bool PerpendicularFrameAt(this Curve curve, double t, out Plane plane)
        {
            var d = curve.Domain;
            var z0 = curve.TangentAt(d.T0);
            Vector3d x = Vector3d.Unset;
            if (curve.FrameAt(d.T0, out var f) && f.YAxis.IsValid && Math.Abs(f.YAxis * z0) < 1e-6 && !f.YAxis.IsTiny()) x = f.YAxis;
            if (!x.IsValid || x.IsTiny()) { x = Vector3d.Zero; x.PerpendicularTo(z0); }
            int n = 64;
            var prevT = z0;
            for (int i = 1; i <= n; i++)
            {
                var ti = d.T0 + (t - d.T0) * i / n;
                var zi = curve.TangentAt(ti);
                x = x - zi * (x * zi);                       // project onto the new normal plane
                if (!x.Unitize()) { x = Vector3d.Zero; x.PerpendicularTo(zi); }
                prevT = zi;
            }
            var z = curve.TangentAt(t);
            x = x - z * (x * z); x.Unitize();
            plane = new Plane(curve.PointAt(t), x, Vector3d.CrossProduct(z, x));
            return plane.IsValid;
        }

        /// <summary>Drops vertices where the polyline runs on straight (within the distance and angle); the simplified copy.</summary>
        public static Curve Simplify(this PolylineCurve curve, CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            if (curve == null || curve.PointCount < 2) return null;
            var pts = Enumerable.Range(0, curve.PointCount).Select(curve.Point).ToList();
            var keep = new List<Point3d> { pts[0] };
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var a = pts[i] - keep[keep.Count - 1]; var b = pts[i + 1] - pts[i];
                if (a.IsTiny(distanceTolerance)) continue;
                if (b.IsTiny(distanceTolerance) || Vector3d.VectorAngle(a, b) > angleToleranceRadians) keep.Add(pts[i]);
            }
            keep.Add(pts[pts.Count - 1]);
            return new PolylineCurve(keep);
        }
    }
}
