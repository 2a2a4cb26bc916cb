/*
 * Decides whether a point is inside a closed 2D loop by winding number. A point found exactly on
 * an edge counts as inside.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Predicates;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal static class PointInPolygon2d
    {
        // Winding number + boundary treated as inside
        public static bool Contains(List<Point2d> closedPolyline, Point2d p, double tolerance)
        {
            // Needs first == last and at least four points, that is a triangle plus its closing
            // copy. Anything shorter is reported as outside.
            if (closedPolyline == null || closedPolyline.Count < 4) return false;

            // boundary => inside
            // closedPolyline already has first==last
            var wn = 0;
            for (var i = 0; i < closedPolyline.Count - 1; i++)
            {
                var a = closedPolyline[i];
                var b = closedPolyline[i + 1];

                var o = RobustPredicates2d.Orient2d(a, b, p);
                // The boundary check runs only when the orientation is exactly zero. A point just
                // off an edge, within tolerance but not collinear, is classified by the winding
                // count instead.
                if (o == 0.0)
                {
                    // 精确在线上
                    if (IsOnSegment(a, b, p, tolerance))
                        return true;
                }

                // Half-open rule: an edge counts when it crosses p's Y going up with p on its
                // positive side, or going down with p on its negative side. A vertex level with p
                // is therefore not counted twice.
                if (a.Y <= p.Y)
                {
                    if (b.Y > p.Y && o > 0) wn++;
                }
                else
                {
                    if (b.Y <= p.Y && o < 0) wn--;
                }
            }

            return wn != 0;
        }

        private static bool IsOnSegment(Point2d a, Point2d b, Point2d p, double tolerance)
        {
            // orient==0 已经做过共线判定，这里只需 AABB 过滤
            var minX = Math.Min(a.X, b.X) - tolerance;
            var maxX = Math.Max(a.X, b.X) + tolerance;
            var minY = Math.Min(a.Y, b.Y) - tolerance;
            var maxY = Math.Max(a.Y, b.Y) + tolerance;

            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            return true;
        }
    }
}
