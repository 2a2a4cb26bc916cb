/*
 * Helpers that find the plane of a curve and flatten a curve onto world XY. WorkPlaneContext uses
 * both to set up its local frame.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal static class WorkPlaneHelper
    {
        public static bool TryGetWorkPlane(Curve curve, double tolerance, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (curve == null) return false;

            // 直接拿曲线自身的平面（对 PolylineCurve/Circle 等可用）
            if (curve.TryGetPlane(out plane))
                return plane.IsValid;

            // 回退：对曲线采样点拟合平面（不依赖 NurbsCurve 封装细节）
            var pts = new List<Point3d>(64);
            try
            {
                // The 48 samples with k = i / 47 run from the domain start to its end inclusive.
                // The plane fitted to them is accepted only if its normal is not tiny at the given
                // tolerance.
                var sample = 48;
                var t0 = curve.Domain.T0;
                var t1 = curve.Domain.T1;
                for (var i = 0; i < sample; i++)
                {
                    var k = (double)i / (sample - 1);
                    var t = t0 + (t1 - t0) * k;
                    pts.Add(curve.PointAt(t));
                }
            }
            catch
            {
                return false;
            }

            if (pts.Count < 3) return false;
            var fit = Plane.FitPlaneToPoints(pts, out plane);
            if (fit != PlaneFitResult.Success || !plane.IsValid) return false;

            return !plane.ZAxis.IsTiny(tolerance);
        }

        /// <summary>
        /// Returns a copy projected to Z = 0. An open result gets one MakeClosed attempt and is
        /// returned whether or not that succeeds, so callers must check IsClosed.
        /// </summary>
        public static Curve CreateCurveOnWorldXY(Curve input, double tolerance)
        {
            if (input == null) return null;

            var dup = input.DuplicateCurve();
            if (dup == null) return null;

            // planar projection to world XY
            dup.Transform(Transform.PlanarProjection(Plane.WorldXY));

            if (dup.IsClosed && dup.IsValid)
                return dup;

            // Try to force closed
            if (!dup.IsClosed)
                dup.MakeClosed(tolerance);

            return dup;
        }
    }
}
