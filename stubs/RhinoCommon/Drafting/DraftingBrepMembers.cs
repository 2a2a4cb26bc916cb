// Stand-in of Rhino's brep constructions Rhino3dm lacks (loft, one- and two-rail sweeps, planar breps, corner-point surfaces, seam change, join, wireframe, surface from control points): lofts and sweeps are degree-1 surfaces through the sections (exact at lines and polyline vertices, sampled elsewhere); join groups breps that share naked edges and appends them without merging edges.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class SweepOneRail
    {
        Vector3d _up = Vector3d.Unset;
        public void SetRoadlikeUpDirection(Vector3d up) { _up = up; }
        public int MiterType { get; set; }
        public bool GlobalShapeBlending { get; set; }
        public double SweepTolerance { get; set; }
        public double AngleToleranceRadians { get; set; }
        public bool ClosedSweep { get; set; }

        public Brep[] PerformSweep(Curve rail, IEnumerable<Curve> crossSections)
        {
            return RhinoCommonDraftingBrepExtensions.Sweep1(rail, crossSections.ToList(), _up, ClosedSweep);
        }
    }

    public static class RhinoCommonDraftingBrepExtensions
    {
        /// <summary>Degree-1 surface through the rows of points (v runs across the rows).</summary>
        internal static NurbsSurface Grid(List<Point3d[]> rows)
        {
            int cu = rows[0].Length, cv = rows.Count;
            if (cu < 2 || cv < 2 || rows.Any(r => r.Length != cu)) return null;
            var s = NurbsSurface.Create(3, false, 2, 2, cu, cv);
            for (int i = 0; i < s.KnotsU.Count; i++) s.KnotsU[i] = i;
            for (int j = 0; j < s.KnotsV.Count; j++) s.KnotsV[j] = j;
            for (int i = 0; i < cu; i++)
                for (int j = 0; j < cv; j++) s.Points.SetPoint(i, j, rows[j][i]);
            return s;
        }

        /// <summary>Corresponding points of the sections: their vertices when all are polylines of one count, else 33 points at equal parameter steps.</summary>
        internal static List<Point3d[]> Rows(IList<Curve> sections)
        {
            var polys = sections.Select(c => c.TryGetPolyline(out var pl) ? pl.ToArray() : null).ToList();
            if (polys.All(p => p != null && p.Length == polys[0].Length)) return polys;
            return sections.Select(c => Enumerable.Range(0, 33).Select(k => c.PointAt(c.Domain.ParameterAt(k / 32.0))).ToArray()).ToList();
        }

        static Brep[] FromRows(List<Point3d[]> rows)
        {
            var s = Grid(rows);
            return s == null ? new Brep[0] : new[] { Brep.CreateFromSurface(s) };
        }

        /// <summary>Sections carried along the rail: at each rail sample the shapes, placed on the rail's start frame, go to that sample's frame (road-like: X level, across the rail; free-form: minimal rotation). Polyline corners are mitred.</summary>
        internal static Brep[] Sweep1(Curve rail, List<Curve> shapes, Vector3d up, bool closed)
        {
            var ts = new List<double>();
            bool poly = rail.TryGetPolyline(out var pl, out var pars);
            if (poly) ts.AddRange(pars);
            else for (int k = 0; k <= 64; k++) ts.Add(rail.Domain.ParameterAt(k / 64.0));
            bool road = up.IsValid && !up.IsTiny();
            rail.PerpendicularFrameAt(rail.Domain.T0, out var start);
            if (road) start = RoadFrame(rail.PointAtStart, rail.TangentAtStart, up);
            var res = new List<Brep>();
            foreach (var shape in shapes)
            {
                var sections = new List<Curve>();
                var x = start.XAxis;
                for (int i = 0; i < ts.Count; i++)
                {
                    Vector3d tan = rail.TangentAt(ts[i]); double miter = 1; Vector3d turn = Vector3d.Zero;
                    if (poly && i > 0 && i < ts.Count - 1 || poly && rail.IsClosed && (i == 0 || i == ts.Count - 1))
                    {
                        int a = i == 0 ? pl.Count - 2 : i - 1, b = i == ts.Count - 1 ? 1 : i + 1;
                        var d0 = pl[i] - pl[a]; var d1 = pl[b] - pl[i]; d0.Unitize(); d1.Unitize();
                        tan = d0 + d1; tan.Unitize();
                        double c = Math.Max(0.05, d0 * tan); miter = 1 / c;
                        turn = d0 - d1; turn.Unitize();
                    }
                    Plane frame;
                    if (road) frame = RoadFrame(rail.PointAt(ts[i]), tan, up);
                    else { x = x - tan * (x * tan); x.Unitize(); frame = new Plane(rail.PointAt(ts[i]), x, Vector3d.CrossProduct(tan, x)); }
                    var sec = shape.DuplicateCurve();
                    sec.Transform(Transform.PlaneToPlane(start, frame));
                    if (miter > 1 && turn.IsValid && !turn.IsTiny()) sec.Transform(Transform.Scale(new Plane(frame.Origin, turn, tan), miter, 1, 1));
                    sections.Add(sec);
                }
                if (closed && !rail.IsClosed) sections.Add(sections[0].DuplicateCurve());
                res.AddRange(FromRows(Rows(sections)));
            }
            return res.ToArray();
        }

        static Plane RoadFrame(Point3d origin, Vector3d tangent, Vector3d up)
        {
            var x = Vector3d.CrossProduct(up, tangent);
            if (!x.Unitize()) { x = Vector3d.Zero; x.PerpendicularTo(tangent); }
            return new Plane(origin, x, Vector3d.CrossProduct(tangent, x));
        }


        /// <summary>Endpoints and midpoints of the naked edges, to tell which breps touch.</summary>
        static List<Point3d> NakedPoints(Brep b)
        {
            return b.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => e.PointAt(e.Domain.Mid)).ToList();
        }

        extension(Brep)
        {
            public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
            {
                var list = curves?.Where(c => c != null).ToList() ?? new List<Curve>();
                if (list.Count < 2) return new Brep[0];
                var rows = Rows(list);
                if (closed) rows.Add(rows[0]);
                return FromRows(rows);
            }

            public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
            {
                return Sweep1(rail, new List<Curve> { shape }, Vector3d.Unset, closed);
            }

            public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, Point3d startPoint, Point3d endPoint, SweepFrame frameType, Vector3d roadlikeNormal, bool closed, SweepBlend blendType, SweepMiter miterType, double tolerance, SweepRebuild rebuildType, int rebuildPointCount, double refitTolerance)
            {
                return Sweep1(rail, shapes.ToList(), frameType == SweepFrame.Roadlike ? roadlikeNormal : Vector3d.Unset, closed);
            }

            /// <summary>Two rails and a straight section: the ruled surface between the rails.</summary>
            public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, Curve shape, bool closed, double tolerance)
            {
                var rows = Rows(new List<Curve> { rail1, rail2 });
                return FromRows(rows);
            }

            /// <summary>One planar face per closed planar outer curve, with the curves inside it as holes.</summary>
            public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
            {
                var loops = inputLoops.Where(c => c != null && c.IsClosed && c.TryGetPlane(out _, Math.Max(tolerance, 1e-9))).ToList();
                var res = new List<Brep>();
                foreach (var outer in loops)
                {
                    outer.TryGetPlane(out var plane, Math.Max(tolerance, 1e-9));
                    var poly = GeometrySampling.Points(outer);
                    if (loops.Any(o => o != outer && GeometrySampling.InsidePolygon(outer.PointAtStart, GeometrySampling.Points(o), plane))) continue;
                    var holes = loops.Where(o => o != outer && GeometrySampling.InsidePolygon(o.PointAtStart, poly, plane));
                    var b = Brep.CreateTrimmedPlane(plane, new[] { outer }.Concat(holes));
                    if (b != null) res.Add(b);
                }
                return res.Count > 0 ? res.ToArray() : null;
            }

            public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) { return Brep.CreatePlanarBreps(new[] { inputLoop }, tolerance); }

            /// <summary>The bilinear surface through the corners (in order around).</summary>
            public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
            {
                var s = Grid(new List<Point3d[]> { new[] { corner1, corner2 }, new[] { corner4, corner3 } });
                return s == null ? null : Brep.CreateFromSurface(s);
            }

            /// <summary>Three corners: the bilinear surface with its fourth side collapsed onto the third corner.</summary>
            public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
            {
                return Brep.CreateFromCornerPoints(corner1, corner2, corner3, corner3, tolerance);
            }

            /// <summary>The face's closed surface split at the parameter and put together again from there: the same shape with its seam moved (domain starts at the parameter).</summary>
            public static Brep ChangeSeam(BrepFace face, int direction, double parameter, double tolerance)
            {
                var s = face.UnderlyingSurface();
                var dom = s.Domain(direction);
                if (!s.IsClosed(direction)) return null;
                if (parameter <= dom.Min || parameter >= dom.Max) return Brep.CreateFromSurface(s.Duplicate() as Surface);
                var parts = s.Split(direction, parameter);
                if (parts == null || parts.Length != 2) return null;
                NurbsSurface a = parts[0].ToNurbsSurface(), b = parts[1].ToNurbsSurface();
                if (a.IsRational || b.IsRational) { a.MakeRational(); b.MakeRational(); }
                int deg = a.Degree(direction);
                int na = direction == 0 ? a.Points.CountU : a.Points.CountV, nb = direction == 0 ? b.Points.CountU : b.Points.CountV;
                int other = direction == 0 ? a.Points.CountV : a.Points.CountU, n = na + nb - 1;
                var r = NurbsSurface.Create(3, a.IsRational, a.OrderU, a.OrderV, direction == 0 ? n : other, direction == 0 ? other : n);
                var ka = direction == 0 ? a.KnotsU : a.KnotsV; var kb = direction == 0 ? b.KnotsU : b.KnotsV;
                var kr = direction == 0 ? r.KnotsU : r.KnotsV; var ko = direction == 0 ? r.KnotsV : r.KnotsU; var kOther = direction == 0 ? a.KnotsV : a.KnotsU;
                double shift = dom.Length;
                var knots = kb.ToList().Concat(ka.Skip(deg).Select(k => k + shift)).ToList();
                for (int i = 0; i < kr.Count; i++) kr[i] = knots[i];
                for (int i = 0; i < ko.Count; i++) ko[i] = kOther[i];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < other; j++)
                    {
                        var src = i < nb ? b : a; int k = i < nb ? i : i - nb + 1;
                        var cp = direction == 0 ? src.Points.GetControlPoint(k, j) : src.Points.GetControlPoint(j, k);
                        if (direction == 0) r.Points.SetControlPoint(i, j, cp); else r.Points.SetControlPoint(j, i, cp);
                    }
                return Brep.CreateFromSurface(r);
            }

            /// <summary>Breps sharing naked edges (within the tolerance) are put into one brep (their faces appended, edges left unmerged).</summary>
            public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
            {
                var list = brepsToJoin.Where(b => b != null).ToList();
                var parent = Enumerable.Range(0, list.Count).ToArray();
                int Find(int x) { while (parent[x] != x) x = parent[x]; return x; }
                var pts = list.Select(NakedPoints).ToList();
                for (int i = 0; i < list.Count; i++)
                    for (int j = i + 1; j < list.Count; j++)
                        if (pts[i].Any(p => list[j].Edges.Any(e => e.Valence == EdgeAdjacency.Naked && e.ClosestPoint(p, out var t) && e.PointAt(t).DistanceTo(p) <= tolerance)))
                            parent[Find(j)] = Find(i);
                return Enumerable.Range(0, list.Count).GroupBy(Find).Select(g =>
                {
                    var b = list[g.First()].DuplicateBrep();
                    foreach (var k in g.Skip(1)) b.Append(list[k]);
                    return b;
                }).ToArray();
            }
        }

        /// <summary>The edge curves, and with a density of 0 or more that many interior isocurves per direction and face.</summary>
        public static Curve[] GetWireframe(this Brep brep, int density)
        {
            var res = brep.DuplicateEdgeCurves(false).ToList();
            if (density > 0)
                foreach (var f in brep.Faces)
                    for (int dir = 0; dir < 2; dir++)
                        for (int k = 1; k <= density; k++)
                        {
                            var iso = f.IsoCurve(dir, f.Domain(1 - dir).ParameterAt(k / (density + 1.0)));
                            if (iso != null) res.Add(iso);
                        }
            return res.ToArray();
        }
    }

    public static class RhinoCommonDraftingNurbsSurfaceExtensions
    {
        extension(NurbsSurface)
        {
            /// <summary>The surface with the points as its control points (v varying fastest), clamped uniform knots.</summary>
            public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree)
            {
                var p = points.ToList();
                if (p.Count != uCount * vCount) return null;
                uDegree = Math.Min(uDegree, uCount - 1); vDegree = Math.Min(vDegree, vCount - 1);
                var s = NurbsSurface.Create(3, false, uDegree + 1, vDegree + 1, uCount, vCount);
                for (int i = 0; i < s.KnotsU.Count; i++) s.KnotsU[i] = Math.Max(0, Math.Min(uCount - uDegree, i - uDegree + 1));
                for (int i = 0; i < s.KnotsV.Count; i++) s.KnotsV[i] = Math.Max(0, Math.Min(vCount - vDegree, i - vDegree + 1));
                for (int i = 0; i < uCount; i++)
                    for (int j = 0; j < vCount; j++) s.Points.SetPoint(i, j, p[i * vCount + j]);
                return s;
            }
        }
    }
}
