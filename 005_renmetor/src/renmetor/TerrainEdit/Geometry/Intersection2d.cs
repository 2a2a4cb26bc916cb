/*
 * Segment tests in 2D with a tolerance: whether a point lies on a segment, and whether two
 * segments cross at one interior point. Both first reject with bounding boxes grown by the
 * tolerance. They then use squared distances, or the sign tests of RobustPredicates2d.Orient2d
 * followed by a cross-product solve. The private helpers give the 2D cross product, the squared
 * point distance and the squared point-to-segment distance.
 */
using System;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Predicates;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal static class Intersection2d
    {
        /// <summary>
        /// True when p is within tolerance of the closest point of segment ab. With a=(0,0),
        /// b=(10,0) and tolerance 0.1, p=(5,0.05) passes, while p=(10.2,0) is rejected already by
        /// the box.
        /// </summary>
        public static bool IsPointOnSegment(Point2d a, Point2d b, Point2d p, double tolerance)
        {
            // AABB rejection for robustness
            var minX = Math.Min(a.X, b.X) - tolerance;
            var minY = Math.Min(a.Y, b.Y) - tolerance;
            var maxX = Math.Max(a.X, b.X) + tolerance;
            var maxY = Math.Max(a.Y, b.Y) + tolerance;
            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            var tol2 = tolerance * tolerance;
            var dist2 = DistancePointToSegmentSquared(p, a, b);
            return dist2 <= tol2;
        }

        /// <summary>
        /// Succeeds only when pq and ab cross strictly: each segment's endpoints must lie on
        /// opposite sides of the other's line. Touching, collinear overlap and shared endpoints all
        /// return false.
        /// </summary>
        public static bool TryProperIntersectionExcludingEndpoints(
            Point2d p,
            Point2d q,
            Point2d a,
            Point2d b,
            double tolerance,
            out Point2d hit)
        {
            hit = Point2d.Origin;

            // AABB rejection
            var minX0 = Math.Min(p.X, q.X) - tolerance;
            var minY0 = Math.Min(p.Y, q.Y) - tolerance;
            var maxX0 = Math.Max(p.X, q.X) + tolerance;
            var maxY0 = Math.Max(p.Y, q.Y) + tolerance;

            var minX1 = Math.Min(a.X, b.X) - tolerance;
            var minY1 = Math.Min(a.Y, b.Y) - tolerance;
            var maxX1 = Math.Max(a.X, b.X) + tolerance;
            var maxY1 = Math.Max(a.Y, b.Y) + tolerance;

            if (maxX0 < minX1 || maxX1 < minX0 || maxY0 < minY1 || maxY1 < minY0)
                return false;

            var o1 = RobustPredicates2d.Orient2d(p, q, a);
            var o2 = RobustPredicates2d.Orient2d(p, q, b);
            var o3 = RobustPredicates2d.Orient2d(a, b, p);
            var o4 = RobustPredicates2d.Orient2d(a, b, q);

            var properInt = ((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) &&
                            ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0));
            if (!properInt) return false;

            // Compute intersection point (segment-segment)
            var r0 = q.X - p.X;
            var r1 = q.Y - p.Y;
            var s0 = b.X - a.X;
            var s1 = b.Y - a.Y;

            var denom = Cross(r0, r1, s0, s1);
            if (Math.Abs(denom) <= 1e-20) return false; // parallel

            var qp_x = a.X - p.X;
            var qp_y = a.Y - p.Y;
            // Solving p + t·r = a + u·s for t gives t = cross(a − p, s) / cross(r, s), and the hit
            // point is p + t·r.
            var t = Cross(qp_x, qp_y, s0, s1) / denom;

            var hx = p.X + r0 * t;
            var hy = p.Y + r1 * t;

            hit = new Point2d(hx, hy);

            // exclude endpoints near intersection
            var endTol2 = tolerance * tolerance;
            // A crossing within tolerance of a or b counts as an endpoint contact and is rejected.
            // On this path hit still holds the computed point, even though the result is false.
            if (DistanceSquared(hit, a) <= endTol2 || DistanceSquared(hit, b) <= endTol2)
                return false;

            return true;
        }

        private static double Cross(double ax, double ay, double bx, double by)
        {
            return ax * by - ay * bx;
        }

        private static double DistanceSquared(Point2d a, Point2d b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        private static double DistancePointToSegmentSquared(Point2d p, Point2d a, Point2d b)
        {
            var vx = b.X - a.X;
            var vy = b.Y - a.Y;
            var wx = p.X - a.X;
            var wy = p.Y - a.Y;

            var c1 = vx * vx + vy * vy; // len^2
            if (c1 <= 1e-20)
                return DistanceSquared(p, a);

            var t = (wx * vx + wy * vy) / c1;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            var proj0 = a.X + vx * t;
            var proj1 = a.Y + vy * t;
            var dx = p.X - proj0;
            var dy = p.Y - proj1;
            return dx * dx + dy * dy;
        }
    }
}
