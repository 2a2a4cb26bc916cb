// Part of the Rhino stand-in (RhinoCommon): Brep.Split by curves - planar faces cut exactly along the (polyline form of the) cutters; curved faces stay whole.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

/// <summary>
/// Works face by face in the 2D coordinates of each planar face's plane. Cutters lying on that
/// plane are flattened, and each region is cut recursively where a cutter runs between two
/// crossings of its outer loop. A closed cutter lying wholly inside a region instead splits it into
/// the inner loop and an outer region that holds that loop as a hole. The resulting regions become
/// planar breps; if any face was split, the unsplit faces are added as one sub-brep, otherwise the
/// result is empty.
/// </summary>
internal static class BrepSplitStandIn
{
    class Region { public List<Point2d> Outer; public List<List<Point2d>> Holes = new List<List<Point2d>>(); }

    public static Brep[] Split(Brep brep, List<Curve> cutters, double tol)
    {
        var pieces = new List<Brep>(); var whole = new List<int>(); bool any = false;
        foreach (var f in brep.Faces)
        {
            if (!f.TryGetPlane(out Plane pl, tol)) { whole.Add(f.FaceIndex); continue; }
            var loops = f.Loops.OrderBy(l => l.LoopType == BrepLoopType.Outer ? 0 : 1).Select(l => StandInGeo.To2d(StandInGeo.Poly(l.To3dCurve(), tol * 0.1), pl)).Where(l => l.Count >= 3).ToList();
            if (loops.Count == 0) { whole.Add(f.FaceIndex); continue; }
            var regions = new List<Region> { new Region { Outer = loops[0], Holes = loops.Skip(1).ToList() } };
            double size = f.GetBoundingBox(false).Diagonal.Length;
            foreach (var c in cutters)
            {
                var cp = StandInGeo.Poly(c, tol * 0.1);
                if (cp.Any(p => Math.Abs(pl.DistanceTo(p)) > Math.Max(10 * tol, 1e-6 * size))) continue;
                var ch = new List<Point2d>(); foreach (var p in cp) { pl.ClosestParameter(p, out double s, out double t); ch.Add(new Point2d(s, t)); }
                bool closed = c.IsClosed && ch.Count > 3;
                if (!closed && ch.Count >= 2) { Stretch(ch, 0, 1, tol * 2); Stretch(ch, ch.Count - 1, ch.Count - 2, tol * 2); }
                regions = regions.SelectMany(r => Cut(r, ch, closed, tol)).ToList();
            }
            if (regions.Count < 2) { whole.Add(f.FaceIndex); continue; }
            any = true;
            foreach (var r in regions)
            {
                var crvs = new List<Curve> { Loop3d(r.Outer, pl) }; crvs.AddRange(r.Holes.Select(h => Loop3d(h, pl)));
                var b = StandInGeo.PlanarBrep(pl, crvs); if (b != null) pieces.Add(b);
            }
        }
        if (!any) return new Brep[0];
        if (whole.Count > 0) pieces.Add(brep.DuplicateSubBrep(whole));
        return pieces.ToArray();
    }

    static void Stretch(List<Point2d> ch, int end, int prev, double d)
    {
        var v = ch[end] - ch[prev]; if (v.Length <= 0) return; v.Unitize(); ch[end] = ch[end] + v * d;
    }

    static Curve Loop3d(List<Point2d> p, Plane pl)
    {
        var q = p.Select(x => pl.PointAt(x.X, x.Y)).ToList(); q.Add(q[0]); return new PolylineCurve(q);
    }

    static IEnumerable<Region> Cut(Region r, List<Point2d> ch, bool closed, double tol)
    {
        var hits = Crossings(r.Outer, ch, closed);
        if (hits.Count < 2)
        {
            if (closed && hits.Count == 0 && ch.All(p => StandInGeo.InPolygon(r.Outer, p, tol) > 0) && !r.Holes.Any(h => StandInGeo.InPolygon(h, ch[0], 0) > 0))
            {
                var inner = new List<Point2d>(ch); if (inner[0].DistanceTo(inner[inner.Count - 1]) < 1e-12) inner.RemoveAt(inner.Count - 1);
                var ins = new Region { Outer = inner, Holes = r.Holes.Where(h => StandInGeo.InPolygon(inner, h[0], 0) > 0).ToList() };
                var outs = new Region { Outer = r.Outer, Holes = r.Holes.Except(ins.Holes).Concat(new[] { inner }).ToList() };
                return new[] { outs, ins };
            }
            return new[] { r };
        }
        for (int k = 0; k + 1 < hits.Count; k++)
        {
            var a = hits[k]; var b = hits[k + 1];
            var chain = new List<Point2d> { a.p };
            for (int i = a.seg + 1; i <= b.seg; i++) chain.Add(ch[i % ch.Count]);
            chain.Add(b.p);
            var probe = new Point2d(0.5 * (chain[0].X + chain[1].X), 0.5 * (chain[0].Y + chain[1].Y));
            if (StandInGeo.InPolygon(r.Outer, probe, 1e-9) <= 0 || r.Holes.Any(h => StandInGeo.InPolygon(h, probe, 0) > 0)) continue;
            var A = Walk(r.Outer, b.edge, b.f, a.edge, a.f); A.AddRange(chain.Skip(1).Take(chain.Count - 2)); A.Insert(0, b.p);
            var B = Walk(r.Outer, a.edge, a.f, b.edge, b.f); var rev = chain.Skip(1).Take(chain.Count - 2).Reverse(); B.AddRange(rev); B.Insert(0, a.p);
            A = Clean(A); B = Clean(B);
            if (A.Count < 3 || B.Count < 3 || Math.Abs(StandInGeo.Area2d(A)) < 1e-12 || Math.Abs(StandInGeo.Area2d(B)) < 1e-12) continue;
            var ra = new Region { Outer = A, Holes = r.Holes.Where(h => StandInGeo.InPolygon(A, h[0], 0) > 0).ToList() };
            var rb = new Region { Outer = B, Holes = r.Holes.Except(ra.Holes).ToList() };
            return Cut(ra, ch, closed, tol).Concat(Cut(rb, ch, closed, tol)).ToList();
        }
        return new[] { r };
    }

    static List<Point2d> Clean(List<Point2d> p)
    {
        var r = new List<Point2d>();
        foreach (var x in p) if (r.Count == 0 || r[r.Count - 1].DistanceTo(x) > 1e-12) r.Add(x);
        if (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-12) r.RemoveAt(r.Count - 1);
        return r;
    }

    /// <summary>Boundary points strictly after position (i,f) up to and including the vertex before position (j,g), then the end point.</summary>
    static List<Point2d> Walk(List<Point2d> poly, int i, double f, int j, double g)
    {
        int n = poly.Count; var r = new List<Point2d>();
        if (i == j && g > f) { r.Add(Pos(poly, j, g)); return r; }
        int k = (i + 1) % n; r.Add(poly[k]);
        while (k != j) { k = (k + 1) % n; r.Add(poly[k]); }
        r.Add(Pos(poly, j, g));
        return r;
    }

    static Point2d Pos(List<Point2d> poly, int e, double f) { var a = poly[e]; var b = poly[(e + 1) % poly.Count]; return new Point2d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f); }

    static List<(double s, int seg, Point2d p, int edge, double f)> Crossings(List<Point2d> poly, List<Point2d> ch, bool closed)
    {
        var r = new List<(double s, int seg, Point2d p, int edge, double f)>(); int n = poly.Count;
        int segs = ch.Count - 1;
        for (int i = 0; i < segs; i++)
            for (int e = 0; e < n; e++)
                if (StandInGeo.SegX(ch[i], ch[i + 1], poly[e], poly[(e + 1) % n], out double fa, out double fb))
                {
                    if (fb >= 1 - 1e-12) continue; // a vertex hit counts once, on the edge that starts there
                    double s = i + fa;
                    if (!r.Any(x => Math.Abs(x.s - s) < 1e-9)) r.Add((s, i, Pos(poly, e, fb), e, fb));
                }
        r.Sort((x, y) => x.s.CompareTo(y.s));
        return r;
    }
}
