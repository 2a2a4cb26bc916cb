// Part of the Rhino stand-in (RhinoCommon): Surface, NurbsSurface, NurbsCurve, Plane, Hatch, TextEntity and SubD members Rhino3dm lacks.
// SubD.ToBrep is a plain stand-in: it uses the control net (SubD.CreateFromMesh: Mesh/SubDFromMesh.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rhino.Geometry;

public static class SurfaceStandInMembers
{
    extension(Surface)
    {
        /// <summary>Exact: the profile's NURBS control net doubled along the direction.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            var nc = profile?.ToNurbsCurve(); if (nc == null || !direction.IsValid || direction.IsZero) return null;
            int n = nc.Points.Count;
            var s = NurbsSurface.Create(3, nc.IsRational, nc.Order, 2, n, 2);
            for (int i = 0; i < nc.Knots.Count; i++) s.KnotsU[i] = nc.Knots[i];
            s.KnotsV[0] = 0; s.KnotsV[1] = direction.Length;
            for (int i = 0; i < n; i++)
            {
                var cp = nc.Points[i]; var p = cp.Location; double w = cp.Weight;
                s.Points.SetPoint(i, 0, p, w); s.Points.SetPoint(i, 1, p + direction, w);
            }
            return s;
        }
    }

    public static bool ClosestPoint(this Surface surface, Point3d testPoint, out double u, out double v) => StandInGeo.SurfaceClosest(surface, testPoint, out u, out v);

    extension(NurbsSurface)
    {
        /// <summary>Surface whose control net is the point grid (index u * vCount + v).</summary>
        public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree)
        {
            var p = points.ToList(); if (p.Count < uCount * vCount || uCount < 2 || vCount < 2) return null;
            var rows = Enumerable.Range(0, vCount).Select(j => Enumerable.Range(0, uCount).Select(i => p[i * vCount + j]).ToList()).ToList();
            return StandInGeo.Grid(rows, uDegree, vDegree);
        }
    }

    extension(NurbsCurve)
    {
        /// <summary>Helix/spiral sampled within 0.001 of the exact one (degree 1).</summary>
        public static NurbsCurve CreateSpiral(Point3d axisStart, Vector3d axisDir, Point3d radiusPoint, double pitch, double turnCount, double radius0, double radius1)
        {
            if (!axisDir.IsValid || axisDir.IsZero || turnCount <= 0) return null;
            var z = axisDir; z.Unitize();
            var axis = new Line(axisStart, axisStart + z);
            var x = radiusPoint - axis.ClosestPoint(radiusPoint, false); if (x.Length < 1e-12) x = new Plane(axisStart, z).XAxis; x.Unitize();
            var y = Vector3d.CrossProduct(z, x); double rmax = Math.Max(Math.Abs(radius0), Math.Abs(radius1));
            int perTurn = Math.Max(8, (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - StandInGeo.Tol / Math.Max(rmax, StandInGeo.Tol)))));
            int n = Math.Max(2, (int)Math.Ceiling(perTurn * turnCount)); var pts = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                double f = (double)i / n, a = 2 * Math.PI * turnCount * f, r = radius0 + (radius1 - radius0) * f;
                pts.Add(axisStart + z * (pitch * turnCount * f) + x * (r * Math.Cos(a)) + y * (r * Math.Sin(a)));
            }
            return new Polyline(pts).ToNurbsCurve();
        }
    }

    extension(Plane)
    {
        /// <summary>Least-squares plane (centroid and smallest principal axis).</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var p = points.ToList(); plane = Plane.Unset;
            if (p.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z));
            var m = new double[3, 3];
            foreach (var q in p) { var d = new[] { q.X - c.X, q.Y - c.Y, q.Z - c.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            var ev = Jacobi(m, out double[] val);
            int k = val[0] <= val[1] && val[0] <= val[2] ? 0 : val[1] <= val[2] ? 1 : 2;
            var sorted = val.OrderBy(v => v).ToArray();
            plane = new Plane(c, new Vector3d(ev[0, k], ev[1, k], ev[2, k]));
            if (sorted[1] <= 1e-20 * Math.Max(1, sorted[2])) return PlaneFitResult.Inconclusive;
            return PlaneFitResult.Success;
        }
    }

    static double[,] Jacobi(double[,] a, out double[] val)
    {
        var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]); if (off < 1e-30) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double th = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]), c = Math.Cos(th), s = Math.Sin(th);
                    for (int k = 0; k < 3; k++) { double akp = a[k, p], akq = a[k, q]; a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq; }
                    for (int k = 0; k < 3; k++) { double apk = a[p, k], aqk = a[q, k]; a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk; }
                    for (int k = 0; k < 3; k++) { double vkp = v[k, p], vkq = v[k, q]; v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq; }
                }
        }
        val = new[] { a[0, 0], a[1, 1], a[2, 2] }; return v;
    }

    extension(Hatch)
    {
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            var breps = Brep.CreatePlanarBreps(curves, tolerance); if (breps == null) return new Hatch[0];
            var r = new List<Hatch>();
            foreach (var b in breps)
            {
                var f = b.Faces[0]; if (!f.TryGetPlane(out Plane pl, StandInGeo.T(tolerance))) continue;
                var outer = f.OuterLoop.To3dCurve(); var inner = f.Loops.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => l.To3dCurve()).ToList();
                var toPlane = Transform.PlaneToPlane(pl, Plane.WorldXY);   // Rhino3dm's Hatch.Create takes the loops in plane coordinates
                outer.Transform(toPlane); foreach (var c in inner) c.Transform(toPlane);
                var h = Hatch.Create(pl, outer, inner, hatchPatternIndex, rotationRadians, scale); if (h != null) r.Add(h);
            }
            return r.ToArray();
        }
    }

    static readonly ConditionalWeakTable<TextEntity, StrongBox<int>> s_fontIndex = new ConditionalWeakTable<TextEntity, StrongBox<int>>();

    extension(TextEntity text)
    {
        /// <summary>Index into the document's font table (kept beside the entity).</summary>
        public int FontIndex
        {
            // In this stub the index is kept only in a side table keyed by this entity object, so
            // it reads 0 until set and a copied or reloaded entity starts again at 0, whereas
            // Rhino's TextEntity carries its font index in the annotation itself.
            get => s_fontIndex.TryGetValue(text, out var b) ? b.Value : 0;
            set => s_fontIndex.GetValue(text, _ => new StrongBox<int>()).Value = value;
        }
    }

    // Stand-in: plain - the SubD's control net as a brep (no limit surface).
    public static Brep ToBrep(this SubD subd)
    {
        var m = Mesh.CreateFromSubDControlNet(subd); return m == null ? null : Brep.CreateFromMesh(m, true);
    }
}
