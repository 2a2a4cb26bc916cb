/*
 * Turns a closed curve lying in the XY plane into a list of 2D points whose last point repeats the
 * first, dropping Z. The loop routines that take this list expect that closing copy.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal static class CurvePolyline2d
    {
        public static bool TryCreate(
            Rhino.Geometry.Curve curve2d,
            double tolerance,
            double maxAngleStepDegrees,
            double maxSegmentLength,
            out List<Point2d> polyline2d)
        {
            polyline2d = new List<Point2d>();
            if (curve2d == null || !curve2d.IsValid) return false;

            // The angle step is floored at 0.1 degrees before it is converted to radians, so zero
            // or negative input still gives a usable limit.
            var maxAngle = RhinoMath.ToRadians(Math.Max(0.1, maxAngleStepDegrees));

            // Example: tolerance 0.01 and maxSegmentLength 2 give minEdge max(0.1, 0.04) = 0.1 and
            // maxEdge 2, and maxEdge never falls below minEdge.
            var minEdge = Math.Max(tolerance * 10.0, maxSegmentLength / 50.0);
            var maxEdge = Math.Max(minEdge, maxSegmentLength);

            Polyline polyline;
            try
            {
                if (!curve2d.TryGetPolyline(out polyline))
                {
                    var converted = curve2d.ToPolyline(tolerance, maxAngle, minEdge, maxEdge);
                    if (converted == null || !converted.TryGetPolyline(out polyline))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            if (!polyline.IsValid || polyline.Count < 3)
                return false;

            // Polyline.TryGetPolyline 通常是闭合的（首尾重复），我们可以直接转 2D
            var count = polyline.Count;
            // A repeated end point is dropped here, so at least three distinct vertices must
            // remain. The closing copy is added back below.
            var hasDuplicateClosedEnd = polyline[0].DistanceTo(polyline[count - 1]) <= tolerance;
            var usableCount = hasDuplicateClosedEnd ? count - 1 : count;
            if (usableCount < 3) return false;

            for (int i = 0; i < usableCount; i++)
                polyline2d.Add(new Point2d(polyline[i].X, polyline[i].Y));

            // 确保首尾闭合（方便后续环处理）
            if (polyline2d[0].DistanceTo(polyline2d[polyline2d.Count - 1]) > tolerance)
                polyline2d.Add(polyline2d[0]);

            // Four points is a triangle plus its closing copy. When this returns false, the list
            // may already hold points.
            return polyline2d.Count >= 4;
        }
    }
}
