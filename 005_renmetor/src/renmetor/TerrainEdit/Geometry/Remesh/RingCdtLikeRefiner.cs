/*
 * Subdivides a ring mesh by splitting any topology edge longer than 1.6 times a target length at
 * its midpoint. The target grows smoothly with the edge midpoint's XY distance from the boundary
 * polyline, up to width. After each successful split, topology and edge count are re-read and the
 * scan restarts from edge 0. Up to three passes run, stopping early on a pass with no split, an
 * exhausted split budget or the face cap. Only the normal finish merges identical vertices and
 * culls unused ones.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Spatial;

namespace RenmeTor.TerrainEdit.Geometry.Remesh
{
    /// <summary>
    /// Refines a ring mesh by splitting long edges at their midpoints.
    /// The target edge length grows with the distance from the boundary polyline.
    /// </summary>
    internal static class RingCdtLikeRefiner
    {
        public static void RefineInPlace(Mesh ringMesh, List<Point2d> boundaryPolyline2d, double width,
            double tolerance, int maxFaces)
        {
            if (ringMesh == null || boundaryPolyline2d == null) return;
            if (ringMesh.Faces.Count <= 0) return;
            if (width <= tolerance) return;
            if (maxFaces > 0 && ringMesh.Faces.Count >= maxFaces) return;

            // A failed conversion is ignored and refinement works on whatever faces remain.
            try { ringMesh.Faces.ConvertQuadsToTriangles(); } catch { }

            // Example: width 6.4 and tolerance 0.001 give minEdgeTarget = 0.1 and maxEdgeTarget ≈
            // 0.533.
            double minEdgeTarget = Math.Max(tolerance * 10.0, width / 64.0);
            double maxEdgeTarget = Math.Max(minEdgeTarget * 2.0, width / 12.0);

            int hardMaxFaces = maxFaces > 0 ? maxFaces : int.MaxValue;
            // Same scheme as the band refiner but clamped to 500..6000 splits; the long arithmetic
            // avoids overflow when maxFaces <= 0.
            int budget = (int)Math.Min(6000L, Math.Max(500L, ((long)hardMaxFaces - ringMesh.Faces.Count) * 2));
            int splitsDone = 0;

            for (int pass = 0; pass < 3; pass++)
            {
                bool changedAny = false;

                var topo = ringMesh.TopologyEdges;
                int edgeCount = topo.Count;

                // 每轮开始时取一次边数，split 后再刷新
                for (int e = 0; e < edgeCount; e++)
                {
                    // These returns skip the vertex merge and cull at the end.
                    if (splitsDone >= budget) return;
                    if (ringMesh.Faces.Count >= hardMaxFaces) return;

                    Line edgeLine;
                    try { edgeLine = topo.EdgeLine(e); } catch { continue; }

                    double edgeLen = edgeLine.Length;
                    // The target is never below minEdgeTarget, so an edge within 1.2 times that
                    // value can never exceed 1.6 times the target. It is rejected before the
                    // distance query.
                    if (edgeLen <= minEdgeTarget * 1.2) continue;

                    var mid = edgeLine.PointAt(0.5);
                    var midXY = new Point2d(mid.X, mid.Y);

                    // Example: with width 6.4 and a midpoint 3.2 from the boundary, sNorm = 0.5
                    // and the target is about 0.317. Distances past width clamp to 1 and give
                    // maxEdgeTarget.
                    double d = Math.Sqrt(Distance2d.PointToPolylineSquared(midXY, boundaryPolyline2d));
                    double sNorm = d / width;
                    if (sNorm < 0.0) sNorm = 0.0;
                    if (sNorm > 1.0) sNorm = 1.0;

                    // 边缘靠得越近，越要更短的边
                    double edgeMaxTarget = Lerp(minEdgeTarget, maxEdgeTarget, Smoothstep(sNorm));

                    // Splitting needs the edge to exceed 1.6 times the local target, which leaves
                    // slack so freshly split halves are not split again right away.
                    if (edgeLen <= edgeMaxTarget * 1.6) continue;

                    // 这里 split 会改 TopologyEdges，所以每次 split 后必须立刻刷新
                    bool ok;
                    try { ok = topo.SplitEdge(e, 0.5); } catch { ok = false; }
                    if (ok)
                    {
                        splitsDone++;
                        changedAny = true;
                        topo = ringMesh.TopologyEdges;   // 立刻刷新，供后续枚举用
                        edgeCount = topo.Count;          // 顺手把计数也刷新
                        // Setting e to -1 makes the loop's increment restart the scan at 0 on the
                        // refreshed topology, because a split renumbers and adds edges.
                        e = -1;                          // 外层 loop 的 ++ 会把它变成 0，从头再扫
                        continue;                        // 立刻重扫，把“一次 split 引发的一串边长问题”一路刷掉
                    }
                }

                if (!changedAny) break;
            }

            try
            {
                // Merges vertices at identical positions, ignoring normals and other per-vertex
                // data, then drops unused vertices. Errors are swallowed.
                ringMesh.Vertices.CombineIdentical(true, true);
                ringMesh.Vertices.CullUnused();
            }
            catch { }
        }

        private static double Smoothstep(double s) //在边缘→中心之间做平滑插值。
        {
            return 3.0 * s * s - 2.0 * s * s * s;
        }

        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }
    }
}
