/*
 * Rebuilds a ring-shaped mesh as one triangle strip between its two longest naked-edge loops. The
 * loops become point lists without a closing duplicate, and the one with the larger absolute XY
 * area is taken as outer. The inner loop is reversed when needed so both run the same way.
 * TryStitch aligns the two start points, puts both loops on a normalized arc-length scale and
 * walks them together, adding one triangle per advanced segment. The result is then welded,
 * culled, given normals and compacted.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry.Remesh
{
    internal static class RingMeshStripTriangulator
    {
        /// <summary>
        /// Returns false, with rebuilt left null, when the mesh is null or invalid or its naked
        /// edges cannot be read. It also does so when fewer than two usable loops exist or
        /// stitching adds no face. Loops beyond the two longest are ignored.
        /// </summary>
        public static bool TryRebuildFromNakedEdgeLoops(Mesh ringMesh, double tolerance, out Mesh rebuilt)
        {
            rebuilt = null;
            if (ringMesh == null || !ringMesh.IsValid)
                return false;

            Polyline[] loops;
            try { loops = ringMesh.GetNakedEdges() ?? Array.Empty<Polyline>(); }
            catch { return false; }

            if (loops.Length < 2)
                return false;

            if (!TryPickTwoLoops(loops, tolerance, out var loopA, out var loopB))
                return false;

            // 判定外环/内环：面积较大者为外环
            double areaA = Math.Abs(SignedArea2d(loopA));
            double areaB = Math.Abs(SignedArea2d(loopB));

            var outer = areaA >= areaB ? loopA : loopB;
            var inner = areaA >= areaB ? loopB : loopA;

            // 统一朝向（方向相同即可）
            bool outerCcw = SignedArea2d(outer) > 0.0;
            bool innerCcw = SignedArea2d(inner) > 0.0;
            // Only the relative direction matters to the stitch, so the inner loop is flipped to
            // match the outer one.
            if (outerCcw != innerCcw)
                inner.Reverse();

            if (!TryStitch(inner, outer, tolerance, out rebuilt))
                return false;

            // Merges identical vertices, drops unused ones, computes normals and compacts, in that
            // order; exceptions from these calls propagate.
            rebuilt.Vertices.CombineIdentical(true, true);
            rebuilt.Vertices.CullUnused();
            rebuilt.Normals.ComputeNormals();
            rebuilt.Compact();

            return rebuilt.Faces.Count > 0;
        }

        private static bool TryPickTwoLoops(Polyline[] loops, double tolerance,
            out List<Point3d> loopA, out List<Point3d> loopB)
        {
            loopA = null;
            loopB = null;

            // Keeps the two longest loops by polyline length. Example: lengths 10, 30, 20 end with
            // idx1 on the 30 loop and idx2 on the 20 loop.
            double bestLength1 = -1.0;
            double bestLength2 = -1.0;
            int idx1 = -1;
            int idx2 = -1;

            for (int i = 0; i < loops.Length; i++)
            {
                var polyline = loops[i];
                // A closed loop needs at least 4 points (3 distinct plus the repeat), so shorter
                // polylines are skipped.
                if (!polyline.IsValid || polyline.Count < 4) continue;

                double len;
                try { len = polyline.Length; } catch { continue; }

                if (len > bestLength1)
                {
                    bestLength2 = bestLength1;
                    idx2 = idx1;
                    bestLength1 = len;
                    idx1 = i;
                }
                else if (len > bestLength2)
                {
                    bestLength2 = len;
                    idx2 = i;
                }
            }

            if (idx1 < 0 || idx2 < 0)
                return false;

            loopA = ToLoopPoints(loops[idx1], tolerance);
            loopB = ToLoopPoints(loops[idx2], tolerance);
            // Both loops need at least three points after dropping the closing duplicate.
            return loopA.Count >= 3 && loopB.Count >= 3;
        }

        private static List<Point3d> ToLoopPoints(Polyline polyline, double tolerance)
        {
            int count = polyline.Count;
            // The last point is dropped when it lies within tolerance of the first, so each vertex
            // appears once.
            bool closed = polyline[0].DistanceTo(polyline[count - 1]) <= tolerance;
            int take = closed ? count - 1 : count;
            var list = new List<Point3d>(take);
            for (int i = 0; i < take; i++) list.Add(polyline[i]);
            return list;
        }

        private static double SignedArea2d(List<Point3d> loop)
        {
            if (loop == null || loop.Count < 3) return 0.0;
            // Shoelace sum in XY, positive for counterclockwise order. Example: (0,0), (1,0),
            // (1,1), (0,1) gives 0.5 * 2 = 1.
            double area = 0.0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var p0 = loop[i];
                var p1 = loop[(i + 1) % n];
                area += (p0.X * p1.Y - p1.X * p0.Y);
            }
            return area * 0.5;
        }

        private static bool TryStitch(List<Point3d> inner, List<Point3d> outer, double tolerance, out Mesh mesh)
        {
            mesh = null;
            if (inner == null || outer == null || inner.Count < 3 || outer.Count < 3) return false;

            int innerCount = inner.Count;
            int outerCount = outer.Count;

            // 选旋转起点：选 min X（稳定对齐）
            int innerStart = FindMinXIndex(inner);
            // The inner loop starts at its lowest-X point and the outer loop at its point nearest
            // that in XY, so the strip begins with a short rung between the loops.
            int outerStart = FindClosestIndex(outer, inner[innerStart]);

            var i0 = Rotate(inner, innerStart);
            var o0 = Rotate(outer, outerStart);

            // 建累积弧长（归一化）
            double[] innerCum = BuildNormalizedArc(i0);
            // Each array has count + 1 entries, from 0 up to 1 at the return to the start, because
            // the closing segment is included.
            double[] outerCum = BuildNormalizedArc(o0);

            mesh = new Mesh();

            // Inner vertices occupy indices 0..innerCount-1 and outer vertices follow from
            // outerBase, so face indices are offsets into the two rotated lists.
            const int innerBase = 0;
            for (int i = 0; i < innerCount; i++) mesh.Vertices.Add(i0[i]);
            int outerBase = mesh.Vertices.Count;
            for (int i = 0; i < outerCount; i++) mesh.Vertices.Add(o0[i]);

            int ii = 0, oo = 0;
            // Each step advances whichever loop's current segment ends earlier on the 0..1 scale.
            // An inner step adds (iCur, oCur, iNext) and an outer step adds (oCur, oNext, iCur),
            // and the modulo wrap closes the strip onto vertex 0. Example: 4 inner and 8 outer
            // points give 12 triangles.
            while (ii < innerCount || oo < outerCount)
            {
                int iCur = ii % innerCount;
                int iNext = (ii + 1) % innerCount;
                int oCur = oo % outerCount;
                int oNext = (oo + 1) % outerCount;

                double innerPhase = ii < innerCount ? innerCum[ii + 1] : double.PositiveInfinity;
                double outerPhase = oo < outerCount ? outerCum[oo + 1] : double.PositiveInfinity;

                // Ties go to the inner loop. Once a loop has used all its segments its phase is
                // infinite, so only the other loop advances.
                if (innerPhase <= outerPhase && ii < innerCount)
                {
                    // 推进 inner：三角形 (inner, outer, inner-next)
                    mesh.Faces.AddFace(innerBase + iCur, outerBase + oCur, innerBase + iNext);
                    ii++;
                }
                else if (oo < outerCount)
                {
                    mesh.Faces.AddFace(outerBase + oCur, outerBase + oNext, innerBase + iCur);
                    oo++;
                }
                else
                {
                    break;
                }

                if (mesh.Faces.Count > (innerCount + outerCount) * 4)
                    break;
            }

            return mesh.Faces.Count > 0;
        }

        private static int FindMinXIndex(List<Point3d> pts)
        {
            // The lowest X wins, with lower Y breaking ties; the first such point is kept.
            int best = 0;
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].X < pts[best].X || (pts[i].X == pts[best].X && pts[i].Y < pts[best].Y))
                    best = i;
            return best;
        }

        private static int FindClosestIndex(List<Point3d> pts, Point3d p)
        {
            int best = 0;
            double bestDist = double.PositiveInfinity;
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].X - p.X;
                double dy = pts[i].Y - p.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 < bestDist) { bestDist = d2; best = i; }
            }
            return best;
        }

        private static List<Point3d> Rotate(List<Point3d> pts, int start)
        {
            int n = pts.Count;
            var res = new List<Point3d>(n);
            for (int i = 0; i < n; i++) res.Add(pts[(start + i) % n]);
            return res;
        }

        private static double[] BuildNormalizedArc(List<Point3d> pts)
        {
            int n = pts.Count;
            // Computes cumulative segment lengths with wrap-around, later divided by the total so
            // that cum[n] = 1.
            var cum = new double[n + 1]; cum[0] = 0.0;
            double total = 0.0;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                double d = a.DistanceTo(b);
                total += d;
                cum[i + 1] = total;
            }
            // A loop of zero total length gets evenly spaced phases i / n instead of dividing by
            // zero.
            if (total <= 1e-20)
            {
                for (int i = 0; i <= n; i++) cum[i] = (double)i / n;
                return cum;
            }
            for (int i = 0; i <= n; i++) cum[i] = cum[i] / total;
            return cum;
        }
    }
}
