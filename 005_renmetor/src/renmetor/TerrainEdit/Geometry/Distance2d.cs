/*
 * Computes squared 2D distances from a point to a segment or to a chain of segments, so callers
 * compare against squared tolerances without square roots.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal static class Distance2d
    {
        /// <summary>
        /// Treats the list as an open chain of consecutive segments, so a closed loop is fully
        /// covered only if its last point repeats its first. Fewer than two points give positive
        /// infinity.
        /// </summary>
        public static double PointToPolylineSquared(Point2d p, List<Point2d> polyline)
        {
            if (polyline == null || polyline.Count < 2) return double.PositiveInfinity;

            double best = double.PositiveInfinity;
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                var a = polyline[i];
                var b = polyline[i + 1];
                var d2 = PointToSegmentSquared(p, a, b);
                if (d2 < best) best = d2;
            }

            return best;
        }

        public static double PointToSegmentSquared(Point2d p, Point2d a, Point2d b)
        {
            var abx = b.X - a.X;
            var aby = b.Y - a.Y;
            var apx = p.X - a.X;
            var apy = p.Y - a.Y;

            var abLen2 = abx * abx + aby * aby;
            if (abLen2 <= 1e-20)
            {
                var dx = p.X - a.X;
                var dy = p.Y - a.Y;
                return dx * dx + dy * dy;
            }

            // t is the projection of p onto ab as a fraction of its length, clamped to the
            // segment. For a=(0,0), b=(2,0), p=(3,1): t=1.5 clamps to 1, the nearest point is
            // (2,0), and the result is 2.
            var t = (apx * abx + apy * aby) / abLen2;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            var qx = a.X + abx * t;
            var qy = a.Y + aby * t;
            var dx2 = p.X - qx;
            var dy2 = p.Y - qy;
            return dx2 * dx2 + dy2 * dy2;
        }
    }
}
