/*
 * Splits a terrain mesh along closed 2D polylines projected onto the XY plane. Both public entry
 * points work on a duplicate of the input mesh. They first turn boundary points into real
 * vertices, by splitting topology edges or by fanning a triangle around an interior point with
 * barycentric Z. They then index faces in a 2D grid, intersect each boundary segment with
 * candidate triangle edges to create shared split vertices, and rebuild every cut triangle into
 * sub-triangles. TrySplit then sorts faces into inside and outside meshes by their projected
 * centroid, while TryCutByLoops returns the single re-triangulated mesh; an optional stopwatch and
 * millisecond budget make either call return false once exceeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MyAiRenderPlugin;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Predicates;
using RenmeTor.TerrainEdit.Geometry.Spatial;

namespace RenmeTor.TerrainEdit.Geometry.MeshSplit
{
    /// <summary>
    /// 2.5D 曲线分割 Mesh（XY 投影）：
    /// 1) Boundary 边界点投影“吸附/插入”到 Mesh 三角面（保证闭合边界上至少包含 Mesh 顶点）
    /// 2) Boundary 曲线与 Mesh 三角边做精确求交，在三角形内部插入交点为新 Mesh 顶点
    /// 3) 按三角形重建 Mesh（内部/外部两个 Mesh）
    /// </summary>
    internal static class CurveMeshSplitter2_5D
    {
        /// <summary>
        /// 计算 Mesh 与 2D 闭合边界（XY）的交线切割，返回内部和外部两个 Mesh。
        /// </summary>
        public static bool TrySplit(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            out Mesh inside,
            out Mesh outside)
        {
            // Passing a null stopwatch and a zero budget disables every timeout check, because
            // IsTimedOut needs both to be set.
            return TrySplit(mesh, boundaryPolyline2d, tolerance, stopwatch: null, timeBudgetMs: 0, out inside, out outside);
        }

        /// <summary>
        /// 计算 Mesh 与 2D 闭合边界（XY）的交线切割，返回内部和外部两个 Mesh。
        /// 可选 stopwatch/timeBudgetMs：若提供，在关键节点检查超时并提前返回，避免用户等待过久。
        /// </summary>
        public static bool TrySplit(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs,
            out Mesh inside,
            out Mesh outside)
        {
            // Both outputs are assigned empty meshes before any early return, so callers receive
            // non-null meshes even when the method reports false.
            inside = new Mesh();
            outside = new Mesh();

            if (mesh == null || !mesh.IsValid)
            {
                return false;
            }

            // Segments are taken as consecutive pairs only, so the last-to-first edge is cut only
            // when the list repeats its first point at the end; fewer than four points is rejected
            // outright.
            if (boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return false;
            }

            if (IsTimedOut(stopwatch, timeBudgetMs))
            {
                // 入口已超时：避免后续重活
                return false;
            }

            // 1) 在三角形内部插入切割线点（浅拷贝后生成 baseMesh，不改原 Mesh）
            Mesh baseMesh = BuildMeshWithInsertedPolylineVertices(mesh, boundaryPolyline2d, tolerance, stopwatch, timeBudgetMs);
            // The builder returns null on timeout or when an insertion pass produces an invalid
            // mesh, and both cases end the split here.
            if (baseMesh == null || !baseMesh.IsValid || baseMesh.Faces.Count == 0)
            {
                return false;
            }

            // 为了让边界求交更稳定、重建也更简单：统一三角化
            try { baseMesh.Faces.ConvertQuadsToTriangles(); } catch { }

            // The face count is captured after quad conversion; the cut loop below only adds
            // vertices to baseMesh, never faces, so this count stays valid for the rebuild.
            int baseFaceCount = baseMesh.Faces.Count;
            if (baseFaceCount <= 0)
            {
                return false;
            }

            // 2) 构建 2D 投影索引（XY）
            BoundingBox bbox = baseMesh.GetBoundingBox(true);
            double bboxDiag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
            // Cell size is the larger of fifty tolerances and one 128th of the bounding box
            // diagonal; for example tolerance 0.01 and diagonal 256 give max(0.5, 2) = 2, and a
            // zero diagonal gives max(0.5, 5) = 5.
            double cellSize = Math.Max(tolerance * 50.0, bboxDiag > 0.0 ? (bboxDiag / 128.0) : (tolerance * 500.0));
            var grid = new TriangleGridIndex2d(baseMesh, cellSize);

            // 3) 收集每个三角形上被边界曲线命中的点（用于重建三角形）
            var edgeToSplitVertex = new Dictionary<long, int>(4096);
            // edgeToSplitVertex maps an unordered vertex pair to the vertex created on that edge,
            // so the two triangles sharing an edge reuse one split vertex; triCuts collects, per
            // face index, the hits that drive the rebuild.
            var triCuts = new Dictionary<int, FaceCuts>(4096);

            // Vertex and endpoint snapping compares squared distances against this value to avoid
            // square roots.
            double toleranceSq = tolerance * tolerance;

            // The timeout is checked per segment and again per candidate face, so a long boundary
            // over a dense mesh can stop part way with no partial result.
            for (int segIndex = 0; segIndex < boundaryPolyline2d.Count - 1; segIndex++)
            {
                if (IsTimedOut(stopwatch, timeBudgetMs))
                {
                    return false;
                }

                Point2d p = boundaryPolyline2d[segIndex];
                Point2d q = boundaryPolyline2d[segIndex + 1];

                // 线段的 AABB（用于筛三角形）
                double minX = Math.Min(p.X, q.X) - tolerance;
                // The segment box is padded by the tolerance on every side so that faces touching
                // an endpoint within tolerance are still returned by the grid.
                double minY = Math.Min(p.Y, q.Y) - tolerance;
                double maxX = Math.Max(p.X, q.X) + tolerance;
                double maxY = Math.Max(p.Y, q.Y) + tolerance;

                // The grid returns faces whose projected extents overlap the box; the exact vertex
                // and edge tests below decide whether the segment really touches each one.
                var candidates = grid.QueryByAabb(minX, minY, maxX, maxY);
                foreach (int faceIndex in candidates)
                {
                    if (IsTimedOut(stopwatch, timeBudgetMs))
                    {
                        return false;
                    }

                    MeshFace face = baseMesh.Faces[faceIndex];
                    int viA = face.A;
                    int viB = face.B;
                    int viC = face.C;

                    // Only the XY coordinates take part in the tests below; Z is used later when a
                    // split vertex is created on an edge.
                    Point3d pA = baseMesh.Vertices.Point3dAt(viA);
                    Point3d pB = baseMesh.Vertices.Point3dAt(viB);
                    Point3d pC = baseMesh.Vertices.Point3dAt(viC);

                    Point2d a2 = new Point2d(pA.X, pA.Y);
                    Point2d b2 = new Point2d(pB.X, pB.Y);
                    Point2d c2 = new Point2d(pC.X, pC.Y);

                    // 注意：必须先判断“顶点与顶点”的情况，否则在没有 StartVertex/EndVertex 时，
                    // 一个端点会误创建 split vertex，导致内外两边都出现重复顶点，
                    // 从而在间断/重叠处产生明显的非 manifold / 内部分裂面。

                    // 3.1 直接匹配三角形顶点（端点落在顶点上）
                    int startVertex = -1;
                    int endVertex = -1;

                    // If an endpoint lies within tolerance of several vertices, the first match in
                    // A, B, C order wins.
                    if (DistanceSquared(p, a2) <= toleranceSq) startVertex = viA;
                    else if (DistanceSquared(p, b2) <= toleranceSq) startVertex = viB;
                    else if (DistanceSquared(p, c2) <= toleranceSq) startVertex = viC;

                    if (DistanceSquared(q, a2) <= toleranceSq) endVertex = viA;
                    else if (DistanceSquared(q, b2) <= toleranceSq) endVertex = viB;
                    else if (DistanceSquared(q, c2) <= toleranceSq) endVertex = viC;

                    // 若线段穿过三角形的某个顶点，把该顶点记为 StartVertex
                    // 这样重建时就会以该顶点为锚点切分，保证边界上的顶点不会被拆分到两侧
                    int passThroughV = -1;
                    // A vertex counts as passed through only if it lies on pq within tolerance and
                    // the other two vertices sit on opposite sides of the line or on it.
                    if (Intersection2d.IsPointOnSegment(p, q, a2, tolerance) && IsPassThroughAtVertex(p, q, b2, c2)) passThroughV = viA;
                    else if (Intersection2d.IsPointOnSegment(p, q, b2, tolerance) && IsPassThroughAtVertex(p, q, c2, a2)) passThroughV = viB;
                    else if (Intersection2d.IsPointOnSegment(p, q, c2, tolerance) && IsPassThroughAtVertex(p, q, a2, b2)) passThroughV = viC;

                    // A pass-through vertex overrides any start vertex found by endpoint snapping,
                    // so it becomes the anchor for a one-cut rebuild.
                    if (passThroughV >= 0)
                    {
                        startVertex = passThroughV;
                    }

                    // 3.2 计算与三角边的“真交点”（不吃端点，避免穿过顶点时重复插入）
                    int onAB = -1;
                    int onBC = -1;
                    int onCA = -1;

                    // Each reported edge hit becomes a vertex index through GetOrCreateEdgeVertex,
                    // which may return an existing corner when the hit lies within tolerance of
                    // it.
                    if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, a2, b2, tolerance, out Point2d hitAB))
                    {
                        onAB = GetOrCreateEdgeVertex(baseMesh, edgeToSplitVertex, viA, viB, pA, pB, hitAB, toleranceSq);
                    }
                    if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, b2, c2, tolerance, out Point2d hitBC))
                    {
                        onBC = GetOrCreateEdgeVertex(baseMesh, edgeToSplitVertex, viB, viC, pB, pC, hitBC, toleranceSq);
                    }
                    if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, c2, a2, tolerance, out Point2d hitCA))
                    {
                        onCA = GetOrCreateEdgeVertex(baseMesh, edgeToSplitVertex, viC, viA, pC, pA, hitCA, toleranceSq);
                    }

                    // A face is recorded only when at least one edge hit or vertex match exists;
                    // later segments overwrite the stored fields of a face they also touch.
                    if (onAB >= 0 || onBC >= 0 || onCA >= 0 || startVertex >= 0 || endVertex >= 0)
                    {
                        if (!triCuts.TryGetValue(faceIndex, out FaceCuts cuts))
                        {
                            cuts = new FaceCuts();
                            triCuts[faceIndex] = cuts;
                        }

                        if (startVertex >= 0)
                        {
                            cuts.StartVertex = startVertex;
                        }

                        if (endVertex >= 0)
                        {
                            cuts.EndVertex = endVertex;
                        }

                        if (onAB >= 0)
                        {
                            cuts.OnAB = onAB;
                        }

                        if (onBC >= 0)
                        {
                            cuts.OnBC = onBC;
                        }

                        if (onCA >= 0)
                        {
                            cuts.OnCA = onCA;
                        }
                    }
                }
            }

            // A final timeout check here keeps the rebuild and containment pass from running once
            // the budget is spent.
            if (IsTimedOut(stopwatch, timeBudgetMs))
            {
                return false;
            }

            // 4) 按三角形重建（支持只有一条切割线穿过三角形的情况：会生成 2 个子三角形）
            Mesh splitMesh = new Mesh();
            // Vertices are copied after the cut loop so that split vertices appended to baseMesh
            // are included and every index held in triCuts still points to the same position.
            for (int i = 0; i < baseMesh.Vertices.Count; i++)
            {
                Point3d pt = baseMesh.Vertices.Point3dAt(i);
                splitMesh.Vertices.Add(pt);
            }

            // Only the original faces are iterated, using the count saved before cutting, so each
            // source triangle is emitted once, either whole or as sub-triangles.
            for (int fi = 0; fi < baseFaceCount; fi++)
            {
                MeshFace face = baseMesh.Faces[fi];
                int a = face.A;
                int b = face.B;
                int c = face.C;

                // Faces the boundary never touched are copied unchanged with their original
                // winding.
                if (!triCuts.TryGetValue(fi, out FaceCuts cuts))
                {
                    splitMesh.Faces.AddFace(a, b, c);
                    continue;
                }

                // cuts.Count：命中的边数量（通常 1 或 2）
                int onAB = cuts.OnAB;
                // Count in FaceCuts counts only the three edge hits, so vertex matches alone give
                // zero and fall through to the final copy of the whole triangle.
                int onBC = cuts.OnBC;
                int onCA = cuts.OnCA;

                // 只有两条切割线穿过三角形
                if (cuts.Count == 2 && onAB >= 0 && onCA >= 0)
                {
                    // between A and B/C
                    splitMesh.Faces.AddFace(a, onAB, onCA);
                    // The cut separates A from B and C: triangle A, onAB, onCA lies on one side
                    // and the quad onAB, B, C, onCA on the other is split along onAB to C, keeping
                    // the winding of A, B, C.
                    splitMesh.Faces.AddFace(onAB, b, c);
                    splitMesh.Faces.AddFace(onAB, c, onCA);
                    continue;
                }

                // The cut isolates B: triangle B, onBC, onAB on one side, and the quad A, onAB,
                // onBC, C split along A to onBC on the other.
                if (cuts.Count == 2 && onAB >= 0 && onBC >= 0)
                {
                    // between B and A/C
                    splitMesh.Faces.AddFace(b, onBC, onAB);
                    splitMesh.Faces.AddFace(a, onAB, onBC);
                    splitMesh.Faces.AddFace(a, onBC, c);
                    continue;
                }

                // The cut isolates C: triangle C, onCA, onBC on one side, and the quad A, B, onBC,
                // onCA split along B to onCA on the other.
                if (cuts.Count == 2 && onBC >= 0 && onCA >= 0)
                {
                    // between C and A/B
                    splitMesh.Faces.AddFace(c, onCA, onBC);
                    splitMesh.Faces.AddFace(b, onBC, onCA);
                    splitMesh.Faces.AddFace(b, onCA, a);
                    continue;
                }
                // 只有一条切割线穿过三角形（常见于顶点命中的情况）
                // 这里用一个锚点（通常是 StartVertex）把三角形切成 2 个子三角形
                if (cuts.Count == 1)
                {
                    // With one edge hit the segment runs from a corner to the opposite edge, so
                    // the start vertex is preferred as that corner and the end vertex is used only
                    // when no start vertex was recorded.
                    int anchor = cuts.StartVertex >= 0 ? cuts.StartVertex : cuts.EndVertex;
                    if (anchor < 0)
                    {
                        splitMesh.Faces.AddFace(a, b, c);
                        continue;
                    }

                    // 仅 OnBC 命中：anchor 在 A
                    if (onBC >= 0 && anchor == a)
                    {
                        // Hit on BC with the anchor at A: the line from A to the BC point splits
                        // the triangle into two, both keeping the original winding.
                        splitMesh.Faces.AddFace(a, b, onBC);
                        splitMesh.Faces.AddFace(a, onBC, c);
                        continue;
                    }

                    // 仅 OnCA 命中：anchor 在 B
                    if (onCA >= 0 && anchor == b)
                    {
                        // Hit on CA with the anchor at B: the line from B to the CA point gives
                        // triangles B, C, onCA and B, onCA, A.
                        splitMesh.Faces.AddFace(b, c, onCA);
                        splitMesh.Faces.AddFace(b, onCA, a);
                        continue;
                    }

                    // 仅 OnAB 命中：anchor 在 C
                    if (onAB >= 0 && anchor == c)
                    {
                        // Hit on AB with the anchor at C: the line from C to the AB point gives
                        // triangles C, A, onAB and C, onAB, B.
                        splitMesh.Faces.AddFace(c, a, onAB);
                        splitMesh.Faces.AddFace(c, onAB, b);
                        continue;
                    }

                    // 兜底：无法判断 anchor 所属顶点时，仅保留原三角形
                    splitMesh.Faces.AddFace(a, b, c);
                    // An anchor that is not the corner opposite the hit edge leaves the face
                    // unsplit; so does a face with three edge hits, through the fallback below.
                    continue;
                }

                // Fallback：保底不丢三角形
                splitMesh.Faces.AddFace(a, b, c);
            }

            // 轻量清理，避免重复顶点/孤立顶点影响区域判定
            splitMesh.Vertices.CombineIdentical(true, true);
            // The preceding merge welds vertices at identical locations while ignoring normals and
            // other per-vertex data; unreferenced vertices are then dropped before normals and
            // compaction.
            splitMesh.Vertices.CullUnused();
            splitMesh.Normals.ComputeNormals();
            splitMesh.Compact();

            // 5) 以“2D 取三角形重心点做 PIP（内部=多边形内）”分离 Mesh
            SplitByContainment(splitMesh, boundaryPolyline2d, tolerance, out inside, out outside);

            // Success only needs a non-empty inside mesh; the outside mesh may be empty when the
            // boundary encloses the whole terrain.
            return inside.Faces.Count > 0;
        }

        /// <summary>
        /// 使用一系列闭合 loop（2D）对 Mesh 做“切断”（不分 inside/outside）。
        /// - 在 Mesh 三角面内部插入 loop 点（吸附/插入）并收集每个三角形的切割点
        /// - 按三角形重建 Mesh，使 loop 边界处的面被切开/重新划分
        /// 说明：该方法用于“挖洞前预切割”，输出是一个包含切缝拓扑的 cutMesh，
        /// 后续仍由既有 inside/outside 分割流程负责生成 inside Mesh。
        /// </summary>
        public static bool TryCutByLoops(
            Mesh mesh,
            IList<List<Point2d>> closedLoops2d,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs,
            out Mesh cutMesh)
        {
            // cutMesh is replaced by the rebuilt mesh near the end, so early returns hand back an
            // empty mesh.
            cutMesh = new Mesh();

            if (mesh == null || !mesh.IsValid)
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: input mesh is null/invalid.");
                return false;
            }

            // Loops are only checked as a collection here; individual null or short loops are
            // skipped later rather than failing the call.
            if (closedLoops2d == null || closedLoops2d.Count == 0)
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: loops is null/empty.");
                return false;
            }

            if (IsTimedOut(stopwatch, timeBudgetMs))
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out at entry.");
                return false;
            }

            // 1) 在三角形内部插入 loop 点（浅拷贝后生成 baseMesh，不改原 Mesh）
            Mesh baseMesh = BuildMeshWithInsertedLoopVertices(mesh, closedLoops2d, tolerance, stopwatch, timeBudgetMs);
            // Insertion collects all loop points into one list and reuses the single-polyline
            // insertion passes on a duplicate of the mesh.
            if (baseMesh == null || !baseMesh.IsValid || baseMesh.Faces.Count == 0)
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: baseMesh insertion failed or produced invalid/empty mesh.");
                return false;
            }

            // Unlike TrySplit, quads are not converted to triangles here; each quad is cut as two
            // triangles sharing the A to C diagonal.
            int baseFaceCount = baseMesh.Faces.Count;
            if (baseFaceCount <= 0)
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: baseMesh has no faces.");
                return false;
            }

            if (IsTimedOut(stopwatch, timeBudgetMs))
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out after insertion.");
                return false;
            }

            try
            {
                // This block only logs a summary, and the catch keeps any failure while building
                // the message from affecting the cut.
                int totalLoopPts = 0;
                for (int i = 0; i < closedLoops2d.Count; i++)
                {
                    var lp0 = closedLoops2d[i];
                    if (lp0 != null) totalLoopPts += lp0.Count;
                }

                LogHelper.Debug($"[TerrainEdit] TryCutByLoops: baseMesh ok: faces={baseMesh.Faces.Count}, verts={baseMesh.Vertices.Count}, loops={closedLoops2d.Count}, totalLoopPts={totalLoopPts}, tol={tolerance:g6}");
            }
            catch
            {
            }

            // 2) 构建 2D 投影索引（XY）
            BoundingBox bbox = baseMesh.GetBoundingBox(true);
            double bboxDiag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
            // Same cell size rule as TrySplit, recomputed for the mesh after point insertion.
            double cellSize = Math.Max(tolerance * 50.0, bboxDiag > 0.0 ? (bboxDiag / 128.0) : (tolerance * 500.0));
            var grid = new TriangleGridIndex2d(baseMesh, cellSize);

            // 3) 收集每个三角形上被 loop 边界命中的点（用于重建：插入“切缝”）
            //    - edgeToSplitVertex：按边共享的边上切点顶点
            //    - triCuts：记录每个（子）三角形在其命中边上的切点
            var edgeToSplitVertex = new Dictionary<long, int>(4096);
            // triCuts is keyed by TriKey so the two halves of a quad keep separate cut records
            // under one face index.
            var triCuts = new Dictionary<long, FaceCuts>(4096);

            // 与 TrySplit 内部保持一致的容差策略：squared epsilon
            double toleranceSq = tolerance * tolerance;

            for (int loopIndex = 0; loopIndex < closedLoops2d.Count; loopIndex++)
            {
                if (IsTimedOut(stopwatch, timeBudgetMs))
                {
                    LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out during cut accumulation (loops).");
                    return false;
                }

                var loop = closedLoops2d[loopIndex];
                // Loops with fewer than four points are skipped during cutting even though
                // insertion accepts loops of three points.
                if (loop == null || loop.Count < 4)
                    continue;

                // 遍历每条线段
                for (int segIndex = 0; segIndex < loop.Count - 1; segIndex++)
                {
                    if (IsTimedOut(stopwatch, timeBudgetMs))
                    {
                        LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out during cut accumulation (segments).");
                        return false;
                    }

                    Point2d p = loop[segIndex];
                    Point2d q = loop[segIndex + 1];

                    // 线段的 AABB（用于筛三角形）
                    double minX = Math.Min(p.X, q.X) - tolerance;
                    double minY = Math.Min(p.Y, q.Y) - tolerance;
                    double maxX = Math.Max(p.X, q.X) + tolerance;
                    double maxY = Math.Max(p.Y, q.Y) + tolerance;

                    // Candidate faces come from the grid built once before the loops; faces are
                    // never added to baseMesh during accumulation, so the indices stay valid.
                    var candidates = grid.QueryByAabb(minX, minY, maxX, maxY);
                    foreach (int faceIndex in candidates)
                    {
                        if (IsTimedOut(stopwatch, timeBudgetMs))
                        {
                            LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out during cut accumulation (faces).");
                            return false;
                        }

                        MeshFace face = baseMesh.Faces[faceIndex];

                        // A quad is tested as triangle A, B, C (sub-index 0) and triangle A, C, D
                        // (sub-index 1); a hit on the diagonal A to C maps to one shared split
                        // vertex through the edge key.
                        if (face.IsQuad)
                        {
                            AccumulateCutsForTriangle(baseMesh, edgeToSplitVertex, triCuts, faceIndex, 0, face.A, face.B, face.C, p, q, tolerance, toleranceSq);
                            AccumulateCutsForTriangle(baseMesh, edgeToSplitVertex, triCuts, faceIndex, 1, face.A, face.C, face.D, p, q, tolerance, toleranceSq);
                        }
                        else
                        {
                            AccumulateCutsForTriangle(baseMesh, edgeToSplitVertex, triCuts, faceIndex, 0, face.A, face.B, face.C, p, q, tolerance, toleranceSq);
                        }
                    }
                }
            }

            if (IsTimedOut(stopwatch, timeBudgetMs))
            {
                LogHelper.Debug("[TerrainEdit] TryCutByLoops: timed out before rebuild.");
                return false;
            }

            // Logged counts are the number of triangles with cut records and the number of
            // distinct edges that received a split vertex.
            LogHelper.Debug($"[TerrainEdit] TryCutByLoops: accumulated cuts: triCuts={triCuts.Count}, insertedEdgeVerts={edgeToSplitVertex.Count}");

            // 4) 按三角形重建（支持只有一条切割线穿过三角形的情况：会生成子三角形）
            Mesh splitMesh = new Mesh();
            // Vertex copying follows accumulation so that split vertices added to baseMesh keep
            // their indices in the rebuilt mesh.
            for (int i = 0; i < baseMesh.Vertices.Count; i++)
            {
                Point3d pt = baseMesh.Vertices.Point3dAt(i);
                splitMesh.Vertices.Add(pt);
            }

            for (int faceIndex = 0; faceIndex < baseFaceCount; faceIndex++)
            {
                MeshFace face = baseMesh.Faces[faceIndex];

                // 对 quad：分别重建两个子三角形，按 subTriangleIndex 取切割点
                if (face.IsQuad)
                {
                    // Keys follow the same TriKey layout used while accumulating, so sub-triangle
                    // 0 is A, B, C and sub-triangle 1 is A, C, D.
                    long key0 = TriKey(faceIndex, 0);
                    long key1 = TriKey(faceIndex, 1);

                    bool has0 = triCuts.TryGetValue(key0, out var cuts0);
                    bool has1 = triCuts.TryGetValue(key1, out var cuts1);

                    // A quad with no cuts on either half stays a single quad face in the output.
                    if (!has0 && !has1)
                    {
                        splitMesh.Faces.AddFace(face.A, face.B, face.C, face.D);
                        continue;
                    }

                    // When either half is cut, both halves are emitted as triangles; the uncut
                    // half goes through with null cuts and is added whole.
                    AppendTriangleWithCuts(splitMesh, face.A, face.B, face.C, has0 ? cuts0 : null);
                    AppendTriangleWithCuts(splitMesh, face.A, face.C, face.D, has1 ? cuts1 : null);
                    continue;
                }

                // 三角形：把“边上的切割点”作为真正的顶点参与重建，
                // 复用 TrySplit 的重建策略，保证切缝是“顶点连通”。
                if (triCuts.TryGetValue(TriKey(faceIndex, 0), out FaceCuts cuts))
                {
                    // Triangles use the same rebuild rules as TrySplit, with degenerate triangles
                    // dropped inside AppendTriangleWithCuts.
                    AppendTriangleWithCuts(splitMesh, face.A, face.B, face.C, cuts);
                }
                else
                {
                    AppendTriangleWithCuts(splitMesh, face.A, face.B, face.C, null);
                }
            }

            // Welding identical positions joins split vertices to any coinciding existing vertex
            // before unused ones are culled.
            splitMesh.Vertices.CombineIdentical(true, true);
            splitMesh.Vertices.CullUnused();
            splitMesh.Normals.ComputeNormals();
            splitMesh.Compact();

            cutMesh = splitMesh;
            // An invalid or empty result is logged with its counts; the return value below reports
            // the same condition.
            if (!cutMesh.IsValid || cutMesh.Faces.Count <= 0)
            {
                LogHelper.Debug($"[TerrainEdit] TryCutByLoops: output cutMesh invalid/empty: valid={cutMesh.IsValid}, faces={cutMesh.Faces.Count}, verts={cutMesh.Vertices.Count}");
            }
            // The rebuilt mesh is assigned to cutMesh even when it is invalid or empty, so callers
            // must rely on the return value.
            return cutMesh.IsValid && cutMesh.Faces.Count > 0;
        }

        /// <summary>
        /// Copies the mesh and makes each boundary point a vertex over up to three passes. Each
        /// pass first splits edges for points lying on an edge, then inserts at most one interior
        /// point per face by fanning the triangle. Points consumed in a pass are removed, and the
        /// rest are retried on the rebuilt mesh. Returns null on timeout or when a pass yields an
        /// invalid mesh.
        /// </summary>
        private static Mesh BuildMeshWithInsertedPolylineVertices(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            if (mesh == null || !mesh.IsValid)
                return null;

            // 把 boundary 当作“点集”来插入（去掉闭合重复点）
            var pts = new List<Point2d>(boundaryPolyline2d?.Count ?? 0);
            // A null boundary leaves the point list empty, and the first pass then returns the
            // duplicate unchanged.
            if (boundaryPolyline2d != null)
            {
                // 如果前后点重合，去掉最后一个（避免重复处理）
                int count = boundaryPolyline2d.Count;
                // If the first and last points are within tolerance, the last is dropped; for a
                // five-point closed square this leaves four points to insert.
                if (count > 1)
                {
                    Point2d first0 = boundaryPolyline2d[0];
                    if (first0.DistanceTo(boundaryPolyline2d[count - 1]) <= tolerance)
                        count--;
                }
                for (int i = 0; i < count; i++)
                {
                    pts.Add(boundaryPolyline2d[i]);
                }
            }

            // 尝试插入边界点：使用“多轮迭代”提升匹配率。
            // - 每轮对剩余点重新构建 2D 投影索引（因为 mesh topology 可能发生变化）
            // - 两类匹配：
            //   1) 边缘点：Mesh.SplitEdge（使边界点成为真实顶点、拆分相邻三角形）
            //   2) 面内点：三角形细分插点
            Mesh working = mesh.DuplicateMesh();
            // All edits happen on this duplicate, so the caller's mesh is left unmodified.
            if (working == null || !working.IsValid)
                return null;

            // Later passes exist because a point may become insertable only after an earlier pass
            // changed the faces around it, for example a point on an edge left unconsumed by the
            // interior step.
            int maxPointInsertionRounds = 3;
            for (int round = 0; round < maxPointInsertionRounds; round++)
            {
                if (IsTimedOut(stopwatch, timeBudgetMs))
                    return null;

                int faceCount0 = working.Faces.Count;
                // An empty point list or a mesh without faces ends the passes early with the
                // current working mesh.
                if (faceCount0 == 0 || pts.Count == 0)
                    return working;

                LogHelper.Debug($"[TerrainEdit] InsertLoopVerts: pass={round + 1}/{maxPointInsertionRounds}, faces={faceCount0}, verts={working.Vertices.Count}, remainingPts={pts.Count}");

                // 每轮后 topology/bbox 可能变化，必须重建索引
                BoundingBox bbox = working.GetBoundingBox(true);
                double bboxDiag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
                double cellSize = Math.Max(tolerance * 50.0, bboxDiag > 0.0 ? (bboxDiag / 128.0) : (tolerance * 500.0));
                // The grid is rebuilt each pass because the previous pass replaced working with a
                // new mesh.
                var grid = new TriangleGridIndex2d(working, cellSize);

                // 先对“边缘点”尝试边分裂，把贴边点尽量变成真实顶点。
                int edgeSplitCount = 0;
                // Edge splitting runs first so points lying on an edge become shared vertices of
                // both adjacent faces instead of being inserted into one face only.
                if (pts.Count > 0)
                {
                    for (int i = 0; i < pts.Count; i++)
                    {
                        // At most 128 edge splits are done per pass; each split rebuilds the grid,
                        // so this bounds the work of a single pass.
                        if (edgeSplitCount >= 128)
                            break;

                        if (IsTimedOut(stopwatch, timeBudgetMs))
                            return null;

                        Point2d p = pts[i];

                        // The query box is the point padded by the tolerance, so faces whose edges
                        // pass within tolerance are candidates.
                        double toleranceSq = tolerance * tolerance;
                        double minX = p.X - tolerance;
                        double minY = p.Y - tolerance;
                        double maxX = p.X + tolerance;
                        double maxY = p.Y + tolerance;

                        bool splitDone = false;
                        var candidates0 = grid.QueryByAabb(minX, minY, maxX, maxY);
                        foreach (int faceIndex in candidates0)
                        {
                            // Candidate indices are checked against the current face count because
                            // SplitEdge changes the face list after each split.
                            if (faceIndex < 0 || faceIndex >= faceCount0)
                                continue;

                            MeshFace face = working.Faces[faceIndex];

                            // For triangles, a false result just moves on to the next candidate
                            // face.
                            if (!face.IsQuad)
                            {
                                if (!TrySplitTriangleEdgeIfPointOnEdge(working, p, tolerance, toleranceSq, face.A, face.B, face.C, out bool didSplit))
                                    continue;

                                splitDone = true;
                                break;
                            }

                            // A quad is tried as triangle A, B, C and then as A, C, D, and the
                            // first half that accepts the point ends the search.
                            if (TrySplitTriangleEdgeIfPointOnEdge(working, p, tolerance, toleranceSq, face.A, face.B, face.C, out bool didSplit0))
                            {
                                splitDone = true;
                                break;
                            }

                            if (TrySplitTriangleEdgeIfPointOnEdge(working, p, tolerance, toleranceSq, face.A, face.C, face.D, out bool didSplit1))
                            {
                                splitDone = true;
                                break;
                            }
                        }

                        if (splitDone)
                        {
                            // A true result also covers points already at a vertex or too close to
                            // an edge end, so those points are removed here without any split.
                            edgeSplitCount++;
                            // 边分裂会改变 topology / face 数 / bbox：本轮后续点必须停止使用旧索引，重建后继续
                            pts.RemoveAt(i);
                            // Stepping the index back keeps the loop from skipping the point that
                            // moved into the removed slot.
                            i--;
                            faceCount0 = working.Faces.Count;
                            if (faceCount0 == 0)
                                return null;

                            bbox = working.GetBoundingBox(true);
                            bboxDiag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
                            cellSize = Math.Max(tolerance * 50.0, bboxDiag > 0.0 ? (bboxDiag / 128.0) : (tolerance * 500.0));
                            // After a split the old grid no longer matches the faces, so it is
                            // rebuilt before the next point is tested.
                            grid = new TriangleGridIndex2d(working, cellSize);
                        }
                    }

                    if (edgeSplitCount > 0)
                    {
                        LogHelper.Debug($"[TerrainEdit] InsertLoopVerts: edgeSplits={edgeSplitCount}, remainingPts={pts.Count}");
                    }
                }

                // Each face takes at most one interior point per pass; the value records the point
                // and which half of a quad holds it, and consumedPoints holds indices into pts as
                // it stands after the edge splits.
                var insertIntoFaceByIndex = new Dictionary<int, (Point2d p, int subTri)>(1024);
                var consumedPoints = new HashSet<int>();

                // The count is read after the edge split loop, so the indices recorded in
                // consumedPoints match the current pts list.
                int ptsCount = pts.Count;
                for (int ptIndex = 0; ptIndex < ptsCount; ptIndex++)
                {
                    if (IsTimedOut(stopwatch, timeBudgetMs))
                        return null;

                    Point2d p = pts[ptIndex];

                    // 注意：这里使用“容差盒子”筛三角形，避免端点落在边上/顶点上时因浮点误差导致漏命中。
                    double toleranceSq = tolerance * tolerance;
                    double minX = p.X - tolerance;
                    double minY = p.Y - tolerance;
                    double maxX = p.X + tolerance;
                    double maxY = p.Y + tolerance;

                    var candidates = grid.QueryByAabb(minX, minY, maxX, maxY);
                    foreach (int faceIndex in candidates)
                    {
                        if (IsTimedOut(stopwatch, timeBudgetMs))
                            return null;

                        // 每个面每轮最多插入一个点
                        if (faceIndex < 0 || faceIndex >= faceCount0 || insertIntoFaceByIndex.ContainsKey(faceIndex))
                            continue;

                        // 三角形内点插入（贴边点不在此处插入）
                        MeshFace face = working.Faces[faceIndex];
                        // Z is ignored for the containment tests; it is filled in later by
                        // barycentric interpolation.
                        Point3d pt0 = working.Vertices.Point3dAt(face.A);
                        Point3d pt1 = working.Vertices.Point3dAt(face.B);
                        Point3d pt2 = working.Vertices.Point3dAt(face.C);

                        Point2d a = new Point2d(pt0.X, pt0.Y);
                        Point2d b = new Point2d(pt1.X, pt1.Y);
                        Point2d c = new Point2d(pt2.X, pt2.Y);

                        if (!face.IsQuad)
                        {
                            // The triangle test is orientation based with a bounding box padded by
                            // the tolerance, so a point on an edge can pass it.
                            if (!IsPointInTriangle(p, a, b, c, tolerance))
                                continue;

                            // 若点已是三角形顶点，跳过（无需拆分）
                            if (DistanceSquared(p, a) <= toleranceSq ||
                                DistanceSquared(p, b) <= toleranceSq ||
                                DistanceSquared(p, c) <= toleranceSq)
                            {
                                // A point matching a corner needs no new vertex, so it is marked
                                // consumed and removed from the remaining list.
                                consumedPoints.Add(ptIndex);
                                break;
                            }

                            // 点贴在边上：不做面内插点
                            if (Distance2d.PointToSegmentSquared(p, a, b) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, b, c) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, c, a) <= toleranceSq)
                            {
                                // A point within tolerance of an edge is left unconsumed, so a
                                // later pass can still try the edge split step on it.
                                break;
                            }

                            // 三角形内部插点
                            insertIntoFaceByIndex[faceIndex] = (p, 0);
                            // The break stops the search after the first accepting face, so one
                            // point is inserted into one face at most.
                            consumedPoints.Add(ptIndex);
                            break;
                        }

                        // quad：分两个三角形测试
                        Point3d pt3 = working.Vertices.Point3dAt(face.D);
                        // The fourth corner is only read for quads, for the A, C, D half and for
                        // the corner match test.
                        Point2d d = new Point2d(pt3.X, pt3.Y);

                        // tri0 = A,B,C
                        if (IsPointInTriangle(p, a, b, c, tolerance))
                        {
                            // A match with any of the four quad corners, D included, consumes the
                            // point without insertion.
                            if (DistanceSquared(p, a) <= toleranceSq ||
                                DistanceSquared(p, b) <= toleranceSq ||
                                DistanceSquared(p, c) <= toleranceSq ||
                                DistanceSquared(p, d) <= toleranceSq)
                            {
                                consumedPoints.Add(ptIndex);
                                break;
                            }

                            // The edge test for this half includes the diagonal A to C, so a point
                            // on the diagonal is not inserted here.
                            if (Distance2d.PointToSegmentSquared(p, a, b) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, b, c) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, c, a) <= toleranceSq)
                            {
                                break;
                            }

                            // Sub-index 0 tells the rebuild step to fan triangle A, B, C and keep
                            // A, C, D intact.
                            insertIntoFaceByIndex[faceIndex] = (p, 0);
                            consumedPoints.Add(ptIndex);
                            break;
                        }

                        // tri1 = A,C,D
                        if (IsPointInTriangle(p, a, c, d, tolerance))
                        {
                            // The A, C, D half repeats the same corner, edge and insertion rules
                            // with its own three edges.
                            if (DistanceSquared(p, a) <= toleranceSq ||
                                DistanceSquared(p, b) <= toleranceSq ||
                                DistanceSquared(p, c) <= toleranceSq ||
                                DistanceSquared(p, d) <= toleranceSq)
                            {
                                consumedPoints.Add(ptIndex);
                                break;
                            }

                            // Edges tested here are A to C, C to D and D to A, matching the
                            // triangle A, C, D.
                            if (Distance2d.PointToSegmentSquared(p, a, c) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, c, d) <= toleranceSq ||
                                Distance2d.PointToSegmentSquared(p, d, a) <= toleranceSq)
                            {
                                break;
                            }

                            // Sub-index 1 tells the rebuild step to fan A, C, D and keep A, B, C
                            // intact.
                            insertIntoFaceByIndex[faceIndex] = (p, 1);
                            consumedPoints.Add(ptIndex);
                            break;
                        }
                    }
                }

                // No interior insertion in this pass means later passes would see the same faces
                // and points, so the loop stops here.
                if (insertIntoFaceByIndex.Count == 0)
                {
                    // 本轮没有任何插入成功：没必要继续迭代
                    return working;
                }

                // 重建 Mesh：命中的面将被内部插入的点拆分成子三角形
                Mesh inserted = new Mesh();

                // Existing vertices are copied first in order so every old face index stays valid
                // in the new mesh.
                for (int i = 0; i < working.Vertices.Count; i++)
                {
                    Point3d p = working.Vertices.Point3dAt(i);
                    inserted.Vertices.Add(p);
                }

                for (int fi = 0; fi < faceCount0; fi++)
                {
                    MeshFace f = working.Faces[fi];

                    // Faces without an insertion are copied as they are, quads included.
                    if (!insertIntoFaceByIndex.TryGetValue(fi, out var insWithSubTri))
                    {
                        if (f.IsQuad) inserted.Faces.AddFace(f.A, f.B, f.C, f.D);
                        else inserted.Faces.AddFace(f.A, f.B, f.C);
                        continue;
                    }

                    Point2d pIns = insWithSubTri.p;
                    int subTri = insWithSubTri.subTri;

                    if (!f.IsQuad)
                    {
                        // 三角形：插点拆成 3 个三角形（A,B,P）(B,C,P)(C,A,P)
                        int iA = f.A;
                        int iB = f.B;
                        int iC = f.C;

                        Point3d hA = working.Vertices.Point3dAt(iA);
                        Point3d hB = working.Vertices.Point3dAt(iB);
                        Point3d hC = working.Vertices.Point3dAt(iC);

                        // The new vertex takes its height from the plane of the three corners; a
                        // point at the centroid gets the mean of the three Z values.
                        double zA = InterpolateZBarycentric(new Point2d(hA.X, hA.Y), new Point2d(hB.X, hB.Y), new Point2d(hC.X, hC.Y), hA.Z, hB.Z, hC.Z, pIns);

                        // The fan A, B, P, B, C, P and C, A, P keeps the winding of A, B, C.
                        int iP = inserted.Vertices.Add(pIns.X, pIns.Y, zA);
                        inserted.Faces.AddFace(iA, iB, iP);
                        inserted.Faces.AddFace(iB, iC, iP);
                        inserted.Faces.AddFace(iC, iA, iP);
                    }
                    else
                    {
                        // quad：在指定 sub-triangle 内插点
                        int iA = f.A;
                        int iB = f.B;
                        int iC = f.C;
                        int iD = f.D;

                        // The quad is replaced by three fan triangles around the point in A, B, C
                        // plus the untouched triangle A, C, D, so its diagonal becomes a real
                        // edge.
                        if (subTri == 0)
                        {
                            // tri0 = A,B,C
                            Point3d hA = working.Vertices.Point3dAt(iA);
                            Point3d hB = working.Vertices.Point3dAt(iB);
                            Point3d hC = working.Vertices.Point3dAt(iC);

                            double zP = InterpolateZBarycentric(new Point2d(hA.X, hA.Y), new Point2d(hB.X, hB.Y), new Point2d(hC.X, hC.Y), hA.Z, hB.Z, hC.Z, pIns);

                            int iP = inserted.Vertices.Add(pIns.X, pIns.Y, zP);

                            inserted.Faces.AddFace(iA, iB, iP);
                            inserted.Faces.AddFace(iB, iC, iP);
                            inserted.Faces.AddFace(iC, iA, iP);

                            // The other half is emitted as a plain triangle, so the quad turns
                            // into four triangles.
                            inserted.Faces.AddFace(iA, iC, iD);
                        }
                        else
                        {
                            // tri1 = A,C,D
                            Point3d hA = working.Vertices.Point3dAt(iA);
                            Point3d hC = working.Vertices.Point3dAt(iC);
                            Point3d hD = working.Vertices.Point3dAt(iD);

                            double zP = InterpolateZBarycentric(new Point2d(hA.X, hA.Y), new Point2d(hC.X, hC.Y), new Point2d(hD.X, hD.Y), hA.Z, hC.Z, hD.Z, pIns);

                            int iP = inserted.Vertices.Add(pIns.X, pIns.Y, zP);

                            inserted.Faces.AddFace(iA, iC, iP);
                            inserted.Faces.AddFace(iC, iD, iP);
                            inserted.Faces.AddFace(iD, iA, iP);

                            // Mirrors the sub-index 0 case: the fanned half is A, C, D and the
                            // kept half is A, B, C.
                            inserted.Faces.AddFace(iA, iB, iC);
                        }
                    }
                }

                // The new mesh is welded, culled, given normals and compacted before validity is
                // checked.
                inserted.Vertices.CombineIdentical(true, true);
                inserted.Vertices.CullUnused();
                inserted.Normals.ComputeNormals();
                inserted.Compact();

                // An invalid pass discards all work and returns null, which the public methods
                // report as failure.
                if (!inserted.IsValid || inserted.Faces.Count == 0)
                {
                    LogHelper.Debug($"[TerrainEdit] InsertLoopVerts: produced invalid mesh in pass {round + 1}: valid={inserted.IsValid}, faces={inserted.Faces.Count}, verts={inserted.Vertices.Count}");
                    return null;
                }

                // 把本轮已处理的点移除，剩余点进入下一轮
                if (consumedPoints.Count > 0)
                {
                    // Points are kept in their original order so the next pass sees the same
                    // sequence minus the consumed ones.
                    var remaining = new List<Point2d>(pts.Count);
                    for (int i = 0; i < pts.Count; i++)
                    {
                        if (!consumedPoints.Contains(i))
                            remaining.Add(pts[i]);
                    }
                    pts = remaining;
                }

                // The rebuilt mesh becomes the input of the next pass; after the last pass it is
                // returned with any points left uninserted.
                working = inserted;
            }

            return working;
        }

        /// <summary>
        /// Returns true when the point needs no further handling from this face: either the nearest
        /// edge was split, or the point sits at a corner or too near an edge end. didSplit is set
        /// only when an actual split happened, and false means the point lies outside the triangle,
        /// away from every edge, or the split failed.
        /// </summary>
        private static bool TrySplitTriangleEdgeIfPointOnEdge(
            Mesh mesh,
            Point2d p,
            double tolerance,
            double tol2,
            int a,
            int b,
            int c,
            out bool didSplit)
        {
            didSplit = false;
            if (mesh == null)
            {
                return false;
            }

            var mv = mesh.Vertices;
            Point3d p0 = mv.Point3dAt(a);
            Point3d p1 = mv.Point3dAt(b);
            Point3d p2 = mv.Point3dAt(c);

            Point2d a2p = new Point2d(p0.X, p0.Y);
            Point2d b2p = new Point2d(p1.X, p1.Y);
            Point2d c2p = new Point2d(p2.X, p2.Y);

            // 若点确实落在该三角形上（包含边界/顶点附近），才尝试对最靠近的边做拓扑级别分裂
            if (!IsPointInTriangle(p, a2p, b2p, c2p, tolerance))
            {
                // Points outside the triangle are left to the other candidate faces.
                return false;
            }

            // 取“最靠近的边”以减少误拆概率
            double eAB = Distance2d.PointToSegmentSquared(p, a2p, b2p);
            double eBC = Distance2d.PointToSegmentSquared(p, b2p, c2p);
            double eCA = Distance2d.PointToSegmentSquared(p, c2p, a2p);

            // Strict comparisons mean ties keep the earlier edge in AB, BC, CA order.
            double best = eAB;
            int vi0 = a, vi1 = b;
            if (eBC < best) { best = eBC; vi0 = b; vi1 = c; }
            if (eCA < best) { best = eCA; vi0 = c; vi1 = a; }

            // 只有当点确实贴在边上（距离过小）才拆边；否则它是内点，交给面插入流程
            if (best > tol2)
            {
                // A point farther than the tolerance from every edge is an interior point and is
                // left for face insertion.
                return false;
            }

            // 若点几乎等于某个顶点，无需拆分
            if (DistanceSquared(p, a2p) <= tol2 || DistanceSquared(p, b2p) <= tol2 || DistanceSquared(p, c2p) <= tol2)
            {
                // A point at a corner is reported as handled with didSplit still false, so the
                // caller removes it from the list without a split.
                return true;
            }

            // Mesh vertex indices are passed on and converted to topology vertices inside, since
            // SplitEdge works on topology edges.
            if (!TrySplitMeshEdgeAtPoint(mesh, vi0, vi1, p, tolerance))
            {
                return false;
            }

            // didSplit is set only after a split that SplitEdge itself reported as successful.
            didSplit = true;
            return true;
        }

        /// <summary>
        /// Finds the topology edge between two mesh vertices and splits it at the projection of p.
        /// Returns true without splitting when p projects too close to either end, and false when
        /// no such edge exists, the edge has zero XY length, or the split throws.
        /// </summary>
        private static bool TrySplitMeshEdgeAtPoint(Mesh mesh, int vi0, int vi1, Point2d p, double tolerance)
        {
            // Indices outside the vertex list are rejected before they reach the topology lookup.
            if (mesh == null || vi0 < 0 || vi1 < 0 || vi0 >= mesh.Vertices.Count || vi1 >= mesh.Vertices.Count)
            {
                return false;
            }

            // 在 topology vertex 上操作更稳定：SplitEdge 的 edgeIndex 属于 TopologyEdges
            var tv = mesh.TopologyVertices;
            int tvi0;
            int tvi1;
            try
            {
                // Several mesh vertices at one location share a topology vertex, so the edge
                // search below uses these shared indices.
                tvi0 = tv.TopologyVertexIndex(vi0);
                tvi1 = tv.TopologyVertexIndex(vi1);
            }
            catch
            {
                return false;
            }

            // Both mesh vertices mapping to one topology vertex means the edge has no length, so
            // there is nothing to split.
            if (tvi0 < 0 || tvi1 < 0 || tvi0 == tvi1)
            {
                return false;
            }

            var te = mesh.TopologyEdges;
            int edgeCount = te.Count;
            int foundEdge = -1;
            bool reversed = false;

            // EdgeKey is order independent, so the edge is found whichever way round it is stored;
            // the search is linear in the number of topology edges.
            long key0 = EdgeKey(tvi0, tvi1);
            for (int ei = 0; ei < edgeCount; ei++)
            {
                int t0;
                int t1;
                try
                {
                    var pairIdx = te.GetTopologyVertices(ei);
                    t0 = pairIdx.I;
                    t1 = pairIdx.J;
                }
                catch
                {
                    continue;
                }

                if (t0 < 0 || t1 < 0)
                    continue;
                if (EdgeKey(t0, t1) == key0)
                {
                    foundEdge = ei;
                    // reversed records that the stored edge starts at the other vertex, because
                    // the split parameter is measured from the edge's first topology vertex.
                    reversed = t0 != tvi0;
                    break;
                }
            }

            // A missing edge means the two vertices are not joined in the topology, so no split is
            // attempted.
            if (foundEdge < 0)
            {
                return false;
            }

            // 用顶点位置计算插值（t \in [0..1]）
            Point3f vp0 = tv[tvi0];
            Point3f vp1 = tv[tvi1];
            double ax = vp0.X;
            double ay = vp0.Y;
            double bx = vp1.X;
            double by = vp1.Y;
            double vx = bx - ax;
            double vy = by - ay;
            // An edge whose XY length is essentially zero cannot give a stable parameter and is
            // refused.
            double denomT = vx * vx + vy * vy;
            if (denomT <= 1e-20)
            {
                return false;
            }

            double dx = p.X - ax;
            double dy = p.Y - ay;
            // t is the projection of p onto the edge in XY; with ends (0,0) and (4,0), p = (1,2)
            // gives t = 1·4 / 16 = 0.25.
            double t = (dx * vx + dy * vy) / denomT;
            // Within about one millionth of either end the point is taken as that end vertex, and
            // true is returned so the caller drops it.
            if (t <= 1e-6 || t >= 0.999999)
            {
                // t 太靠近端点：直接认为点与端点同位（上层会做端点匹配），这里不强拆
                return true;
            }

            try
            {
                // For a reversed edge the parameter is mirrored, so t = 0.25 from tvi0 becomes
                // 0.75 from the stored first vertex.
                return mesh.TopologyEdges.SplitEdge(foundEdge, reversed ? 1.0 - t : t);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gathers points from all loops into one list and runs the polyline insertion passes on
        /// it, so loop points are handled exactly like boundary points. mesh must be non-null;
        /// TryCutByLoops checks this before calling.
        /// </summary>
        private static Mesh BuildMeshWithInsertedLoopVertices(
            Mesh mesh,
            IList<List<Point2d>> loops2d,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            // With no loops the result is a plain duplicate, so later steps still never touch the
            // caller's mesh.
            if (loops2d == null || loops2d.Count == 0)
                return mesh.DuplicateMesh();

            // 收集所有 loop 点并去掉末端重复点，复用 BuildMeshWithInsertedPolylineVertices 的点匹配逻辑
            var pts = new List<Point2d>(1024);
            for (int li = 0; li < loops2d.Count; li++)
            {
                var loop = loops2d[li];
                // Loops with fewer than three points are ignored here.
                if (loop == null || loop.Count < 3)
                    continue;

                int count = loop.Count;
                if (count > 1)
                {
                    // A closing point within tolerance of the first is dropped per loop; the
                    // combined list then goes through the same first and last check inside the
                    // polyline builder.
                    if (loop[0].DistanceTo(loop[count - 1]) <= tolerance)
                        count--;
                }

                for (int i = 0; i < count; i++)
                {
                    pts.Add(loop[i]);
                }
            }

            if (pts.Count == 0)
                return mesh.DuplicateMesh();

            // Timeout and failure behaviour are those of the polyline builder, which returns null
            // in those cases.
            return BuildMeshWithInsertedPolylineVertices(mesh, pts, tolerance, stopwatch, timeBudgetMs);
        }

        /// <summary>
        /// Packs a face index and a sub-triangle bit into one key: face 5 with sub-index 1 gives
        /// 5·2 + 1 = 11, and only the lowest bit of the sub-index is used.
        /// </summary>
        private static long TriKey(int faceIndex, int subTriangleIndex)
        {
            return (((long)faceIndex) << 1) | (uint)(subTriangleIndex & 1);
        }

        /// <summary>
        /// Runs the same vertex, pass-through and edge hit tests as the TrySplit loop for one
        /// triangle, and merges the results into the record under its TriKey. Split vertices are
        /// appended to mesh and shared through edgeToSplitVertex, so a diagonal hit in a quad
        /// serves both halves.
        /// </summary>
        private static void AccumulateCutsForTriangle(
            Mesh mesh,
            Dictionary<long, int> edgeToSplitVertex,
            Dictionary<long, FaceCuts> triCuts,
            int faceIndex,
            int subTriangleIndex,
            int a,
            int b,
            int c,
            Point2d p,
            Point2d q,
            double tolerance,
            double tol2)
        {
            if (mesh == null)
                return;

            var mv = mesh.Vertices;
            Point3d pA = mv.Point3dAt(a);
            Point3d pB = mv.Point3dAt(b);
            Point3d pC = mv.Point3dAt(c);

            Point2d a2 = new Point2d(pA.X, pA.Y);
            Point2d b2 = new Point2d(pB.X, pB.Y);
            Point2d c2 = new Point2d(pC.X, pC.Y);

            // 端点落在顶点上（或靠近顶点）
            int startVertex = -1;
            int endVertex = -1;

            // If an endpoint is near several corners, the first in a, b, c order is taken.
            if (DistanceSquared(p, a2) <= tol2) startVertex = a;
            else if (DistanceSquared(p, b2) <= tol2) startVertex = b;
            else if (DistanceSquared(p, c2) <= tol2) startVertex = c;

            if (DistanceSquared(q, a2) <= tol2) endVertex = a;
            else if (DistanceSquared(q, b2) <= tol2) endVertex = b;
            else if (DistanceSquared(q, c2) <= tol2) endVertex = c;

            // 线段经过顶点
            int passThroughV = -1;
            // A vertex that the segment crosses overrides the start vertex, so a one-cut rebuild
            // anchors on it.
            if (Intersection2d.IsPointOnSegment(p, q, a2, tolerance) && IsPassThroughAtVertex(p, q, b2, c2)) passThroughV = a;
            else if (Intersection2d.IsPointOnSegment(p, q, b2, tolerance) && IsPassThroughAtVertex(p, q, c2, a2)) passThroughV = b;
            else if (Intersection2d.IsPointOnSegment(p, q, c2, tolerance) && IsPassThroughAtVertex(p, q, a2, b2)) passThroughV = c;

            if (passThroughV >= 0)
            {
                startVertex = passThroughV;
            }

            int onAB = -1;
            int onBC = -1;
            int onCA = -1;

            if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, a2, b2, tolerance, out Point2d hitAB))
            {
                onAB = GetOrCreateEdgeVertex(mesh, edgeToSplitVertex, a, b, pA, pB, hitAB, tol2);
            }
            if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, b2, c2, tolerance, out Point2d hitBC))
            {
                onBC = GetOrCreateEdgeVertex(mesh, edgeToSplitVertex, b, c, pB, pC, hitBC, tol2);
            }
            if (Intersection2d.TryProperIntersectionExcludingEndpoints(p, q, c2, a2, tolerance, out Point2d hitCA))
            {
                onCA = GetOrCreateEdgeVertex(mesh, edgeToSplitVertex, c, a, pC, pA, hitCA, tol2);
            }

            // Segments that touch neither a corner nor an edge leave no record, so the triangle is
            // later emitted unchanged.
            if (onAB < 0 && onBC < 0 && onCA < 0 && startVertex < 0 && endVertex < 0)
                return;

            // One record serves all segments touching the triangle; each later hit overwrites the
            // matching field.
            long key = TriKey(faceIndex, subTriangleIndex);
            if (!triCuts.TryGetValue(key, out FaceCuts cuts))
            {
                cuts = new FaceCuts();
                triCuts[key] = cuts;
            }

            if (startVertex >= 0)
            {
                cuts.StartVertex = startVertex;
            }
            if (endVertex >= 0)
            {
                cuts.EndVertex = endVertex;
            }
            if (onAB >= 0)
            {
                cuts.OnAB = onAB;
            }
            if (onBC >= 0)
            {
                cuts.OnBC = onBC;
            }
            if (onCA >= 0)
            {
                cuts.OnCA = onCA;
            }
        }

        /// <summary>
        /// Rebuilds one triangle from its cut record using the same cases as TrySplit, but adds
        /// faces only through AddTriangleFaceIfNonDegenerate. A split vertex that snapped onto a
        /// corner can repeat an index, and such triangles are dropped instead of added.
        /// </summary>
        private static void AppendTriangleWithCuts(
            Mesh outMesh,
            int a,
            int b,
            int c,
            FaceCuts cuts)
        {
            if (outMesh == null)
                return;

            // A null record means an uncut triangle, which is added whole if its indices are
            // distinct.
            if (cuts == null)
            {
                AddTriangleFaceIfNonDegenerate(outMesh, a, b, c);
                return;
            }

            // Edge hits hold vertex indices in outMesh, which at this point has the same vertices
            // as the mesh they were created in.
            int onAB = cuts.OnAB;
            int onBC = cuts.OnBC;
            int onCA = cuts.OnCA;

            // 与 TrySplit 的重建策略保持一致：只创建非退化三角形。
            int addedTris = 0;

            // Two edge hits follow the same three-triangle layouts as TrySplit, chosen by which
            // pair of edges was hit.
            if (cuts.Count == 2 && onAB >= 0 && onCA >= 0)
            {
                if (AddTriangleFaceIfNonDegenerate(outMesh, a, onAB, onCA)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, onAB, b, c)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, onAB, c, onCA)) addedTris++;
            }
            else if (cuts.Count == 2 && onAB >= 0 && onBC >= 0)
            {
                if (AddTriangleFaceIfNonDegenerate(outMesh, b, onBC, onAB)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, a, onAB, onBC)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, a, onBC, c)) addedTris++;
            }
            else if (cuts.Count == 2 && onBC >= 0 && onCA >= 0)
            {
                if (AddTriangleFaceIfNonDegenerate(outMesh, c, onCA, onBC)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, b, onBC, onCA)) addedTris++;
                if (AddTriangleFaceIfNonDegenerate(outMesh, b, onCA, a)) addedTris++;
            }
            else if (cuts.Count == 1)
            {
                // One edge hit needs a corner anchor; without one the triangle is kept whole.
                int anchor = cuts.StartVertex >= 0 ? cuts.StartVertex : cuts.EndVertex;
                if (anchor < 0)
                {
                    AddTriangleFaceIfNonDegenerate(outMesh, a, b, c);
                    return;
                }

                if (onBC >= 0 && anchor == a)
                {
                    if (AddTriangleFaceIfNonDegenerate(outMesh, a, b, onBC)) addedTris++;
                    if (AddTriangleFaceIfNonDegenerate(outMesh, a, onBC, c)) addedTris++;
                }
                else if (onCA >= 0 && anchor == b)
                {
                    if (AddTriangleFaceIfNonDegenerate(outMesh, b, c, onCA)) addedTris++;
                    if (AddTriangleFaceIfNonDegenerate(outMesh, b, onCA, a)) addedTris++;
                }
                else if (onAB >= 0 && anchor == c)
                {
                    if (AddTriangleFaceIfNonDegenerate(outMesh, c, a, onAB)) addedTris++;
                    if (AddTriangleFaceIfNonDegenerate(outMesh, c, onAB, b)) addedTris++;
                }
                else
                {
                    if (AddTriangleFaceIfNonDegenerate(outMesh, a, b, c)) addedTris++;
                }
            }
            else
            {
                if (AddTriangleFaceIfNonDegenerate(outMesh, a, b, c)) addedTris++;
            }

            // 最终兜底：确保至少保留原三角形（即便出现异常情况）
            if (addedTris == 0)
            {
                // If every sub-triangle was rejected, the original triangle is tried once more so
                // the face does not disappear from the cut mesh.
                AddTriangleFaceIfNonDegenerate(outMesh, a, b, c);
            }
        }

        /// <summary>
        /// Adds a triangle only if all three indices are non-negative and distinct; returns false,
        /// adding nothing, when the checks fail or AddFace throws.
        /// </summary>
        private static bool AddTriangleFaceIfNonDegenerate(Mesh mesh, int a, int b, int c)
        {
            if (mesh == null)
                return false;
            if (a < 0 || b < 0 || c < 0)
                return false;
            // Repeated indices arise when a split vertex snapped to a corner, and such a triangle
            // would have no area.
            if (a == b || b == c || c == a)
                return false;

            try
            {
                // The index range is not checked here; any exception from AddFace is swallowed and
                // reported as false.
                mesh.Faces.AddFace(a, b, c);
                return true;
            }
            catch
            {
                // 理论上不该发生：避免因重建异常导致整张 cutMesh 为空
                return false;
            }
        }

        /// <summary>
        /// Both a stopwatch and a positive budget are required; with either missing this always
        /// reports false, so the work runs to completion.
        /// </summary>
        private static bool IsTimedOut(Stopwatch stopwatch, int timeBudgetMs)
        {
            // The check is inclusive, so a budget of 200 ms reports timed out at exactly 200 ms
            // elapsed.
            return stopwatch != null && timeBudgetMs > 0 && stopwatch.ElapsedMilliseconds >= timeBudgetMs;
        }

        /// <summary>
        /// Tests containment by the signs of three orientation values, which works for either
        /// winding, and then rejects points outside the triangle's box padded by the tolerance.
        /// </summary>
        private static bool IsPointInTriangle(Point2d p, Point2d a, Point2d b, Point2d c, double tolerance)
        {
            // 2D 点在三角形内（使用 Robust Orient2d；自动处理 CCW/CW，并允许 tolerance 作为轻度宽松）
            double o1 = RobustPredicates2d.Orient2d(a, b, p);
            double o2 = RobustPredicates2d.Orient2d(b, c, p);
            double o3 = RobustPredicates2d.Orient2d(c, a, p);

            // A zero orientation counts as neither sign, so points on an edge or corner pass this
            // part of the test.
            bool hasNeg = (o1 < 0.0) || (o2 < 0.0) || (o3 < 0.0);
            bool hasPos = (o1 > 0.0) || (o2 > 0.0) || (o3 > 0.0);

            // Mixed signs put the point outside the triangle for either winding.
            if (hasNeg && hasPos) return false;

            // For a degenerate triangle all orientations can be zero, so this padded box is what
            // limits the accepted points.
            double minX = Math.Min(a.X, Math.Min(b.X, c.X)) - tolerance;
            double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)) - tolerance;
            double maxX = Math.Max(a.X, Math.Max(b.X, c.X)) + tolerance;
            double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)) + tolerance;
            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            return true;
        }

        /// <summary>
        /// Interpolates Z at p from the three corners using 2D barycentric weights, each weight
        /// being an orientation ratio.
        /// </summary>
        private static double InterpolateZBarycentric(
            Point2d a,
            Point2d b,
            Point2d c,
            double za,
            double zb,
            double zc,
            Point2d p)
        {
            // 2D 重心坐标插值（用于插点时补 Z）
            double denom = RobustPredicates2d.Orient2d(a, b, c);
            // A triangle with near zero area in XY has no usable weights, so the mean of the three
            // heights is returned.
            if (Math.Abs(denom) <= 1e-20) return (za + zb + zc) / 3.0;

            // For a = (0,0), b = (1,0), c = (0,1) with heights 0, 1, 2 and p = (0.25,0.25), the
            // weights are 0.5, 0.25 and 0.25, so Z = 0.75.
            double wa = RobustPredicates2d.Orient2d(b, c, p) / denom;
            double wb = RobustPredicates2d.Orient2d(c, a, p) / denom;
            double wc = 1.0 - wa - wb;

            return za * wa + zb * wb + zc * wc;
        }

        /// <summary>
        /// Assigns each triangle of splitMesh to inside or outside by testing its projected
        /// centroid against the boundary polygon. It copies vertices on demand so that each output
        /// mesh holds only the vertices its faces use. Faces are read as triangles through A, B and
        /// C.
        /// </summary>
        private static void SplitByContainment(
            Mesh splitMesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            out Mesh inside,
            out Mesh outside)
        {
            inside = new Mesh();
            outside = new Mesh();

            // 为了避免重复 Add 导致顶点爆炸：按原始 vertex index 建一张映射
            var insideMap = new Dictionary<int, int>(4096);
            // Separate maps are kept because a vertex on the cut belongs to faces on both sides
            // and must be created once in each output.
            var outsideMap = new Dictionary<int, int>(4096);

            var srcVerts = splitMesh.Vertices;
            var srcFaces = splitMesh.Faces;
            int faceCount = srcFaces.Count;

            for (int fi = 0; fi < faceCount; fi++)
            {
                MeshFace f = srcFaces[fi];
                int ia = f.A;
                int ib = f.B;
                int ic = f.C;

                Point3d pa = srcVerts.Point3dAt(ia);
                Point3d pb = srcVerts.Point3dAt(ib);
                Point3d pc = srcVerts.Point3dAt(ic);

                // 2D 投影重心
                double cx = (pa.X + pb.X + pc.X) / 3.0;
                double cy = (pa.Y + pb.Y + pc.Y) / 3.0;
                Point2d pCenter = new Point2d(cx, cy);

                // Centroids of triangles produced by the cut lie off the boundary line, so their
                // side is clear; the containment call applies the tolerance on its own terms.
                bool isInside = PointInPolygon2d.Contains(boundaryPolyline2d, pCenter, tolerance);

                // Every face goes to exactly one of the two meshes, so no triangle is lost or
                // duplicated by the separation.
                if (isInside)
                {
                    int na = MapVertex(inside, insideMap, ia, pa);
                    int nb = MapVertex(inside, insideMap, ib, pb);
                    int nc = MapVertex(inside, insideMap, ic, pc);
                    inside.Faces.AddFace(na, nb, nc);
                }
                else
                {
                    int na = MapVertex(outside, outsideMap, ia, pa);
                    int nb = MapVertex(outside, outsideMap, ib, pb);
                    int nc = MapVertex(outside, outsideMap, ic, pc);
                    outside.Faces.AddFace(na, nb, nc);
                }
            }

            // 整理
            inside.Vertices.CombineIdentical(true, true);
            // The preceding merge welds equal positions in the inside mesh before unused vertices
            // are culled and it is compacted.
            inside.Vertices.CullUnused();
            inside.Normals.ComputeNormals();
            inside.Compact();

            outside.Vertices.CombineIdentical(true, true);
            outside.Vertices.CullUnused();
            outside.Normals.ComputeNormals();
            outside.Compact();
        }

        /// <summary>
        /// Returns the vertex in mesh for a source index, creating it at p on first use; later
        /// faces reusing the source index get the same new index.
        /// </summary>
        private static int MapVertex(Mesh mesh, Dictionary<int, int> map, int oldIndex, Point3d p)
        {
            if (map.TryGetValue(oldIndex, out int newIndex))
            {
                return newIndex;
            }

            int created = mesh.Vertices.Add(p);
            map[oldIndex] = created;
            return created;
        }

        /// <summary>
        /// Returns the vertex index for a boundary hit on edge vi0 to vi1, reusing a corner when
        /// the hit is within tolerance of it and otherwise one split vertex per edge. A new vertex
        /// is appended to mesh with Z linear along the edge, and the map lets the neighbouring
        /// triangle reuse it.
        /// </summary>
        private static int GetOrCreateEdgeVertex(
            Mesh mesh,
            Dictionary<long, int> edgeToSplitVertex,
            int vi0,
            int vi1,
            Point3d p0,
            Point3d p1,
            Point2d hit2d,
            double tol2)
        {
            // 将交点吸附到端点（避免重复顶点/面积退化）
            Point3d hit3 = new Point3d(hit2d.X, hit2d.Y, 0.0);

            // Corner snapping compares XY only, since the hit carries no Z.
            if (hit3.DistanceToSquared(new Point3d(p0.X, p0.Y, 0.0)) <= tol2)
            {
                return vi0;
            }
            if (hit3.DistanceToSquared(new Point3d(p1.X, p1.Y, 0.0)) <= tol2)
            {
                return vi1;
            }

            // The key ignores direction, so triangles that traverse the shared edge in opposite
            // orders find the same entry; a later hit on an already split edge returns the first
            // split vertex.
            long key = EdgeKey(vi0, vi1);
            if (edgeToSplitVertex.TryGetValue(key, out int existing))
            {
                return existing;
            }

            // 插入新顶点：按边做线性插值求 Z

            double t = ComputeEdgeT(new Point2d(p0.X, p0.Y), new Point2d(p1.X, p1.Y), hit2d);
            // A projection at or beyond either end is clamped to that corner instead of creating a
            // vertex off the edge.
            if (t <= 0.0) return vi0;
            if (t >= 1.0) return vi1;

            // Z follows the edge linearly: heights 10 and 20 at t = 0.25 give 12.5.
            double z = p0.Z + (p1.Z - p0.Z) * t;
            int vi = mesh.Vertices.Add(hit2d.X, hit2d.Y, z);
            edgeToSplitVertex[key] = vi;
            return vi;
        }

        /// <summary>
        /// Returns the parameter of p's projection onto the line through a and b, unclamped, and 0
        /// for an edge of near zero length.
        /// </summary>
        private static double ComputeEdgeT(Point2d a, Point2d b, Point2d p)
        {
            // p 在线段 ab 上的投影位置（按平方距离最小）
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double l2 = vx * vx + vy * vy;
            if (l2 <= 1e-20) return 0.0;
            // With a = (0,0), b = (2,2) and p = (2,0), t = (2·2 + 0·2) / 8 = 0.5.
            return ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2;
        }

        /// <summary>
        /// Packs an unordered index pair into one key with the larger index in the high 32 bits, so
        /// (7,3) and (3,7) both give 7·2^32 + 3.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            uint ua = (uint)Math.Min(a, b);
            uint ub = (uint)Math.Max(a, b);
            // Indices are cast to unsigned before shifting so the low half is not sign extended
            // into the high half.
            return ((long)ub << 32) | ua;
        }

        /// <summary>
        /// Squared XY distance, compared against squared tolerances to avoid square roots.
        /// </summary>
        private static double DistanceSquared(Point2d a, Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Checks whether the line through pq separates the other two corners of a triangle, or
        /// runs through one of them, which with the on-segment test means pq crosses the triangle
        /// at a vertex.
        /// </summary>
        private static bool IsPassThroughAtVertex(Point2d p, Point2d q, Point2d other1, Point2d other2)
        {
            // 判断线段 pq 是否“穿过”当前顶点（而不是刚好端点落在顶点上）
            // 经典做法：看 other1/other2 是否在线段方向两侧，或其中一个正好在线段上。
            double s1 = RobustPredicates2d.Orient2d(p, q, other1);
            double s2 = RobustPredicates2d.Orient2d(p, q, other2);

            // 只要其中一个刚好落在线段上，就认为 pq 经过了该顶点
            if (s1 == 0.0 || s2 == 0.0)
                return true;

            // Strictly opposite signs put the two corners on different sides of the line, so it
            // enters the triangle through the shared vertex.
            return (s1 > 0.0 && s2 < 0.0) || (s1 < 0.0 && s2 > 0.0);
        }

        /// <summary>
        /// Collects, for one triangle, the vertex indices where boundary segments hit its edges and
        /// any corner a segment starts, ends or passes through. A value of -1 marks an unset field.
        /// </summary>
        private sealed class FaceCuts
        {
            // 最常见：线切过两条边 -> 2 个切点
            public int Count
            {
                // Counts only edge hits, so start and end vertices do not affect which rebuild
                // case is chosen.
                get
                {
                    int cnt = 0;
                    if (OnAB >= 0) cnt++;
                    if (OnBC >= 0) cnt++;
                    if (OnCA >= 0) cnt++;
                    return cnt;
                }
            }

            /// <summary>
            /// Each field holds at most one vertex, so a later segment that hits the same edge
            /// replaces the earlier value.
            /// </summary>
            public int OnAB = -1;
            public int OnBC = -1;
            public int OnCA = -1;

            // 顶点处理（避免端点落在顶点上时重复插入 / 造成 T-junction）
            public int StartVertex = -1;
            /// <summary>
            /// EndVertex is used as the one-cut anchor only when StartVertex is unset.
            /// </summary>
            public int EndVertex = -1;
        }
    }
}
