// Part of the Rhino stand-in (RhinoCommon): Brep members Rhino3dm lacks. Planar breps, lofts, sweeps, closest points, containment
// and sections are computed (exact for planar polygons, point-grid NURBS otherwise). Booleans, fillets, shells, seams, kink
// splitting, face merging and joining are plain stand-ins: they keep the caller running (see the note on each) and do not model Rhino's results.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public static class BrepStandInMembers
{
    extension(Brep)
    {
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
        {
            var pl = new Plane(corner1, corner2, corner3); if (!pl.IsValid) return null;
            return StandInGeo.PlanarBrep(pl, new Curve[] { new PolylineCurve(new[] { corner1, corner2, corner3, corner1 }) });
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
            => Corners(new List<List<Point3d>> { new List<Point3d> { corner1, corner2 }, new List<Point3d> { corner4, corner3 } }, tolerance);

        public static Brep[] CreatePlanarBreps(Curve inputLoop) => Brep.CreatePlanarBreps(new[] { inputLoop }, StandInGeo.Tol);

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => Brep.CreatePlanarBreps(new[] { inputLoop }, tolerance);

        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            tolerance = StandInGeo.T(tolerance);
            var loops = new List<(Curve c, Plane p)>();
            foreach (var c0 in Curve.JoinCurves(inputLoops.Where(x => x != null), StandInGeo.T(tolerance)))
            {
                if (c0 == null) continue; var c = c0.DuplicateCurve();
                if (!c.IsClosed && c.PointAtStart.DistanceTo(c.PointAtEnd) <= tolerance) c.SetEndPoint(c.PointAtStart);
                if (c.IsClosed && c.TryGetPlane(out Plane pl, tolerance)) loops.Add((c, pl));
            }
            var res = new List<Brep>(); var used = new bool[loops.Count];
            int Depth(int i) => loops.Where((o, j) => j != i && Coplanar(o.p, loops[i].p, tolerance) && Encloses(o, loops[i].c, tolerance)).Count();
            var depth = loops.Select((l, i) => Depth(i)).ToList();
            for (int i = 0; i < loops.Count; i++)
            {
                if (depth[i] % 2 != 0) continue;
                var holes = loops.Where((o, j) => depth[j] == depth[i] + 1 && Coplanar(o.p, loops[i].p, tolerance) && Encloses(loops[i], o.c, tolerance)).Select(o => o.c);
                var b = StandInGeo.PlanarBrep(loops[i].p, new[] { loops[i].c }.Concat(holes).ToList());
                if (b != null) res.Add(b);
            }
            return res.Count == 0 ? null : res.ToArray();
        }

        // loftType is ignored here, whereas RhinoCommon uses it to pick the loft style; two
        // sections with no end points and closed false give a ruled surface whatever the type.
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var cs = curves.Where(c => c != null).ToList();
            if (cs.Count + (start.IsValid ? 1 : 0) + (end.IsValid ? 1 : 0) < 2) return new Brep[0];
            if (cs.Count == 2 && !start.IsValid && !end.IsValid && !closed)
            {
                var rs = NurbsSurface.CreateRuledSurface(cs[0], cs[1]);
                if (rs != null) return new[] { Brep.CreateFromSurface(rs.Transpose()) };   // as Rhino: edges 0 and 2 join the sections' ends
            }
            var rows = Sections(cs);
            if (start.IsValid) rows.Insert(0, rows[0].Select(_ => start).ToList());
            if (end.IsValid) rows.Add(rows[0].Select(_ => end).ToList());
            if (closed) rows.Add(new List<Point3d>(rows[0]));
            var s = StandInGeo.Grid(rows, 1, 1);
            return s == null ? new Brep[0] : new[] { Brep.CreateFromSurface(s) };
        }

        // Stand-in join: breps that share an edge are gathered into one Brep (faces appended; edges are not merged).
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            tolerance = StandInGeo.T(tolerance);
            var bs = brepsToJoin.Where(b => b != null).ToList(); var grp = Enumerable.Range(0, bs.Count).ToArray();
            int Find(int i) => grp[i] == i ? i : (grp[i] = Find(grp[i]));
            var edges = bs.Select(b => b.Edges.Select(e => (Curve)e).ToList()).ToList();
            for (int i = 0; i < bs.Count; i++)
                for (int j = i + 1; j < bs.Count; j++)
                    if (edges[i].Any(a => edges[j].Any(b => SameEdge(a, b, tolerance)))) grp[Find(i)] = Find(j);
            var res = new List<Brep>();
            foreach (var g in Enumerable.Range(0, bs.Count).GroupBy(Find))
            {
                var b = bs[g.First()].DuplicateBrep();
                foreach (int k in g.Skip(1)) b.Append(bs[k]);
                res.Add(b);
            }
            return res.ToArray();
        }

        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
        {
            if (closed || !rail.TryGetPolyline(out Polyline pl) || pl.SegmentCount < 2) return Sweep1(rail, new[] { shape }, Vector3d.Unset, closed, tolerance);
            var b = new Brep(); var sh = shape.DuplicateCurve();   // as Rhino: a kinked rail gives one face per segment
            foreach (var seg in pl.GetSegments())
            {
                var part = Sweep1(new LineCurve(seg), new[] { sh }, Vector3d.Unset, false, tolerance);
                if (part.Length == 0) return part;
                b.Append(part[0]); sh.Transform(Transform.Translation(seg.To - seg.From));
            }
            return new[] { b };
        }

        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
            => Sweep1(rail, shapes.ToList(), Vector3d.Unset, closed, tolerance);

        // Only the roadlike choice, roadlikeNormal, closed and tolerance reach Sweep1; the start
        // and end points and the blend, miter and rebuild settings are ignored here, whereas
        // RhinoCommon applies them.
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, Point3d startPoint, Point3d endPoint, SweepFrame frameType, Vector3d roadlikeNormal, bool closed, SweepBlend blendType, SweepMiter miterType, double tolerance, SweepRebuild rebuildType, int rebuildPointCount, double refitTolerance)
            => Sweep1(rail, shapes.ToList(), frameType == SweepFrame.Roadlike ? (roadlikeNormal.IsValid && !roadlikeNormal.IsZero ? roadlikeNormal : Vector3d.ZAxis) : Vector3d.Unset, closed, tolerance);

        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, Curve shape, bool closed, double tolerance)
            => Sweep2(rail1, rail2, new[] { shape }, closed, tolerance);

        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance)
            => Sweep2(rail1, rail2, shapes.ToList(), closed, tolerance);

        // localBlending, fitRail and the angle tolerance are ignored, and on an open rail any cap
        // mode other than None gives flat caps through CapPlanarHoles, whereas RhinoCommon gives
        // PipeCapMode.Round rounded caps.
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            var p = Pipe(rail, radius, cap, absoluteTolerance); return p == null ? new Brep[0] : new[] { p };
        }

        // The same arguments are ignored as in CreatePipe; on an open rail, any cap mode other
        // than None gives flat rings between the two radii at each end.
        public static Brep[] CreateThickPipe(Curve rail, double radius0, double radius1, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            var outer = Pipe(rail, Math.Max(radius0, radius1), PipeCapMode.None, absoluteTolerance);
            var inner = Pipe(rail, Math.Min(radius0, radius1), PipeCapMode.None, absoluteTolerance);
            if (outer == null || inner == null) return new Brep[0];
            inner.Flip(); outer.Append(inner);
            if (cap != PipeCapMode.None && !rail.IsClosed)
                foreach (var t in new[] { rail.Domain.Min, rail.Domain.Max })
                {
                    var pl = new Plane(rail.PointAt(t), rail.TangentAt(t));
                    var ring = Brep.CreatePlanarBreps(new Curve[] { new ArcCurve(new Circle(pl, Math.Max(radius0, radius1))), new ArcCurve(new Circle(pl, Math.Min(radius0, radius1))) }, absoluteTolerance);
                    if (ring != null) foreach (var r in ring) outer.Append(r);
                }
            return new[] { outer };
        }

        // Stand-in: plain (no boolean solver) - the first breps come back unchanged.
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
            => firstBrep.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
            => firstBrep == null ? new Brep[0] : new[] { firstBrep.DuplicateBrep() };

        // Stand-in: plain (no boolean solver) - touching breps are gathered as in JoinBreps.
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => Brep.JoinBreps(breps, tolerance);

        // Stand-in: plain - planar breps gathered as in JoinBreps, no region merge.
        public static Brep[] CreatePlanarUnion(IEnumerable<Brep> breps, Plane plane, double tolerance) => Brep.JoinBreps(breps, tolerance);

        // Stand-in: plain - the brep comes back without fillets.
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
            => brep == null ? new Brep[0] : new[] { brep.DuplicateBrep() };

        // Stand-in: plain - the remaining faces plus their offset by -distance (no rims, no trimming).
        public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance)
        {
            var rm = new HashSet<int>(facesToRemove ?? new int[0]);
            var keep = Enumerable.Range(0, brep.Faces.Count).Where(i => !rm.Contains(i)).ToList();
            if (keep.Count == 0) return new Brep[0];
            var b = brep.DuplicateSubBrep(keep);
            foreach (var f in b.Faces.ToList()) { var o = OffsetFace(f, -distance, tolerance); if (o != null) { o.Flip(); b.Append(o); } }
            return new[] { b };
        }

        // extend is ignored and outBlends is always empty here, whereas RhinoCommon uses extend
        // and returns the blends it makes; with solid set, the walls are ruled surfaces from each
        // naked edge to its moved copy, and the flipped original is appended rather than joined.
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = new Brep[0]; var walls = new List<Brep>();
            var res = new Brep();
            foreach (var f in brep.Faces) { var o = OffsetFace(f, distance, tolerance); if (o != null) res.Append(o); }
            if (solid)
            {
                var v = brep.Faces.Count == 1 ? FaceNormal(brep.Faces[0]) * distance : Vector3d.Unset;
                foreach (var e in NakedEdges(brep, tolerance))
                {
                    Curve moved = e.DuplicateCurve();
                    if (v.IsValid) moved.Transform(Transform.Translation(v)); else moved = e.PullToBrepFace(res.Faces[0], tolerance).FirstOrDefault() ?? moved;
                    var w = NurbsSurface.CreateRuledSurface(e, moved); if (w != null) walls.Add(Brep.CreateFromSurface(w));
                }
                var back = brep.DuplicateBrep(); back.Flip(); res.Append(back);
                foreach (var w in walls) res.Append(w);
            }
            outWalls = walls.ToArray();
            return res.Faces.Count == 0 ? new Brep[0] : new[] { res };
        }

        // Stand-in: plain - the face comes back as its own brep, seam unchanged.
        public static Brep ChangeSeam(BrepFace face, int direction, double parameter, double tolerance) => TilingGeometry.ChangeSeam(face, direction, parameter, tolerance);

        // Contours are cut from a StandInGeo mesh of the brep at each multiple of interval from
        // contourStart, not from the exact surfaces as in RhinoCommon.
        public static Curve[] CreateContourCurves(Brep brepToContour, Point3d contourStart, Point3d contourEnd, double interval)
        {
            var dir = contourEnd - contourStart; double len = dir.Length; if (len <= 0 || interval <= 0) return new Curve[0];
            dir.Unitize(); var r = new List<Curve>(); var m = StandInGeo.BrepMesh(brepToContour, StandInGeo.Tol);
            for (double s = 0; s <= len + 1e-9; s += interval)
                foreach (var pl in StandInGeo.MeshPlane(m, new Plane(contourStart + dir * s, dir), StandInGeo.Tol))
                { var c = StandInGeo.FromPoints(pl); if (c != null) r.Add(c); }
            return r.ToArray();
        }
    }

    public static Point3d ClosestPoint(this Brep brep, Point3d testPoint)
    {
        brep.ClosestPoint(testPoint, out Point3d p, out _, out _, out _, 0, out _); return p;
    }

    public static bool ClosestPoint(this Brep brep, Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
    {
        closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Unset; double best = double.MaxValue;
        foreach (var f in brep.Faces)
        {
            StandInGeo.SurfaceClosest(f, testPoint, out double u, out double v);
            if (StandInGeo.InsideFace(StandInGeo.Loops2d(f, StandInGeo.Tol * 0.1), new Point2d(u, v)))
            {
                var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; closestPoint = p; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.FaceIndex); s = u; t = v; normal = FaceNormalAt(f, u, v); }
            }
        }
        foreach (var e in brep.Edges)
        {
            double te = StandInGeo.ClosestParameter(e, testPoint); var p = e.PointAt(te); double d = p.DistanceTo(testPoint);
            if (d < best - 1e-12)
            {
                best = d; closestPoint = p; ci = new ComponentIndex(ComponentIndexType.BrepEdge, e.EdgeIndex);
                var adj = e.AdjacentFaces(); var f = adj.Length > 0 ? brep.Faces[adj[0]] : null;
                if (f != null) { StandInGeo.SurfaceClosest(f, p, out double u, out double v); s = u; t = v; normal = FaceNormalAt(f, u, v); }
            }
        }
        return closestPoint.IsValid && (maximumDistance <= 0 || best <= maximumDistance);
    }

    public static bool IsPointInside(this Brep brep, Point3d point, double tolerance, bool strictlyIn)
    {
        var m = StandInGeo.BrepMesh(brep, tolerance);
        if (m.Faces.Count == 0) return false;
        if (StandInGeo.MeshClosest(m, point, out _, out _).DistanceTo(point) <= StandInGeo.T(tolerance)) return !strictlyIn;
        return MeshStandInMembers.Inside(m, point);
    }

    public static Brep CapPlanarHoles(this Brep brep, double tolerance)
    {
        var loops = Curve.JoinCurves(NakedEdges(brep, tolerance), StandInGeo.T(tolerance));
        var caps = new List<Brep>();
        foreach (var l in loops) { var p = l.IsClosed ? Brep.CreatePlanarBreps(l, tolerance) : null; if (p != null) caps.AddRange(p); }
        if (caps.Count == 0) return null;
        // Caps are appended to a duplicate rather than joined along the naked edges, whereas
        // RhinoCommon joins them into the brep.
        var b = brep.DuplicateBrep(); foreach (var c in caps) b.Append(c); return b;
    }

    /// <summary>
    /// density is ignored and only copies of the edges are returned, whereas RhinoCommon also
    /// returns isocurves depending on density.
    /// </summary>
    public static Curve[] GetWireframe(this Brep brep, int density) => brep.Edges.Select(e => e.DuplicateCurve()).ToArray();

    // Stand-in: plain - faces are not merged; reports that nothing changed.
    public static bool MergeCoplanarFaces(this Brep brep, double tolerance) => false;

    public static Brep[] Split(this Brep brep, IEnumerable<Curve> cutters, double intersectionTolerance)
        => BrepSplitStandIn.Split(brep, cutters.Where(c => c != null).ToList(), StandInGeo.T(intersectionTolerance));

    public static bool ShrinkSurfaceToEdge(this BrepFace face) => face.ShrinkFace(BrepFace.ShrinkDisableSide.ShrinkAllSides);

    // Stand-in: plain - kinky faces stay whole.
    public static bool SplitKinkyFaces(this Collections.BrepFaceList faces) => true;
    public static bool SplitKinkyFaces(this Collections.BrepFaceList faces, double kinkTolerance) => true;

    extension(BrepFace.ShrinkDisableSide)
    {
        public static BrepFace.ShrinkDisableSide None => BrepFace.ShrinkDisableSide.ShrinkAllSides;
    }

    // ---------- helpers ----------
    static Brep Corners(List<List<Point3d>> rows, double tol)
    {
        var pts = rows.SelectMany(r => r).Distinct().ToList();
        if (pts.Count < 3) return null;
        var s = StandInGeo.Grid(rows, 1, 1); return s == null ? null : Brep.CreateFromSurface(s);
    }

    static bool Coplanar(Plane a, Plane b, double tol) => a.ZAxis.IsParallelTo(b.ZAxis, 1e-3) != 0 && Math.Abs(a.DistanceTo(b.Origin)) <= tol * 10;

    static bool Encloses((Curve c, Plane p) outer, Curve inner, double tol)
    {
        var pts = StandInGeo.Poly(inner, tol);
        return pts.Take(Math.Max(1, pts.Count - 1)).All(x => outer.c.Contains(x, outer.p, tol) != PointContainment.Outside) && pts.Any(x => outer.c.Contains(x, outer.p, tol) == PointContainment.Inside);
    }

    internal static bool SameEdge(Curve a, Curve b, double tol)
    {
        bool ends = (a.PointAtStart.DistanceTo(b.PointAtStart) <= tol && a.PointAtEnd.DistanceTo(b.PointAtEnd) <= tol) || (a.PointAtStart.DistanceTo(b.PointAtEnd) <= tol && a.PointAtEnd.DistanceTo(b.PointAtStart) <= tol);
        if (!ends) return false;
        var m = a.PointAt(a.Domain.Mid); return b.PointAt(StandInGeo.ClosestParameter(b, m)).DistanceTo(m) <= tol;
    }

    /// <summary>Edges not matched by another edge of the brep (works on appended, unjoined faces too).</summary>
    internal static List<Curve> NakedEdges(Brep b, double tol)
    {
        var es = b.Edges.ToList();
        return es.Where((e, i) => e.Valence == EdgeAdjacency.Naked && !es.Where((o, j) => j != i && SameEdge(e, o, StandInGeo.T(tol))).Any()).Select(e => e.DuplicateCurve()).ToList();
    }

    static Vector3d FaceNormalAt(BrepFace f, double u, double v) { var n = f.NormalAt(u, v); if (f.OrientationIsReversed) n.Reverse(); return n; }
    static Vector3d FaceNormal(BrepFace f) => FaceNormalAt(f, f.Domain(0).Mid, f.Domain(1).Mid);

    static Brep OffsetFace(BrepFace f, double d, double tol)
    {
        if (f.TryGetPlane(out Plane _, StandInGeo.T(tol)))
        {
            var b = f.DuplicateFace(false); b.Transform(Transform.Translation(FaceNormal(f) * d)); return b;
        }
        var du = f.Domain(0); var dv = f.Domain(1); int n = 24; var rows = new List<List<Point3d>>();
        for (int j = 0; j <= n; j++)
        {
            var row = new List<Point3d>();
            for (int i = 0; i <= n; i++) { double u = du.ParameterAt((double)i / n), v = dv.ParameterAt((double)j / n); row.Add(f.PointAt(u, v) + FaceNormalAt(f, u, v) * d); }
            rows.Add(row);
        }
        var s = StandInGeo.Grid(rows, 1, 1); return s == null ? null : Brep.CreateFromSurface(s);
    }

    static List<List<Point3d>> Sections(List<Curve> cs)
    {
        var ex = cs.Select(c => StandInGeo.ExactPolyline(c, out var p, out _) ? p : null).ToList();
        if (ex.All(p => p != null) && ex.Select(p => p.Count).Distinct().Count() == 1) return ex;
        int n = 2;
        foreach (var c in cs) { StandInGeo.Sample(c, StandInGeo.Tol, out var p, out _); n = Math.Max(n, p.Count); }
        n = Math.Min(n, 400);
        return cs.Select(c => StandInGeo.Resample(c, n)).ToList();
    }

    static Brep Pipe(Curve rail, double radius, PipeCapMode cap, double tol)
    {
        if (radius <= 0) return null;
        var pl = new Plane(rail.PointAtStart, rail.TangentAtStart);
        var b = Sweep1(rail, new Curve[] { new ArcCurve(new Circle(pl, radius)) }, Vector3d.Unset, false, tol).FirstOrDefault();
        if (b != null && cap != PipeCapMode.None && !rail.IsClosed) b = b.CapPlanarHoles(tol) ?? b;
        return b;
    }

    /// <summary>One-rail sweep: shapes carried along the rail by mitred, rotation-minimising (or road-like) frames.</summary>
    internal static Brep[] Sweep1(Curve rail, IList<Curve> shapes, Vector3d up, bool closed, double tol)
    {
        tol = StandInGeo.T(tol);
        shapes = shapes.Where(s => s != null).ToList(); if (shapes.Count == 0 || rail == null) return new Brep[0];
        StandInGeo.Sample(rail, tol, out var P, out var T);
        bool rc = rail.IsClosed; if (rc && P.Count > 2) { P.RemoveAt(P.Count - 1); T.RemoveAt(T.Count - 1); }
        int n = P.Count, segs = rc ? n : n - 1; if (segs < 1) return new Brep[0];
        var D = new Vector3d[segs]; var X = new Vector3d[segs]; var Y = new Vector3d[segs];
        for (int j = 0; j < segs; j++) { D[j] = P[(j + 1) % n] - P[j]; D[j].Unitize(); }
        for (int j = 0; j < segs; j++)
        {
            if (up.IsValid && D[j].IsParallelTo(up, 1e-6) == 0) X[j] = Vector3d.CrossProduct(up, D[j]);
            else if (j == 0) { var fp = new Plane(P[0], D[0]); X[j] = fp.XAxis; }
            else { X[j] = X[j - 1]; X[j].Transform(Transform.Rotation(D[j - 1], D[j], Point3d.Origin)); }
            X[j] = X[j] - (X[j] * D[j]) * D[j]; X[j].Unitize(); Y[j] = Vector3d.CrossProduct(D[j], X[j]);
        }
        var rows0 = Sections(shapes.ToList());
        // where each shape sits along the rail, and its points in the frame there
        var at = new List<(double s, List<Point3d> loc)>();
        double Llen = StandInGeo.Length(rail);
        for (int k = 0; k < shapes.Count; k++)
        {
            var c = shapes[k]; var mid = c.PointAt(c.Domain.Mid);
            double bestd = double.MaxValue; Point3d o = P[0]; int seg = 0;
            foreach (var q in new[] { c.PointAtStart, mid })
                for (int j = 0; j < segs; j++)
                {
                    var ln = new Line(P[j], P[(j + 1) % n]); var f = Math.Max(0, Math.Min(1, ln.ClosestParameter(q)));
                    var pp = ln.PointAt(f); double dd = pp.DistanceTo(q); if (dd < bestd - 1e-9) { bestd = dd; o = pp; seg = j; }
                }
            double sAt = StandInGeo.Length(rail, rail.Domain.Min, StandInGeo.ClosestParameter(rail, o)) / Math.Max(Llen, 1e-12);
            at.Add((sAt, rows0[k].Select(q => new Point3d((q - o) * X[seg], (q - o) * Y[seg], (q - o) * D[seg])).ToList()));
        }
        at.Sort((a, b) => a.s.CompareTo(b.s));
        var rows = new List<List<Point3d>>(); double acc = 0;
        for (int i = 0; i < n; i++)
        {
            if (i > 0) acc += P[i - 1].DistanceTo(P[i]);
            double s = acc / Math.Max(Llen, 1e-12);
            List<Point3d> loc;
            int hi = at.FindIndex(a => a.s >= s);
            if (hi <= 0) loc = at[hi < 0 ? at.Count - 1 : 0].loc;
            else { var a = at[hi - 1]; var b = at[hi]; double f = (s - a.s) / Math.Max(b.s - a.s, 1e-12); loc = a.loc.Select((q, m) => q + (b.loc[m] - q) * f).ToList(); }
            int jin = i > 0 ? i - 1 : (rc ? segs - 1 : 0), jout = i < segs ? i : segs - 1;
            var row = new List<Point3d>();
            Vector3d miter = D[jin] + D[jout]; miter.Unitize(); bool mitred = (i > 0 && i < n - 1) || rc;
            foreach (var q in loc)
            {
                var pt = P[i] + X[jin] * q.X + Y[jin] * q.Y + D[jin] * q.Z;
                if (mitred && Math.Abs(D[jin] * miter) > 1e-9) pt = pt - D[jin] * (((pt - P[i]) * miter) / (D[jin] * miter));
                row.Add(pt);
            }
            rows.Add(row);
        }
        if (rc) rows.Add(new List<Point3d>(rows[0]));
        var srf = StandInGeo.Grid(rows.Select(r => r).ToList(), 1, 1);
        return srf == null ? new Brep[0] : new[] { Brep.CreateFromSurface(srf) };
    }

    /// <summary>Two-rail sweep: each section scaled and turned so its ends run along both rails; the surface passes through each section where it touches the first rail.</summary>
    internal static Brep[] Sweep2(Curve rail1, Curve rail2, IList<Curve> shapes, bool closed, double tol)
    {
        tol = StandInGeo.T(tol);
        shapes = shapes.Where(s => s != null).ToList(); if (shapes.Count == 0 || rail1 == null || rail2 == null) return new Brep[0];
        StandInGeo.Sample(rail1, tol, out var p1, out _); StandInGeo.Sample(rail2, tol, out var p2, out _);
        int n0 = Math.Min(400, Math.Max(Math.Max(p1.Count, p2.Count), 2));
        double L1 = StandInGeo.Length(rail1), L2 = StandInGeo.Length(rail2);
        // stations: the samples at equal normalized length, and each section's own place on the first rail
        var place = shapes.Select(c =>
        {
            double t0 = StandInGeo.ClosestParameter(rail1, c.PointAtStart), t1 = StandInGeo.ClosestParameter(rail1, c.PointAtEnd);
            double t = rail1.PointAt(t0).DistanceTo(c.PointAtStart) <= rail1.PointAt(t1).DistanceTo(c.PointAtEnd) ? t0 : t1;
            return StandInGeo.Length(rail1, rail1.Domain.Min, t) / Math.Max(L1, 1e-12);
        }).ToList();
        var S = new List<double>();
        foreach (var x in Enumerable.Range(0, n0).Select(i => (double)i / (n0 - 1)).Concat(place).OrderBy(x => x)) if (S.Count == 0 || x - S[S.Count - 1] > 1e-9) S.Add(x);
        int n = S.Count;
        var A = StandInGeo.LengthParameters(rail1, S.Select(x => x * L1).ToList()).Select(rail1.PointAt).ToList();
        var B = StandInGeo.LengthParameters(rail2, S.Select(x => x * L2).ToList()).Select(rail2.PointAt).ToList();
        Plane Frame(int i, out double scale)
        {
            var x = B[i] - A[i]; scale = x.Length; x.Unitize();
            var z = (i + 1 < n ? A[i + 1] - A[i] : A[i] - A[i - 1]) + (i + 1 < n ? B[i + 1] - B[i] : B[i] - B[i - 1]);
            z = z - (z * x) * x; if (z.Length < 1e-12) z = Vector3d.CrossProduct(x, Vector3d.ZAxis); z.Unitize();
            return new Plane(A[i], x, Vector3d.CrossProduct(z, x));
        }
        var rows0 = Sections(shapes.ToList()); var at = new List<(double s, List<Point3d> loc)>();
        for (int k = 0; k < shapes.Count; k++)
        {
            int bi = S.FindIndex(x => x >= place[k] - 1e-9);
            var f = Frame(bi, out double sc); sc = Math.Max(sc, 1e-12);
            at.Add((S[bi], rows0[k].Select(q => new Point3d((q - f.Origin) * f.XAxis / sc, (q - f.Origin) * f.YAxis / sc, (q - f.Origin) * f.ZAxis / sc)).ToList()));
        }
        at.Sort((a, b) => a.s.CompareTo(b.s));
        var rows = new List<List<Point3d>>();
        for (int i = 0; i < n; i++)
        {
            double s = S[i]; int hi = at.FindIndex(a => a.s >= s); List<Point3d> loc;
            if (hi <= 0) loc = at[hi < 0 ? at.Count - 1 : 0].loc;
            else { var a = at[hi - 1]; var b = at[hi]; double f = (s - a.s) / Math.Max(b.s - a.s, 1e-12); loc = a.loc.Select((q, m) => q + (b.loc[m] - q) * f).ToList(); }
            var fr = Frame(i, out double sc);
            rows.Add(loc.Select(q => fr.Origin + fr.XAxis * (q.X * sc) + fr.YAxis * (q.Y * sc) + fr.ZAxis * (q.Z * sc)).ToList());
        }
        if (closed) rows.Add(new List<Point3d>(rows[0]));
        var srf = StandInGeo.Grid(rows, 1, 1);
        return srf == null ? new Brep[0] : new[] { Brep.CreateFromSurface(srf) };
    }
}
