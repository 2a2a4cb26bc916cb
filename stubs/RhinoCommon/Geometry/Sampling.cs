// Stand-in helpers for geometry members Rhino3dm lacks: curves and surfaces sampled at the document's tolerance into polylines and grids.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Sample returns the ends of a line or the vertices of a polyline as they are. Any other curve
    /// is sampled at 33 points, then 65 and so on, doubling until the summed chord length changes
    /// by less than a tenth of Tolerance, the curve is linear, or 4097 points are reached.
    /// Tolerance falls back to 0.001 when there is no active document with a positive tolerance.
    /// </summary>
    internal static class GeometrySampling
    {
        internal static double Tolerance => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance > 0 ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;

        /// <summary>Parameters and points along the curve: exact vertices for polylines and lines, else a subdivision refined until the chord length settles within the tolerance.</summary>
        internal static List<KeyValuePair<double, Point3d>> Sample(Curve curve)
        {
            var res = new List<KeyValuePair<double, Point3d>>();
            if (curve is LineCurve lc) { res.Add(new KeyValuePair<double, Point3d>(lc.Domain.T0, lc.PointAtStart)); res.Add(new KeyValuePair<double, Point3d>(lc.Domain.T1, lc.PointAtEnd)); return res; }
            if (curve is PolylineCurve pc)
            {
                for (int i = 0; i < pc.PointCount; i++) res.Add(new KeyValuePair<double, Point3d>(pc.Parameter(i), pc.Point(i)));
                return res;
            }
            var d = curve.Domain;
            int n = 32;
            double prev = -1;
            while (true)
            {
                res.Clear();
                for (int i = 0; i <= n; i++) { var t = d.ParameterAt((double)i / n); res.Add(new KeyValuePair<double, Point3d>(t, curve.PointAt(t))); }
                double len = 0;
                for (int i = 1; i < res.Count; i++) len += res[i - 1].Value.DistanceTo(res[i].Value);
                if (curve.IsLinear() || Math.Abs(len - prev) < Tolerance * 0.1 || n >= 4096) return res;
                prev = len;
                n *= 2;
            }
        }

        internal static Point3d[] Points(Curve curve) { return Sample(curve).Select(x => x.Value).ToArray(); }

        /// <summary>Area vector (Newell) and centroid of a closed polygon; exact for planar polygons.</summary>
        internal static Vector3d PolygonArea(IList<Point3d> pts, out Point3d centroid)
        {
            var n = pts.Count;
            if (n > 1 && pts[0].DistanceTo(pts[n - 1]) < 1e-12) n--;
            var area = Vector3d.Zero;
            for (int i = 0; i < n; i++) area += Vector3d.CrossProduct(new Vector3d(pts[i]), new Vector3d(pts[(i + 1) % n])) * 0.5;
            var unit = area; unit.Unitize();
            double sum = 0; var c = Vector3d.Zero;
            for (int i = 1; i + 1 < n; i++)
            {
                var a = Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]) * unit * 0.5;
                sum += a;
                c += (new Vector3d(pts[0]) + new Vector3d(pts[i]) + new Vector3d(pts[i + 1])) * (a / 3.0);
            }
            centroid = Math.Abs(sum) > 0 ? new Point3d(c / sum) : (n > 0 ? pts[0] : Point3d.Unset);
            return area;
        }

        /// <summary>Refines a parameter pair on the surface to the point nearest the test point, from a grid start.</summary>
        internal static void SurfaceClosest(Surface srf, Point3d test, out double s, out double t, out Point3d best)
        {
            Interval u = srf.Domain(0), v = srf.Domain(1);
            int n = 24;
            double bu = u.Mid, bv = v.Mid, bd = double.MaxValue;
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    double uu = u.ParameterAt((double)i / n), vv = v.ParameterAt((double)j / n);
                    var d = srf.PointAt(uu, vv).DistanceTo(test);
                    if (d < bd) { bd = d; bu = uu; bv = vv; }
                }
            double du = u.Length / n, dv = v.Length / n;
            for (int k = 0; k < 40; k++)
            {
                bool moved = false;
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        double uu = Math.Max(u.Min, Math.Min(u.Max, bu + a * du)), vv = Math.Max(v.Min, Math.Min(v.Max, bv + b * dv));
                        var d = srf.PointAt(uu, vv).DistanceTo(test);
                        if (d < bd - 1e-15) { bd = d; bu = uu; bv = vv; moved = true; }
                    }
                if (!moved) { du *= 0.5; dv *= 0.5; }
            }
            s = bu; t = bv; best = srf.PointAt(bu, bv);
        }
    }
}
