// Part of the Rhino stand-in: Rhino's planar curve union, computed with Clipper2 on the outlines sampled at the document's tolerance.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public static class RhinoCommonCoreCurveUnionExtensions
    {
        extension(Curve)
        {
            /// <summary>The union of closed planar curves (Clipper2 on the sampled outlines in the first curve's plane); the outlines of the result.</summary>
            public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
            {
                var list = curves?.Where(c => c != null && c.IsClosed).ToList() ?? new List<Curve>();
                if (list.Count == 0) return new Curve[0];
                if (!list[0].TryGetPlane(out var plane, Math.Max(tolerance, 1e-9)))
                {
                    var nrm = GeometrySampling.PolygonArea(GeometrySampling.Points(list[0]), out var c0);
                    plane = new Plane(c0, nrm);
                }
                var paths = new PathsD();
                foreach (var c in list)
                {
                    var path = new PathD();
                    foreach (var p in GeometrySampling.Points(c)) { plane.ClosestParameter(p, out var x, out var y); path.Add(new PointD(x, y)); }
                    paths.Add(path);
                }
                int precision = Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tolerance, 1e-8)))));
                var union = Clipper.Union(paths, new PathsD(), FillRule.NonZero, precision);
                return union.Select(u =>
                {
                    var pts = u.Select(p => plane.PointAt(p.x, p.y)).ToList();
                    pts.Add(pts[0]);
                    return (Curve)new PolylineCurve(pts);
                }).ToArray();
            }
        }
    }
}
