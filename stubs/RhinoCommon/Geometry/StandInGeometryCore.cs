// Part of the Rhino stand-in (RhinoCommon): shared sampling, polygon and mesh helpers behind the geometry members Rhino3dm lacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.Geometry;

/// <summary>Exact work on lines, polylines, planar polygons and meshes; other curves and surfaces sampled at a tolerance.</summary>
internal static class StandInGeo
{
    /// <summary>
    /// Lines and polylines are read exactly through ExactPolyline. Other curves go through Sample,
    /// which splits them at span ends and bisects each piece until its midpoint and quarter points
    /// lie within the tolerance of the chord, or until the depth passes 14. Length,
    /// LengthParameters and ClosestParameter build on these samples, adding 5-point Gauss
    /// quadrature and Newton steps for curves that are not polylines. FaceMesh turns untrimmed
    /// curved faces into a (u,v) grid. Other faces are ear-clipped from their Loops2d trims by
    /// Triangulate, which bridges holes into the outer loop; curved results are then subdivided up
    /// to four times. Triangles feeds MeshClosest and MeshPlane, whose cut segments pass through
    /// Dedupe and then Chain. T replaces a non-positive or NaN tolerance with Tol.
    /// </summary>
    public const double Tol = 0.001;
    static readonly double[] GaussX = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
    static readonly double[] GaussW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

    public static double T(double tol) => tol > 0 && !double.IsNaN(tol) ? tol : Tol;

    public static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);

    /// <summary>Vertices of a curve's polyline form, exact when the curve is a line or polyline.</summary>
    public static bool ExactPolyline(Curve c, out List<Point3d> pts, out List<double> ts)
    {
        pts = null; ts = null;
        if (c is LineCurve lc) { pts = new List<Point3d> { lc.PointAtStart, lc.PointAtEnd }; ts = new List<double> { lc.Domain.Min, lc.Domain.Max }; return true; }
        if (c is PolylineCurve pc) { pts = new List<Point3d>(); ts = new List<double>(); for (int i = 0; i < pc.PointCount; i++) { pts.Add(pc.Point(i)); ts.Add(pc.Parameter(i)); } return true; }
        if (c.TryGetPolyline(out Polyline pl, out double[] par) && par != null && par.Length == pl.Count) { pts = pl.ToList(); ts = par.ToList(); return true; }
        return false;
    }

    static List<double> Seeds(Curve c, int per)
    {
        var d = c.Domain; var knots = new List<double> { d.Min };
        try { int n = c.SpanCount; for (int i = 0; i < n; i++) { var sd = c.SpanDomain(i); if (sd.Max > knots[knots.Count - 1] + 1e-14) knots.Add(sd.Max); } } catch (Exception) { }
        if (knots.Count < 2 || knots[knots.Count - 1] < d.Max - 1e-12) knots = new List<double> { d.Min, d.Max };
        var r = new List<double>();
        for (int i = 0; i + 1 < knots.Count; i++)
            for (int k = 0; k < per; k++) r.Add(knots[i] + (knots[i + 1] - knots[i]) * k / per);
        r.Add(knots[knots.Count - 1]);
        return r;
    }

    /// <summary>Curve sampled into a polyline whose chords stay within tol of the curve (exact for polylines).</summary>
    public static void Sample(Curve c, double tol, out List<Point3d> pts, out List<double> ts)
    {
        if (ExactPolyline(c, out pts, out ts)) return;
        tol = T(tol);
        var seeds = Seeds(c, c.Degree <= 1 ? 1 : 8);
        ts = new List<double> { seeds[0] }; pts = new List<Point3d> { c.PointAt(seeds[0]) };
        for (int i = 0; i + 1 < seeds.Count; i++) Refine(c, seeds[i], seeds[i + 1], pts[pts.Count - 1], c.PointAt(seeds[i + 1]), tol, 0, pts, ts);
    }

    static void Refine(Curve c, double a, double b, Point3d pa, Point3d pb, double tol, int depth, List<Point3d> pts, List<double> ts)
    {
        double m = 0.5 * (a + b); var pm = c.PointAt(m);
        var q1 = c.PointAt(0.5 * (a + m)); var q3 = c.PointAt(0.5 * (m + b));
        var ln = new Line(pa, pb);
        bool ok = ln.DistanceTo(pm, true) <= tol && ln.DistanceTo(q1, true) <= tol && ln.DistanceTo(q3, true) <= tol;
        if (ok || depth > 14) { pts.Add(pb); ts.Add(b); return; }
        Refine(c, a, m, pa, pm, tol, depth + 1, pts, ts);
        Refine(c, m, b, pm, pb, tol, depth + 1, pts, ts);
    }

    public static Polyline Poly(Curve c, double tol) { Sample(c, tol, out var p, out _); return new Polyline(p); }

    public static Curve FromPoints(IList<Point3d> p)
    {
        var q = new List<Point3d>();
        foreach (var x in p) if (q.Count == 0 || q[q.Count - 1].DistanceTo(x) > 1e-12) q.Add(x);
        if (q.Count < 2) return null;
        return q.Count == 2 ? (Curve)new LineCurve(q[0], q[1]) : new PolylineCurve(q);
    }

    static double Speed(Curve c, double t) { var d = c.DerivativeAt(t, 1); return d != null && d.Length > 1 ? d[1].Length : 0; }

    /// <summary>Arc length between parameters a and b (exact for polylines, Gauss quadrature otherwise).</summary>
    public static double Length(Curve c, double a, double b)
    {
        if (a > b) { var s = a; a = b; b = s; }
        if (ExactPolyline(c, out var p, out var ts))
        {
            double L = 0;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                double s0 = Math.Max(a, ts[i]), s1 = Math.Min(b, ts[i + 1]);
                if (s1 <= s0 || ts[i + 1] <= ts[i]) continue;
                L += p[i].DistanceTo(p[i + 1]) * (s1 - s0) / (ts[i + 1] - ts[i]);
            }
            return L;
        }
        double sum = 0; var seeds = Seeds(c, 16);
        for (int i = 0; i + 1 < seeds.Count; i++)
        {
            double s0 = Math.Max(a, seeds[i]), s1 = Math.Min(b, seeds[i + 1]);
            if (s1 <= s0) continue;
            double h = 0.5 * (s1 - s0), mid = 0.5 * (s0 + s1);
            for (int k = 0; k < 5; k++) sum += GaussW[k] * h * Speed(c, mid + h * GaussX[k]);
        }
        return sum;
    }

    public static double Length(Curve c) => Length(c, c.Domain.Min, c.Domain.Max);

    /// <summary>Arc length on [a,b] by one 5-point Gauss rule (for short pieces).</summary>
    static double PieceLength(Curve c, double a, double b)
    {
        double h = 0.5 * (b - a), mid = 0.5 * (a + b), sum = 0;
        for (int k = 0; k < 5; k++) sum += GaussW[k] * h * Speed(c, mid + h * GaussX[k]);
        return sum;
    }

    /// <summary>Parameter at arc length s from the start.</summary>
    public static double LengthParameter(Curve c, double s) => LengthParameters(c, new[] { s })[0];

    /// <summary>Parameters at the given arc lengths (one length table for all).</summary>
    public static double[] LengthParameters(Curve c, IList<double> lengths)
    {
        var d = c.Domain; bool exact = ExactPolyline(c, out var p, out var ts);
        if (!exact) { Sample(c, Tol, out p, out ts); var q = new List<double> { ts[0] }; for (int i = 0; i + 1 < ts.Count; i++) { q.Add(0.5 * (ts[i] + ts[i + 1])); q.Add(ts[i + 1]); } ts = q; }
        var cum = new double[ts.Count];
        for (int i = 1; i < ts.Count; i++) cum[i] = cum[i - 1] + (exact ? p[i - 1].DistanceTo(p[i]) : PieceLength(c, ts[i - 1], ts[i]));
        var r = new double[lengths.Count];
        for (int n = 0; n < r.Length; n++)
        {
            double s = lengths[n];
            if (s <= 0) { r[n] = d.Min; continue; }
            if (s >= cum[cum.Length - 1]) { r[n] = d.Max; continue; }
            int i = Array.BinarySearch(cum, s); if (i < 0) i = ~i - 1; i = Math.Max(0, Math.Min(ts.Count - 2, i));
            double seg = cum[i + 1] - cum[i], t = seg > 0 ? ts[i] + (ts[i + 1] - ts[i]) * (s - cum[i]) / seg : ts[i];
            if (!exact)
                for (int k = 0; k < 8; k++)
                {
                    double sp = Speed(c, t); if (sp <= 0) break;
                    double f = PieceLength(c, ts[i], t) - (s - cum[i]);
                    t = Math.Max(ts[i], Math.Min(ts[i + 1], t - f / sp));
                    if (Math.Abs(f) < 1e-12) break;
                }
            r[n] = t;
        }
        return r;
    }

    /// <summary>Parameter of the point on the curve closest to pt.</summary>
    public static double ClosestParameter(Curve c, Point3d pt)
    {
        Sample(c, Tol, out var p, out var ts);
        double best = double.MaxValue, bt = ts[0];
        for (int i = 0; i + 1 < p.Count; i++)
        {
            var ln = new Line(p[i], p[i + 1]);
            double f = ln.Length > 0 ? ln.ClosestParameter(pt) : 0; f = Math.Max(0, Math.Min(1, f));
            double dd = ln.PointAt(f).DistanceTo(pt);
            if (dd < best) { best = dd; bt = ts[i] + f * (ts[i + 1] - ts[i]); }
        }
        if (p.Count == 1) return bt;
        if (ExactPolyline(c, out _, out _)) return bt;
        var dom = c.Domain; double t = bt;
        for (int k = 0; k < 12; k++)
        {
            var dv = c.DerivativeAt(t, 2); if (dv == null || dv.Length < 3) break;
            var r = new Point3d(dv[0]) - pt; double f = dv[1] * r, fp = dv[2] * r + dv[1] * dv[1];
            if (Math.Abs(fp) < 1e-14) break;
            double nt = Math.Max(dom.Min, Math.Min(dom.Max, t - f / fp));
            if (Math.Abs(nt - t) < 1e-12) { t = nt; break; }
            t = nt;
        }
        return c.PointAt(t).DistanceTo(pt) <= c.PointAt(bt).DistanceTo(pt) ? t : bt;
    }

    // ---------- planar polygons ----------
    public static double Area2d(IList<Point2d> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++) { var u = p[i]; var v = p[(i + 1) % p.Count]; a += u.X * v.Y - v.X * u.Y; }
        return 0.5 * a;
    }

    /// <summary>1 inside, 0 on the boundary (within tol), -1 outside.</summary>
    public static int InPolygon(IList<Point2d> poly, Point2d q, double tol)
    {
        bool inside = false; int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var a = poly[j]; var b = poly[i];
            if (SegDist(a, b, q) <= tol) return 0;
            if ((b.Y > q.Y) != (a.Y > q.Y) && q.X < (a.X - b.X) * (q.Y - b.Y) / (a.Y - b.Y) + b.X) inside = !inside;
        }
        return inside ? 1 : -1;
    }

    public static double SegDist(Point2d a, Point2d b, Point2d q)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2)) : 0;
        double ex = a.X + f * dx - q.X, ey = a.Y + f * dy - q.Y; return Math.Sqrt(ex * ex + ey * ey);
    }

    public static List<Point2d> To2d(IEnumerable<Point3d> pts, Plane pl)
    {
        var r = new List<Point2d>();
        foreach (var p in pts) { pl.ClosestParameter(p, out double s, out double t); r.Add(new Point2d(s, t)); }
        if (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) < 1e-12) r.RemoveAt(r.Count - 1);
        return r;
    }

    /// <summary>Ear-clipping triangulation of an outer polygon with holes (holes bridged into the outer loop).</summary>
    public static List<Point2d> Triangulate(List<Point2d> outer, List<List<Point2d>> holes, List<int> tris)
    {
        var poly = new List<Point2d>(outer);
        if (Area2d(poly) < 0) poly.Reverse();
        foreach (var h0 in (holes ?? new List<List<Point2d>>()).OrderByDescending(h => h.Max(p => p.X)))
        {
            var h = new List<Point2d>(h0); if (h.Count < 3) continue;
            if (Area2d(h) > 0) h.Reverse();
            int hi = 0; for (int i = 1; i < h.Count; i++) if (h[i].X > h[hi].X) hi = i;
            var m = h[hi]; int bi = -1; double bd = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                double d = poly[i].DistanceTo(m);
                if (d < bd && !CrossesAny(poly, m, poly[i], i) && !CrossesAny(h, m, poly[i], -1)) { bd = d; bi = i; }
            }
            if (bi < 0) for (int i = 0; i < poly.Count; i++) { double d = poly[i].DistanceTo(m); if (d < bd) { bd = d; bi = i; } }
            var ins = new List<Point2d>();
            for (int k = 0; k <= h.Count; k++) ins.Add(h[(hi + k) % h.Count]);
            ins.Add(poly[bi]);
            poly.InsertRange(bi + 1, ins);
        }
        var idx = Enumerable.Range(0, poly.Count).ToList();
        int guard = 0;
        while (idx.Count > 3 && guard++ < 100000)
        {
            bool cut = false;
            for (int k = 0; k < idx.Count; k++)
            {
                int i0 = idx[(k + idx.Count - 1) % idx.Count], i1 = idx[k], i2 = idx[(k + 1) % idx.Count];
                var a = poly[i0]; var b = poly[i1]; var c = poly[i2];
                double cr = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                if (cr <= 1e-14) continue;
                bool empty = true;
                foreach (int j in idx)
                {
                    if (j == i0 || j == i1 || j == i2) continue;
                    var q = poly[j];
                    if (q.DistanceTo(a) < 1e-12 || q.DistanceTo(b) < 1e-12 || q.DistanceTo(c) < 1e-12) continue;
                    if (InTri(a, b, c, q)) { empty = false; break; }
                }
                if (!empty) continue;
                tris.Add(i0); tris.Add(i1); tris.Add(i2); idx.RemoveAt(k); cut = true; break;
            }
            if (!cut) { int i0 = idx[0], i1 = idx[1], i2 = idx[2]; tris.Add(i0); tris.Add(i1); tris.Add(i2); idx.RemoveAt(1); }
        }
        if (idx.Count == 3 && Math.Abs(Area2d(new[] { poly[idx[0]], poly[idx[1]], poly[idx[2]] })) > 1e-16) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
        return poly;
    }

    static bool CrossesAny(List<Point2d> poly, Point2d a, Point2d b, int skip)
    {
        for (int i = 0; i < poly.Count; i++)
        {
            int j = (i + 1) % poly.Count; if (i == skip || j == skip) continue;
            if (SegX(a, b, poly[i], poly[j], out _, out _) && poly[i].DistanceTo(a) > 1e-12 && poly[j].DistanceTo(a) > 1e-12) return true;
        }
        return false;
    }

    static bool InTri(Point2d a, Point2d b, Point2d c, Point2d q)
    {
        double d1 = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
        double d2 = (c.X - b.X) * (q.Y - b.Y) - (c.Y - b.Y) * (q.X - b.X);
        double d3 = (a.X - c.X) * (q.Y - c.Y) - (a.Y - c.Y) * (q.X - c.X);
        return d1 >= 0 && d2 >= 0 && d3 >= 0;
    }

    /// <summary>Proper 2d segment intersection; fa, fb are the fractions along ab and cd.</summary>
    public static bool SegX(Point2d a, Point2d b, Point2d c, Point2d d, out double fa, out double fb)
    {
        fa = fb = 0;
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
        double den = rx * sy - ry * sx; if (Math.Abs(den) < 1e-18) return false;
        fa = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den; fb = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
        return fa >= 0 && fa <= 1 && fb >= 0 && fb <= 1;
    }

    // ---------- surfaces, faces, meshes ----------
    /// <summary>Closest (u,v) on a surface: grid seed, then Gauss-Newton.</summary>
    public static bool SurfaceClosest(Surface s, Point3d pt, out double u, out double v)
    {
        var du = s.Domain(0); var dv = s.Domain(1);
        int nu = Math.Min(40, Math.Max(4, s.SpanCount(0) * (s.Degree(0) > 1 ? 6 : 1))), nv = Math.Min(40, Math.Max(4, s.SpanCount(1) * (s.Degree(1) > 1 ? 6 : 1)));
        double best = double.MaxValue; u = du.Min; v = dv.Min;
        for (int i = 0; i <= nu; i++)
            for (int j = 0; j <= nv; j++)
            {
                double uu = du.ParameterAt((double)i / nu), vv = dv.ParameterAt((double)j / nv);
                double d = s.PointAt(uu, vv).DistanceToSquared(pt);
                if (d < best) { best = d; u = uu; v = vv; }
            }
        for (int k = 0; k < 20; k++)
        {
            if (!s.Evaluate(u, v, 1, out Point3d p, out Vector3d[] der) || der == null || der.Length < 2) break;
            var r = pt - p; var su = der[0]; var sv = der[1];
            double a = su * su, b = su * sv, c = sv * sv, e = su * r, f = sv * r, det = a * c - b * b;
            if (Math.Abs(det) < 1e-20) break;
            double dU = (e * c - b * f) / det, dV = (a * f - b * e) / det;
            double nu2 = Math.Max(du.Min, Math.Min(du.Max, u + dU)), nv2 = Math.Max(dv.Min, Math.Min(dv.Max, v + dV));
            bool done = Math.Abs(nu2 - u) < 1e-13 && Math.Abs(nv2 - v) < 1e-13;
            u = nu2; v = nv2; if (done) break;
        }
        return true;
    }

    /// <summary>Trim loops of a face in parameter space (outer first).</summary>
    public static List<List<Point2d>> Loops2d(BrepFace f, double tol)
    {
        var r = new List<List<Point2d>>();
        foreach (var lp in f.Loops.OrderBy(l => l.LoopType == BrepLoopType.Outer ? 0 : 1))
        {
            var c = lp.To2dCurve(); if (c == null) continue;
            Sample(c, tol, out var p, out _);
            var q = p.Select(x => new Point2d(x.X, x.Y)).ToList();
            if (q.Count > 1 && q[0].DistanceTo(q[q.Count - 1]) < 1e-12) q.RemoveAt(q.Count - 1);
            if (q.Count >= 3) r.Add(q);
        }
        return r;
    }

    public static bool InsideFace(List<List<Point2d>> loops, Point2d uv)
    {
        if (loops.Count == 0) return true;
        if (InPolygon(loops[0], uv, 0) < 0) return false;
        for (int i = 1; i < loops.Count; i++) if (InPolygon(loops[i], uv, 0) > 0) return false;
        return true;
    }

    /// <summary>Face mesh: planar faces triangulated exactly from their trims; curved faces as a (u,v) grid clipped by the trims.</summary>
    public static Mesh FaceMesh(BrepFace f, double tol)
    {
        tol = T(tol);
        var m = new Mesh();
        var loops = Loops2d(f, tol * 0.1);
        var du = f.Domain(0); var dv = f.Domain(1);
        bool planar = f.IsPlanar(tol);
        bool full = loops.Count == 1 && Math.Abs(Math.Abs(Area2d(loops[0])) - du.Length * dv.Length) <= 1e-9 * du.Length * dv.Length;
        if (!planar && (full || loops.Count == 0))
        {
            int nu = Divs(f, 0, tol), nv = Divs(f, 1, tol);
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.Vertices.Add(f.PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv)));
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) { int a = j * (nu + 1) + i; m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1); }
        }
        else if (loops.Count > 0)
        {
            var tris = new List<int>();
            var poly = Triangulate(loops[0], loops.Skip(1).ToList(), tris);
            int level = planar ? 0 : Math.Min(4, Math.Max(Divs(f, 0, tol), Divs(f, 1, tol)) / 4);
            var uv = new List<Point2d>(poly);
            var tl = new List<int[]>();
            for (int i = 0; i + 2 < tris.Count; i += 3) tl.Add(new[] { tris[i], tris[i + 1], tris[i + 2] });
            for (int l = 0; l < level; l++)
            {
                var nt = new List<int[]>(); var mids = new Dictionary<long, int>();
                int Mid(int a, int b) { long key = (long)Math.Min(a, b) * 1000003 + Math.Max(a, b); if (!mids.TryGetValue(key, out int k)) { k = uv.Count; uv.Add(new Point2d(0.5 * (uv[a].X + uv[b].X), 0.5 * (uv[a].Y + uv[b].Y))); mids[key] = k; } return k; }
                foreach (var t in tl) { int a = Mid(t[0], t[1]), b = Mid(t[1], t[2]), c = Mid(t[2], t[0]); nt.Add(new[] { t[0], a, c }); nt.Add(new[] { a, t[1], b }); nt.Add(new[] { c, b, t[2] }); nt.Add(new[] { a, b, c }); }
                tl = nt;
            }
            foreach (var q in uv) m.Vertices.Add(f.PointAt(q.X, q.Y));
            foreach (var t in tl) m.Faces.AddFace(t[0], t[1], t[2]);
        }
        if (f.OrientationIsReversed) m.Flip(true, true, true);
        m.Normals.ComputeNormals(); m.Compact();
        return m;
    }

    static int Divs(Surface s, int dir, double tol)
    {
        if (s.Degree(dir) <= 1) return Math.Max(1, s.SpanCount(dir));
        var d = s.Domain(dir); var o = s.Domain(1 - dir);
        double dev = 0;
        for (int k = 0; k <= 2; k++)
        {
            var iso = s.IsoCurve(dir, o.ParameterAt(k * 0.5)); if (iso == null) continue;
            Sample(iso, tol, out var p, out _); dev = Math.Max(dev, p.Count - 1);
        }
        return (int)Math.Max(2, Math.Min(96, dev));
    }

    public static Mesh BrepMesh(Brep b, double tol)
    {
        var m = new Mesh();
        foreach (var f in b.Faces) m.Append(FaceMesh(f, tol));
        m.Normals.ComputeNormals(); return m;
    }

    /// <summary>Closest point on a triangle (a,b,c) to p.</summary>
    public static Point3d TriClosest(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a; wa = 1; wb = wc = 0;
        if (Vector3d.CrossProduct(ab, ac).Length <= 1e-14 * Math.Max(1e-300, ab.SquareLength + ac.SquareLength))
        {   // degenerate: closest point on the longest side
            var bc = c - b; Line L = ab.Length >= ac.Length && ab.Length >= bc.Length ? new Line(a, b) : ac.Length >= bc.Length ? new Line(a, c) : new Line(b, c);
            double f = L.Length > 0 ? Math.Max(0, Math.Min(1, L.ClosestParameter(p))) : 0; var q = L.PointAt(f);
            if (L.From == a && L.To == b) { wa = 1 - f; wb = f; } else if (L.From == a) { wa = 1 - f; wc = f; } else { wa = 0; wb = 1 - f; wc = f; }
            return q;
        }
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return a;
        Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) { wa = 0; wb = 1; return b; }
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; return a + v * ab; }
        Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) { wa = 0; wc = 1; return c; }
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); wa = 1 - w; wc = w; return a + w * ac; }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wa = 0; wb = 1 - w; wc = w; return b + w * (c - b); }
        double den = 1 / (va + vb + vc); wb = vb * den; wc = vc * den; wa = 1 - wb - wc;
        return a + ab * wb + ac * wc;
    }

    /// <summary>Each face as triangles: (face index, corner indices into the face's a,b,c,d).</summary>
    public static IEnumerable<(int face, int i0, int i1, int i2)> Triangles(Mesh m)
    {
        for (int i = 0; i < m.Faces.Count; i++)
        {
            var f = m.Faces[i];
            yield return (i, f.A, f.B, f.C);
            if (f.IsQuad) yield return (i, f.A, f.C, f.D);
        }
    }

    /// <summary>Closest point on a mesh; face index and barycentric weights of the face corners A..D.</summary>
    public static Point3d MeshClosest(Mesh m, Point3d p, out int face, out double[] w)
    {
        double best = double.MaxValue; var r = Point3d.Unset; face = -1; w = new double[4];
        var v = m.Vertices;
        foreach (var t in Triangles(m))
        {
            var q = TriClosest(p, v[t.i0], v[t.i1], v[t.i2], out double a, out double b, out double c);
            double d = q.DistanceToSquared(p);
            if (q.IsValid && d < best)
            {
                best = d; r = q; face = t.face; var f = m.Faces[t.face]; w = new double[4];
                int[] corner = { f.A, f.B, f.C, f.D }; bool second = f.IsQuad && t.i1 == f.C;
                w[0] = a; if (second) { w[2] = b; w[3] = c; } else { w[1] = b; w[2] = c; }
                if (!f.IsQuad) { w[3] = 0; }
            }
        }
        return r;
    }

    /// <summary>Ray/segment against triangle (Moller-Trumbore); t along dir.</summary>
    public static bool RayTri(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t)
    {
        t = 0; var e1 = b - a; var e2 = c - a; var pv = Vector3d.CrossProduct(d, e2); double det = e1 * pv;
        if (Math.Abs(det) < 1e-18) return false;
        double inv = 1 / det; var tv = o - a; double u = (tv * pv) * inv; if (u < -1e-12 || u > 1 + 1e-12) return false;
        var qv = Vector3d.CrossProduct(tv, e1); double v = (d * qv) * inv; if (v < -1e-12 || u + v > 1 + 1e-12) return false;
        t = (e2 * qv) * inv; return true;
    }

    /// <summary>Chains segments (end points within tol) into polylines.</summary>
    public static List<Polyline> Chain(List<Line> segs, double tol)
    {
        var r = new List<Polyline>(); var used = new bool[segs.Count]; double g = Math.Max(tol, 1e-9);
        var grid = new Dictionary<(long, long, long), List<int>>();
        (long, long, long) Cell(Point3d p) => ((long)Math.Floor(p.X / g), (long)Math.Floor(p.Y / g), (long)Math.Floor(p.Z / g));
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in new[] { segs[i].From, segs[i].To })
            { var c = Cell(p); if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(); l.Add(i); }
        int Next(Point3d p, out bool fromEnd)
        {
            var c = Cell(p); fromEnd = false;
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++)
                        if (grid.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var l))
                            foreach (int k in l)
                            {
                                if (used[k]) continue;
                                if (segs[k].From.DistanceTo(p) <= tol) { fromEnd = false; return k; }
                                if (segs[k].To.DistanceTo(p) <= tol) { fromEnd = true; return k; }
                            }
            return -1;
        }
        for (int s = 0; s < segs.Count; s++)
        {
            if (used[s] || segs[s].Length <= 1e-12) { used[s] = true; continue; }
            used[s] = true; var pl = new List<Point3d> { segs[s].From, segs[s].To };
            for (int k; (k = Next(pl[pl.Count - 1], out bool rev)) >= 0;) { used[k] = true; pl.Add(rev ? segs[k].From : segs[k].To); }
            for (int k; (k = Next(pl[0], out bool rev)) >= 0;) { used[k] = true; pl.Insert(0, rev ? segs[k].From : segs[k].To); }
            var poly = new Polyline(pl);
            if (poly.Count > 2 && poly[0].DistanceTo(poly[poly.Count - 1]) <= tol) poly[poly.Count - 1] = poly[0];
            poly.MergeColinearSegments(1e-6, true);
            r.Add(poly);
        }
        return r;
    }

    /// <summary>Plane section of a mesh as polylines.</summary>
    public static List<Polyline> MeshPlane(Mesh m, Plane pl, double tol)
    {
        var segs = new List<Line>(); var v = m.Vertices;
        foreach (var t in Triangles(m))
        {
            Point3d[] p = { v[t.i0], v[t.i1], v[t.i2] }; double[] d = p.Select(x => pl.DistanceTo(x)).ToArray();
            var hits = new List<Point3d>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (Math.Abs(d[i]) <= 1e-12) hits.Add(p[i]);
                else if (d[i] * d[j] < 0 && Math.Abs(d[j]) > 1e-12) hits.Add(p[i] + (p[j] - p[i]) * (d[i] / (d[i] - d[j])));
            }
            hits = hits.Distinct().ToList();
            if (hits.Count == 2) segs.Add(new Line(hits[0], hits[1]));
        }
        return Chain(Dedupe(segs, tol), tol);
    }

    public static List<Line> Dedupe(List<Line> segs, double tol)
    {
        var r = new List<Line>(); var seen = new HashSet<string>(); double g = Math.Max(tol, 1e-9);
        string K(Point3d p) => $"{Math.Round(p.X / g)},{Math.Round(p.Y / g)},{Math.Round(p.Z / g)}";
        foreach (var s in segs)
        {
            string a = K(s.From), b = K(s.To), key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            if (seen.Add(key)) r.Add(s);
        }
        return r;
    }

    /// <summary>Triangle/triangle intersection segment.</summary>
    public static bool TriTri(Point3d[] a, Point3d[] b, out Line seg)
    {
        seg = Line.Unset;
        var pb = new Plane(b[0], b[1], b[2]); var pa = new Plane(a[0], a[1], a[2]);
        if (!pa.IsValid || !pb.IsValid) return false;
        var ca = Clip(a, pb); var cb = Clip(b, pa);
        if (ca == null || cb == null) return false;
        var dir = ca.Value.Direction; if (dir.Length < 1e-14) dir = cb.Value.Direction; if (dir.Length < 1e-14) return false;
        dir.Unitize(); var o = ca.Value.From;
        double a0 = (ca.Value.From - o) * dir, a1 = (ca.Value.To - o) * dir, b0 = (cb.Value.From - o) * dir, b1 = (cb.Value.To - o) * dir;
        double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1)), hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
        if (hi - lo < 1e-12) return false;
        seg = new Line(o + dir * lo, o + dir * hi); return true;
    }

    static Line? Clip(Point3d[] t, Plane pl)
    {
        var d = t.Select(x => pl.DistanceTo(x)).ToArray(); var hits = new List<Point3d>();
        for (int i = 0; i < 3; i++)
        {
            int j = (i + 1) % 3;
            if (Math.Abs(d[i]) <= 1e-12) hits.Add(t[i]);
            else if (d[i] * d[j] < 0 && Math.Abs(d[j]) > 1e-12) hits.Add(t[i] + (t[j] - t[i]) * (d[i] / (d[i] - d[j])));
        }
        if (hits.Count < 2) return null;
        return new Line(hits[0], hits[1]);
    }

    /// <summary>Trimmed plane with the first loop as its boundary and the others as holes.</summary>
    public static Brep PlanarBrep(Plane pl, IList<Curve> loops)
    {
        if (loops.Count == 0) return null;
        var b = Brep.CreateTrimmedPlane(pl, loops[0].DuplicateSegments()); if (b == null) return null;   // as Rhino: an edge per segment of the outer loop
        for (int i = 1; i < loops.Count; i++)
        {
            var h = loops[i].DuplicateCurve();
            if (h.ClosedCurveOrientation(pl.ZAxis) == CurveOrientation.CounterClockwise) h.Reverse();
            b.Loops.AddPlanarFaceLoop(0, BrepLoopType.Inner, new[] { h });
        }
        return b;
    }

    /// <summary>A point-grid NURBS surface through rows of points (degree 1 or up to 3 as control net).</summary>
    public static NurbsSurface Grid(List<List<Point3d>> rows, int degU, int degV)
    {
        int nv = rows.Count, nu = rows[0].Count;
        if (nv < 2 || nu < 2 || rows.Any(r => r.Count != nu)) return null;
        degU = Math.Min(degU, nu - 1); degV = Math.Min(degV, nv - 1);
        var s = NurbsSurface.Create(3, false, degU + 1, degV + 1, nu, nv);
        Knots(s.KnotsU, nu, degU); Knots(s.KnotsV, nv, degV);
        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) s.Points.SetPoint(i, j, rows[j][i]);
        return s;
    }

    static void Knots(Rhino.Geometry.Collections.NurbsSurfaceKnotList k, int n, int deg)
    {
        int spans = n - deg;
        for (int i = 0; i < k.Count; i++) k[i] = Math.Max(0, Math.Min(spans, i - deg + 1));
    }

    /// <summary>Points along a curve at equal normalized length (exact polyline vertices when every section is a polyline with the same count).</summary>
    public static List<Point3d> Resample(Curve c, int n)
    {
        double L = Length(c);
        return LengthParameters(c, Enumerable.Range(0, n).Select(i => L * i / (n - 1)).ToList()).Select(c.PointAt).ToList();
    }
}
