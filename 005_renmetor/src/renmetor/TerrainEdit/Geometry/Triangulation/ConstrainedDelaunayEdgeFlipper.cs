/*
 * Improves a triangulated mesh in place by flipping edges toward the Delaunay condition, judged in
 * the XY projection, while keeping edges that follow given 2D constraint loops. First it builds a
 * set of protected topology edges. It then scans topology edges repeatedly and flips any
 * swappable, unprotected edge whose two triangles fail the in-circle test. After each flip the
 * edge list is re-read and the scan starts again. The work is bounded by maxIterations passes and
 * maxFlips flips in total. Private helpers supply the order-free edge key and the four points
 * around an edge.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Predicates;

namespace RenmeTor.TerrainEdit.Geometry.Triangulation
{
    internal static class ConstrainedDelaunayEdgeFlipper
    {
        /// <summary>
        /// Overload without constraint loops, so any swappable edge shared by two triangles may be
        /// flipped.
        /// </summary>
        public static void ImproveTriangleQualityInPlace(
            Mesh mesh,
            int maxIterations,
            int maxFlips,
            double tolerance)
        {
            ImproveTriangleQualityInPlace(mesh, maxIterations, maxFlips, tolerance, Array.Empty<List<Point2d>>());
        }

        public static void ImproveTriangleQualityInPlace(
            Mesh mesh,
            int maxIterations,
            int maxFlips,
            double tolerance,
            IReadOnlyList<List<Point2d>> constraintLoops2d)
        {
            // An invalid mesh or a zero or negative limit returns with the mesh unchanged.
            if (mesh == null || !mesh.IsValid) return;
            if (maxIterations <= 0 || maxFlips <= 0) return;

            // Protected edges are found once, before any flip, as pairs of topology vertex
            // indices.
            var constraintEdges = BuildConstraintTopoEdgeKeySet(mesh, constraintLoops2d, tolerance);
            var flips = 0;
            for (var iter = 0; iter < maxIterations; iter++)
            {
                var flippedThisIter = false;

                var topoEdges = mesh.TopologyEdges;
                var edgeCount = topoEdges.Count;
                for (var e = 0; e < edgeCount; e++)
                {
                    // Reaching maxFlips returns at once, so the normal recomputation and
                    // compaction at the end are skipped on that path.
                    if (flips >= maxFlips) return;

                    int[] faces;
                    try
                    {
                        faces = topoEdges.GetConnectedFaces(e);
                    }
                    catch
                    {
                        continue;
                    }

                    // Only edges shared by exactly two faces can be flipped, so boundary and
                    // non-manifold edges are skipped.
                    if (faces == null || faces.Length != 2) continue;
                    if (!topoEdges.IsSwappableEdge(e)) continue;

                    if (constraintEdges != null && constraintEdges.Count > 0)
                    {
                        int v0, v1;
                        try
                        {
                            var verts = topoEdges.GetTopologyVertices(e);
                            v0 = verts.I;
                            v1 = verts.J;
                        }
                        catch
                        {
                            continue;
                        }

                        // An edge in the protected set is never swapped, which keeps the
                        // constraint loop outlines in the mesh.
                        if (v0 >= 0 && v1 >= 0)
                        {
                            var key = TopoEdgeKey(v0, v1);
                            if (constraintEdges.Contains(key))
                                continue;
                        }
                    }

                    if (!TryGetEdgeFlipQuad(mesh, e, faces[0], faces[1], out var p, out var q, out var a, out var b))
                        continue;

                    // Orientation must be consistent (non-zero) for incircle predicate.
                    var orientation = RobustPredicates2d.Orient2d(p, a, q);
                    if (orientation == 0.0) continue;

                    var inCircle = RobustPredicates2d.InCircle(p, a, q, b);
                    // Flips only when InCircle has the same sign as the orientation of p, a, q.
                    // This allows for either winding of that triangle. An exact zero, four
                    // cocircular points, is never flipped.
                    if (orientation > 0 ? inCircle <= 0.0 : inCircle >= 0.0)
                        continue;

                    bool swapped;
                    try
                    {
                        swapped = topoEdges.SwapEdge(e);
                    }
                    catch
                    {
                        swapped = false;
                    }

                    // After a swap the edge list is re-read and e = -1 plus the loop's e++
                    // restarts at edge 0, so no edge index or face list from before the swap is
                    // used.
                    if (swapped)
                    {
                        flips++;
                        flippedThisIter = true;

                        // Topology changed, restart scanning this iteration.
                        topoEdges = mesh.TopologyEdges;
                        edgeCount = topoEdges.Count;
                        e = -1;
                        continue;
                    }
                }

                // A full pass with no flip would repeat unchanged, so the remaining passes are
                // skipped.
                if (!flippedThisIter)
                    break;
            }

            // After flipping, normals are recomputed and the mesh is compacted. Any exception here
            // is swallowed.
            try
            {
                mesh.Normals.ComputeNormals();
                mesh.Compact();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// An edge is protected when both endpoints and its midpoint all lie within distTol of one
        /// and the same loop, measured as squared distance to that loop's segments.
        /// </summary>
        private static HashSet<long> BuildConstraintTopoEdgeKeySet(
            Mesh mesh,
            IReadOnlyList<List<Point2d>> loops2d,
            double tolerance)
        {
            if (mesh == null || loops2d == null || loops2d.Count == 0)
                return new HashSet<long>();

            // Use a small tolerance to guard against float drift.
            var distTol = Math.Max(tolerance * 2.5, tolerance);
            // For a positive tolerance, distTol is 2.5 times it. For example, 0.01 gives distTol
            // 0.025 and distTol2 0.000625.
            var distTol2 = distTol * distTol;

            // Precompute loop bounds (2D in XY, treating Z as 0)
            var minX = new double[loops2d.Count];
            var minY = new double[loops2d.Count];
            var maxX = new double[loops2d.Count];
            var maxY = new double[loops2d.Count];
            for (var i = 0; i < loops2d.Count; i++)
            {
                var loop = loops2d[i];
                if (loop == null || loop.Count < 2)
                {
                    // A null or too-short loop gets an inverted box (min 1, max 0). Every midpoint
                    // falls outside it, so that loop is never tested.
                    minX[i] = minY[i] = 1;
                    maxX[i] = maxY[i] = 0;
                    continue;
                }

                var lx = double.PositiveInfinity;
                var ly = double.PositiveInfinity;
                var hx = double.NegativeInfinity;
                var hy = double.NegativeInfinity;
                for (var j = 0; j < loop.Count; j++)
                {
                    var p = loop[j];
                    if (p.X < lx) lx = p.X;
                    if (p.Y < ly) ly = p.Y;
                    if (p.X > hx) hx = p.X;
                    if (p.Y > hy) hy = p.Y;
                }

                // Each loop box is grown by distTol so that points near the loop but just outside
                // its extent still pass.
                minX[i] = lx - distTol;
                minY[i] = ly - distTol;
                maxX[i] = hx + distTol;
                maxY[i] = hy + distTol;
            }

            var result = new HashSet<long>();
            var edges = mesh.TopologyEdges;
            var verts = mesh.TopologyVertices;

            var edgeCount = edges.Count;
            for (var e = 0; e < edgeCount; e++)
            {
                int v0, v1;
                try
                {
                    var idx = edges.GetTopologyVertices(e);
                    v0 = idx.I;
                    v1 = idx.J;
                }
                catch
                {
                    continue;
                }

                if (v0 < 0 || v1 < 0) continue;

                var p0 = verts[v0];
                var p1 = verts[v1];

                // Fast skip: if this edge midpoint is not in any loop's bbox, it can't be near that loop.
                var mx = (p0.X + p1.X) * 0.5;
                var my = (p0.Y + p1.Y) * 0.5;

                // This first scan only asks whether any loop box holds the midpoint. The loop
                // below repeats the box test for each loop.
                var li = -1;
                for (var i = 0; i < loops2d.Count; i++)
                {
                    if (mx < minX[i] || mx > maxX[i] || my < minY[i] || my > maxY[i])
                        continue;
                    li = i;
                    break;
                }

                if (li < 0) continue;

                // Check both endpoints + midpoint for loop proximity.
                var bestDist2 = double.PositiveInfinity;
                for (var i = 0; i < loops2d.Count; i++)
                {
                    var loop = loops2d[i];
                    if (loop == null || loop.Count < 2) continue;

                    if (mx < minX[i] || mx > maxX[i] || my < minY[i] || my > maxY[i])
                        continue;

                    // Endpoints are checked first, and a loop is dropped as soon as one endpoint
                    // is too far, which saves the midpoint distance.
                    var d00 = Distance2d.PointToPolylineSquared(new Point2d(p0.X, p0.Y), loop);
                    if (d00 > distTol2) continue;
                    var d11 = Distance2d.PointToPolylineSquared(new Point2d(p1.X, p1.Y), loop);
                    if (d11 > distTol2) continue;

                    var dm = Distance2d.PointToPolylineSquared(new Point2d(mx, my), loop);
                    // The worst of the three distances stands for the edge, and the smallest such
                    // value over all loops is kept.
                    var worst = Math.Max(d00, Math.Max(d11, dm));
                    if (worst < bestDist2) bestDist2 = worst;
                }

                if (bestDist2 <= distTol2)
                {
                    result.Add(TopoEdgeKey(v0, v1));
                }
            }

            return result;
        }

        private static long TopoEdgeKey(int a, int b)
        {
            // The smaller index goes in the low 32 bits and the larger in the high, so (3, 7) and
            // (7, 3) both give (7 << 32) | 3.
            uint ua = (uint)Math.Min(a, b);
            uint ub = (uint)Math.Max(a, b);
            return ((long)ub << 32) | ua;
        }

        private static bool TryGetEdgeFlipQuad(
            Mesh mesh,
            int topoEdgeIndex,
            int faceId0,
            int faceId1,
            out Point2d p,
            out Point2d q,
            out Point2d a,
            out Point2d b)
        {
            p = Point2d.Origin;
            q = Point2d.Origin;
            a = Point2d.Origin;
            b = Point2d.Origin;
            if (mesh == null) return false;

            var idx = mesh.TopologyEdges.GetTopologyVertices(topoEdgeIndex);
            if (idx.I < 0 || idx.J < 0) return false;

            var tv = mesh.TopologyVertices;
            var p3 = tv[idx.I];
            var q3 = tv[idx.J];

            // p and q are the edge endpoints in XY. a and b, found next, are the vertices opposite
            // the edge in faceId0 and faceId1, and a failure for either face fails the whole quad.
            p = new Point2d(p3.X, p3.Y);
            q = new Point2d(q3.X, q3.Y);

            // Each face should be a triangle in our pipeline (we can split faces).
            if (!TryGetOppositePoint2d(mesh, faceId0, idx.I, idx.J, out a)) return false;
            if (!TryGetOppositePoint2d(mesh, faceId1, idx.I, idx.J, out b)) return false;

            return true;
        }

        private static bool TryGetOppositePoint2d(
            Mesh mesh,
            int faceId,
            int topoV0,
            int topoV1,
            out Point2d opposite)
        {
            opposite = Point2d.Origin;
            if (mesh == null) return false;
            if (faceId < 0 || faceId >= mesh.Faces.Count) return false;

            var face = mesh.Faces[faceId];
            // Quads are rejected because the lookup below assumes exactly three corners.
            if (face.IsQuad) return false; // not expected for our triangulated output

            var tv = mesh.TopologyVertices;
            // Face corners are mesh vertex indices. They are mapped to topology vertices so they
            // can be compared with the edge endpoints, even where coincident mesh vertices are
            // stored separately.
            var aTop = tv.TopologyVertexIndex(face.A);
            var bTop = tv.TopologyVertexIndex(face.B);
            var cTop = tv.TopologyVertexIndex(face.C);

            int opp;
            // The first corner equal to neither edge endpoint is the opposite vertex. If every
            // corner matches an endpoint, the face is degenerate and false is returned.
            if (aTop != topoV0 && aTop != topoV1) opp = aTop;
            else if (bTop != topoV0 && bTop != topoV1) opp = bTop;
            else if (cTop != topoV0 && cTop != topoV1) opp = cTop;
            else return false;

            var p3 = tv[opp];
            opposite = new Point2d(p3.X, p3.Y);
            return true;
        }
    }
}
