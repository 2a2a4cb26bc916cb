/*
 * Locally densifies a mesh in a strip around one or more 2D loop polylines, in up to three passes.
 * Each pass rebuilds a TriangleGridIndex2d over the current mesh and gathers the faces the index
 * reports for each loop segment's bounding box widened by a radius. It splits quads into
 * triangles, then splits the longest topology edge of triangles that are too long for their
 * distance from the nearest loop or that have an angle under 30 degrees. Limits are a face cap, a
 * split budget, an optional time budget and a pass with no split. Only a run that ends through the
 * pass loop reaches the final vertex merge and cull.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.Geometry;
using RenmeTor.TerrainEdit.Geometry.Spatial;

namespace RenmeTor.TerrainEdit.Geometry.Remesh
{
    /// <summary>
    /// 轻量 CDT-like 精化器：在提取出的 band mesh 上做受控的局部加密，并合并重复顶点
    /// </summary>
    internal static class BandCdtLikeRefiner
    {
        /// <summary>
        /// 在 band mesh 上做受控的局部加密。
        /// 策略：
        /// 1) 建立空间网格索引（TriangleGridIndex2d）；
        /// 2) 沿各 loop 折线逐段扩展包围盒，收集候选三角形；
        /// 3) 对 band 宽度范围内、边过长或有小角的三角形，在最长边中点切分；
        /// 最多 3 轮，受面数、切分次数和时间预算限制。
        /// </summary>
        public static void RefineInPlace(Mesh mesh, IReadOnlyList<Loop2dContext> loops, double tolerance, int maxFaces, Stopwatch stopwatch, int timeBudgetMs, bool restrictToBand = true)
        {
            // stopwatch is read only when timeBudgetMs > 0, so it may be null otherwise.
            if (mesh == null || loops == null || loops.Count == 0) return;
            if (mesh.Faces.Count <= 0) return;
            if (maxFaces > 0 && mesh.Faces.Count >= maxFaces) return;
            if (timeBudgetMs > 0 && stopwatch.ElapsedMilliseconds >= timeBudgetMs) return;

            // An angle below 30 degrees has a cosine above this value, which is what
            // HasAngleBelowCosThreshold tests.
            double bandMinCos = Math.Cos(Math.PI / 6.0); // cos(30°)

            // 硬上限：绝对不允许顶点爆炸
            int hardMaxFaces = maxFaces > 0 ? maxFaces : int.MaxValue;
            // The split budget is twice the remaining face headroom, clamped to 500..9000.
            // Example: maxFaces 10000 with 8000 faces gives 4000, and with 9800 faces gives 400,
            // raised to 500. maxFaces <= 0 leaves the headroom near int.MaxValue, clamped to 9000.
            // The long arithmetic keeps the doubling from overflowing int.
            int budgetLeft = (int)Math.Min(9000L, Math.Max(500L, ((long)hardMaxFaces - mesh.Faces.Count) * 2));
            int splitsDone = 0;

            for (int pass = 0; pass < 3; pass++)
            {
                bool changedAny = false;

                // 空间索引：单元大小取包围盒对角线的 1/128（下限 tolerance * 50）
                var bbox = mesh.GetBoundingBox(true);
                double diag = bbox.IsValid ? bbox.Diagonal.Length : 0;
                // Example: a diagonal of 128 with tolerance 0.001 gives max(0.05, 1.0) = 1.0. An
                // invalid or zero-size box falls back to tolerance * 500.
                double cellSize = Math.Max(tolerance * 50.0, diag > 0 ? diag / 128.0 : tolerance * 500.0);

                // The index reflects the mesh at the start of the pass. Faces added by splits
                // during the pass are not in it until the next pass rebuilds it.
                var index = new TriangleGridIndex2d(mesh, cellSize);

                // 收集候选三角形：折线各段包围盒按半径扩展后查询
                var candidates = new HashSet<int>();

                for (int i = 0; i < loops.Count; i++)
                {
                    // A time-out here returns before the vertex merge and cull at the end.
                    if (timeBudgetMs > 0 && stopwatch.ElapsedMilliseconds >= timeBudgetMs) return;

                    var polyline = loops[i].Polyline2d;
                    if (polyline == null || polyline.Count < 2)
                        continue;

                    double bandWidth = loops[i].Width;
                    // When restricting to the band and the width exceeds tolerance, the search
                    // radius is the band width. Otherwise it is at least 50 tolerances and at
                    // least two grid cells.
                    double radius = restrictToBand && bandWidth > tolerance ? bandWidth : Math.Max(tolerance * 50.0, cellSize * 2.0);

                    // 约束：用整条折线扫一遍（不是只看两端端点）
                    for (int si = 0; si < polyline.Count - 1; si++)
                    {
                        var a = polyline[si];
                        var b = polyline[si + 1];

                        double minX = Math.Min(a.X, b.X) - radius;
                        double minY = Math.Min(a.Y, b.Y) - radius;
                        double maxX = Math.Max(a.X, b.X) + radius;
                        double maxY = Math.Max(a.Y, b.Y) + radius;

                        // Results go into a set, so a face reached from several segments or loops
                        // is processed once.
                        foreach (int ti in index.QueryByAabb(minX, minY, maxX, maxY))
                        {
                            candidates.Add(ti);
                        }
                    }
                }

                if (candidates.Count == 0) break;

                // 稍后要动态追加 face，先转成 List 确保枚举稳定（不能边枚举边 split）
                var list = new List<int>(candidates);

                // list grows when quad halves are appended, so Count is re-read on each iteration
                // and the new halves are also visited in this pass.
                for (int idx = 0; idx < list.Count; idx++)
                {
                    int ti = list[idx];

                    if (timeBudgetMs > 0 && stopwatch.ElapsedMilliseconds >= timeBudgetMs) return;
                    // Returning on the split budget, face cap or time leaves the mesh as it is and
                    // skips the vertex merge at the end.
                    if (splitsDone >= budgetLeft) return;
                    if (mesh.Faces.Count >= hardMaxFaces) return;
                    // Indices come from this pass's index; the range check skips any index beyond
                    // the current face count.
                    if (ti < 0 || ti >= mesh.Faces.Count) continue;

                    var face = mesh.Faces[ti];

                    // quad 先拆成两个三角形
                    if (face.IsQuad)
                    {
                        int appended;
                        if (!TryTriangulateQuadFaceInPlace(mesh, ti, out appended))
                            continue;

                        // The appended half (A,C,D) is queued for the same checks as its sibling.
                        if (appended >= 0)
                            list.Add(appended);

                        // The face is re-read because SetFace replaced it with triangle (A,B,C).
                        face = mesh.Faces[ti];
                    }

                    if (!face.IsTriangle)
                        continue;

                    // 取三角形质心
                    var verts = mesh.Vertices;
                    // The centroid uses X and Y only, so loop distances are measured in the plane.
                    // The edge lengths further down are 3D distances.
                    var pA = verts.Point3dAt(face.A);
                    var pB = verts.Point3dAt(face.B);
                    var pC = verts.Point3dAt(face.C);

                    double cx = (pA.X + pB.X + pC.X) / 3.0;
                    double cy = (pA.Y + pB.Y + pC.Y) / 3.0;

                    var centroid = new Point2d(cx, cy);

                    // 找离质心最近的 loop
                    int loopIndex = -1;
                    double best = double.MaxValue;
                    // Picks the loop whose polyline is nearest the centroid by squared distance.
                    // Loops with fewer than two points are skipped, and when none remain the face
                    // is skipped.
                    for (int li = 0; li < loops.Count; li++)
                    {
                        var pl = loops[li].Polyline2d;
                        if (pl == null || pl.Count < 2) continue;
                        double d2 = Distance2d.PointToPolylineSquared(centroid, pl);
                        if (d2 < best) { best = d2; loopIndex = li; }
                    }
                    if (loopIndex < 0)
                        continue;

                    double bandWidth = loops[loopIndex].Width;
                    // A face whose nearest loop has no usable width is never refined, even if
                    // another loop is wide.
                    if (bandWidth <= tolerance)
                        continue;

                    double dist = Math.Sqrt(best);
                    if (restrictToBand)
                    {
                        if (dist > bandWidth * 1.05) // 只处理 band 宽度范围内的三角形
                            continue;
                    }

                    // 目标边长：离折线越远越大
                    double minEdgeTarget = Math.Max(tolerance * 10.0, bandWidth / 64.0);
                    // Example: bandWidth 6.4 and tolerance 0.001 give minEdgeTarget = max(0.01,
                    // 0.1) = 0.1 and maxEdgeTarget = max(0.2, 0.533) ≈ 0.533.
                    double maxEdgeTarget = Math.Max(minEdgeTarget * 2.0, bandWidth / 12.0);
                    double t = dist / bandWidth;
                    if (t < 0.0) t = 0.0;
                    if (t > 1.0) t = 1.0;

                    // Continuing that example, at dist 3.2 t = 0.5 and Smoothstep gives 0.5, so
                    // edgeTarget ≈ 0.317 and a longest edge above about 0.507 triggers a split.
                    double edgeTarget = Lerp(minEdgeTarget, maxEdgeTarget, Smoothstep(t));

                    double e01 = pA.DistanceTo(pB);
                    double e12 = pB.DistanceTo(pC);
                    double e20 = pC.DistanceTo(pA);
                    double edgeMax = Math.Max(e01, Math.Max(e12, e20));

                    // 检查是否存在小于 30° 的角
                    double edgeMin = Math.Min(e01, Math.Min(e12, e20));
                    bool hasBad = false;
                    // Nearly zero-length edges skip the angle test, so a degenerate triangle is
                    // split only if it is too long.
                    if (edgeMin > 1e-12)
                    {
                        hasBad = HasAngleBelowCosThreshold(e01, e12, e20, bandMinCos);
                    }

                    // 两个条件二选一：要么边太长，要么角太差
                    bool needEdge = edgeMax > edgeTarget * 1.6;
                    bool needAngle = hasBad;

                    // 角差且边并不极长时，不切（先避免把已经好的三角形也加密）
                    if (!needEdge && needAngle)
                    {
                        // 角差但边不长：如果边已经很短了，就不硬切
                        if (edgeMax <= minEdgeTarget * 1.2)
                            continue;
                    }

                    if (!needEdge && !needAngle)
                        continue;

                    // 在最长边中点切分
                    int[] edges;
                    // Topology queries and splits are wrapped, so any exception skips this face
                    // instead of ending refinement.
                    try
                    {
                        edges = mesh.TopologyEdges.GetEdgesForFace(ti);
                    }
                    catch
                    {
                        continue;
                    }
                    if (edges == null || edges.Length < 3)
                        continue;

                    int bestEdge = -1;
                    double bestLen = -1.0;
                    for (int ei = 0; ei < edges.Length; ei++)
                    {
                        int e = edges[ei];
                        Line line;
                        try { line = mesh.TopologyEdges.EdgeLine(e); }
                        catch { continue; }
                        double L = line.Length;
                        // Because the comparison is strict, the first of equally long edges wins;
                        // edges whose line cannot be read are ignored.
                        if (L <= bestLen) continue;
                        bestLen = L;
                        bestEdge = e;
                    }
                    if (bestEdge < 0) continue;

                    bool ok;
                    try
                    {
                        ok = mesh.TopologyEdges.SplitEdge(bestEdge, 0.5);
                    }
                    catch
                    {
                        ok = false;
                    }

                    if (ok)
                    {
                        splitsDone++;
                        changedAny = true;
                    }
                }

                // A pass with no successful split ends refinement, since the next pass would see
                // the same mesh.
                if (!changedAny) break;
            }

            // 加密结束后合并重复顶点并清理未使用顶点
            try
            {
                // Merges vertices at identical positions, ignoring normals and other per-vertex
                // data, then drops vertices no face uses. Exceptions are swallowed, so the refined
                // faces stand either way.
                mesh.Vertices.CombineIdentical(true, true);
                mesh.Vertices.CullUnused();
            }
            catch { }
        }

        /// <summary>
        /// Eases from 0 at s = 0 to 1 at s = 1 with zero slope at both ends. s = 0.5 maps to 0.5
        /// and s = 0.25 to 0.15625.
        /// </summary>
        private static double Smoothstep(double s)
        {
            // 3s^2 - 2s^3
            return 3.0 * s * s - 2.0 * s * s * s;
        }

        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        /// <summary>
        /// 检查三角形是否有任一角的余弦大于 cosMin（即角度小于阈值角）。
        /// 通过余弦定理逐个检查三角形的三个角度。
        /// </summary>
        private static bool HasAngleBelowCosThreshold(double e01, double e12, double e20, double cosMin)
        {
            // The three calls test the angles at A (between AB and CA, opposite BC), at B and at
            // C. Example: sides AB = 1, BC = 1, CA = √2 give cosines 0.707, 0 and 0.707, all below
            // 0.866, so nothing is flagged.
            if (SafeCos(e01, e20, e12) > cosMin) return true;
            if (SafeCos(e01, e12, e20) > cosMin) return true;
            return SafeCos(e12, e20, e01) > cosMin;
        }

        /// <summary>
        /// 余弦定理：给定两邻边 adj1、adj2 和对边 opp，返回两邻边夹角的余弦值。
        /// </summary>
        private static double SafeCos(double adj1, double adj2, double opp)
        {
            // A side product at or below 1e-20 returns 1, the cosine of a zero angle, so
            // degenerate input counts as a bad angle.
            double denom = 2.0 * adj1 * adj2;
            if (denom <= 1e-20) return 1.0;
            return (adj1 * adj1 + adj2 * adj2 - opp * opp) / denom;
        }

        /// <summary>
        /// 将 quad 面原位改造为两个三角面，并返回追加的那个三角面索引（appendedTriangleIndex）。
        /// 成功时，原 faceIndex 位置被替换为 (A,B,C)，新增 (A,C,D) 到 mesh.Faces.Count 的位置。
        /// </summary>
        private static bool TryTriangulateQuadFaceInPlace(Mesh mesh, int faceIndex, out int appendedTriangleIndex)
        {
            // A face that is not a quad returns true with appendedTriangleIndex = -1, so the
            // caller appends nothing. Cutting along the diagonal A–C keeps the A,B,C,D winding in
            // both halves.
            appendedTriangleIndex = -1;
            if (mesh == null || faceIndex < 0 || faceIndex >= mesh.Faces.Count)
                return false;

            var face = mesh.Faces[faceIndex];
            if (!face.IsQuad) return true;

            int a = face.A;
            int b = face.B;
            int c = face.C;
            int d = face.D;

            try
            {
                // 先把原面改成 tri1
                mesh.Faces.SetFace(faceIndex, a, b, c);

                // 追加 tri2
                appendedTriangleIndex = mesh.Faces.Count;
                // AddFace appends at the end, so the count read just before is the new face's
                // index.
                mesh.Faces.AddFace(a, c, d);
                return true;
            }
            catch
            {
                appendedTriangleIndex = -1;
                return false;
            }
        }
    }
}
