/*
 * Builds a triangle mesh whose edges lie near a user-given target length from a picked mesh, adds
 * it and hides the original. IsotropicRemesh copies the input into a vertex list V and a list F of
 * index triples. It then repeats five steps: split, collapse, valence flips, tangential smoothing,
 * and projection back onto the untouched input. Split and collapse mark removed faces with null
 * and leave unused vertices, so Compact runs after each of them to drop those and renumber the
 * indices. Every step rebuilds its edge-to-face, boundary and neighbor maps from F, so no
 * adjacency is carried from one step to the next.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace renmetor
{
    /// <summary>
    /// 在 Rhino 中执行真正各向同性的三角网格重拓扑（Isotropic Remeshing）。
    /// 
    /// 核心流程（迭代）：
    /// 1. 分割超过 4/3L 的长边 (Split)
    /// 2. 合并低于 4/5L 的短边 (Collapse)
    /// 3. 翻转边以均衡顶点度数 (Flip)
    /// 4. 光滑修正，将顶点投影回原网格表面 (Smooth)
    /// </summary>
    public class rsTriRemesh : Command
    {
        public rsTriRemesh()
        {
            Instance = this;
        }

        public static rsTriRemesh Instance { get; private set; }

        public override string EnglishName => "rsTriRemesh";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("请选择需要进行 TriRemesh(三角网格重拓扑) 的网格");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            Rhino.DocObjects.ObjRef objRef = go.Object(0);
            Mesh inputMesh = objRef.Mesh();
            if (inputMesh == null) return Result.Failure;

            // 计算一个建议的默认目标边长 (包围盒对角线的 1/20)
            var bbox = inputMesh.GetBoundingBox(true);
            double diag = bbox.Diagonal.Length;
            // Example: a bounding box diagonal of 100 gives a suggested target length of 5.
            double defaultLen = diag / 20.0;

            var gn = new GetNumber();
            gn.SetCommandPrompt("请输入目标三角形边长 (Target Edge Length)");
            gn.SetDefaultNumber(defaultLen);
            gn.SetLowerLimit(0.0001, false);
            gn.Get();
            if (gn.CommandResult() != Result.Success) return gn.CommandResult();
            double targetLen = gn.Number();

            // Iteration count is limited to 1 through 20 and defaults to 5.
            var gi = new GetInteger();
            gi.SetCommandPrompt("请输入迭代次数 (Iterations)");
            gi.SetDefaultInteger(5);
            gi.SetLowerLimit(1, false);
            gi.SetUpperLimit(20, false);
            gi.Get();
            if (gi.CommandResult() != Result.Success) return gi.CommandResult();
            int iterations = gi.Number();

            RhinoApp.WriteLine("正在执行各向同性三角网格重构 (Isotropic Remeshing)...");

            Mesh remeshedMesh = IsotropicRemesh(inputMesh, targetLen, iterations);

            // A null or invalid result fails the command without changing the document.
            if (remeshedMesh == null || !remeshedMesh.IsValid)
            {
                RhinoApp.WriteLine("TriRemesh 失败，未能生成有效网格。");
                return Result.Failure;
            }

            var guid = doc.Objects.AddMesh(remeshedMesh);
            doc.Objects.Hide(objRef.ObjectId, true);
            doc.Objects.Select(guid);
            doc.Views.Redraw();

            RhinoApp.WriteLine($"成功！目标边长={targetLen:F3}, 迭代={iterations}, 面数={remeshedMesh.Faces.Count}");
            return Result.Success;
        }

        /// <summary>
        /// 各向同性重三角化核心算法。
        /// 基于 Botsch &amp; Kobbelt (2004)。
        /// </summary>
        private Mesh IsotropicRemesh(Mesh inputMesh, double targetLen, int iterations)
        {
            // 先转成纯三角形网格
            Mesh work = inputMesh.DuplicateMesh();
            // Quads become two triangles each, so every face can be read through A, B and C alone.
            // Working on a duplicate leaves inputMesh intact as the projection target.
            work.Faces.ConvertQuadsToTriangles();
            work.Compact();

            // 将工作现场数据结构化
            var V = new List<Point3d>();
            var F = new List<int[]>();

            for (int i = 0; i < work.Vertices.Count; i++)
                V.Add(work.Vertices[i]);
            for (int i = 0; i < work.Faces.Count; i++)
            {
                var f = work.Faces[i];
                F.Add(new int[] { f.A, f.B, f.C });
            }

            // Example: a target of 3 gives a split limit of 4 and a collapse limit of 2.4; edges
            // between those lengths are left alone by both steps.
            double maxLen = targetLen * (4.0 / 3.0);
            double minLen = targetLen * (4.0 / 5.0);

            for (int iter = 0; iter < iterations; iter++)
            {
                RhinoApp.WriteLine($"  第 {iter + 1}/{iterations} 轮迭代 (V={V.Count}, F={F.Count})...");

                // Compact follows split and collapse because both leave null faces and orphaned
                // vertices. Flips replace faces in place, and smoothing and projection only move
                // points.
                SplitLongEdges(V, F, maxLen);
                Compact(V, F);
                CollapseShortEdges(V, F, minLen, maxLen);
                Compact(V, F);
                EqualizeValences(V, F);
                TangentialSmooth(V, F);
                // Projection targets the original input, not the working copy, so drift from
                // smoothing is undone every iteration.
                ProjectToSurface(V, inputMesh);
            }

            return BuildMesh(V, F);
        }

        // ----------------------------------------------------------------
        // Split
        // ----------------------------------------------------------------
        private void SplitLongEdges(List<Point3d> V, List<int[]> F, double maxLen)
        {
            double maxLenSq = maxLen * maxLen;

            // Up to 50 rounds. Each round rebuilds the edge map and splits edges longer than
            // maxLen, longest first. It stops early once none remain, and halves made in one round
            // are tested again in the next.
            for (int round = 0; round < 50; round++)
            {
                var edgeFaces = BuildEdgeFaces(F);
                var splits = new List<((int A, int B), double)>();

                foreach (var kv in edgeFaces)
                {
                    double d = DistSq(V[kv.Key.A], V[kv.Key.B]);
                    if (d > maxLenSq)
                        splits.Add((kv.Key, d));
                }

                if (splits.Count == 0) break;
                splits.Sort((x, y) => y.Item2.CompareTo(x.Item2));

                // Faces split this round. Once a face is replaced the edge map is out of date, so
                // an edge touching such a face waits for the next round.
                var faceSplit = new HashSet<int>();
                foreach (var (edge, _) in splits)
                {
                    int a = edge.A, b = edge.B;
                    if (!edgeFaces.ContainsKey(edge)) continue;
                    var fids = edgeFaces[edge];

                    bool skip = false;
                    foreach (int fid in fids)
                        if (faceSplit.Contains(fid) || F[fid] == null) { skip = true; break; }
                    if (skip) continue;

                    // The midpoint is appended, so its index is the old vertex count; it is shared
                    // by the faces on both sides of the edge.
                    int mid = V.Count;
                    V.Add(Mid(V[a], V[b]));

                    foreach (int fid in fids)
                    {
                        var f = F[fid];
                        int common = -1, ea = -1, eb = -1;
                        for (int i = 0; i < 3; i++)
                        {
                            if (f[i] == a) ea = i;
                            else if (f[i] == b) eb = i;
                            else common = f[i];
                        }
                        // A face without a third distinct vertex is left as it is.
                        if (common == -1) continue;

                        faceSplit.Add(fid);
                        F[fid] = null;

                        // If b follows a in the face's winding, the halves keep the a→mid→b order;
                        // otherwise they use b→mid→a, so both new faces keep the original
                        // orientation. Example: face [a, b, c] has ea 0 and eb 1 and becomes [a,
                        // mid, c] and [mid, b, c].
                        if ((ea + 1) % 3 == eb)
                        {
                            F.Add(new int[] { a, mid, common });
                            F.Add(new int[] { mid, b, common });
                        }
                        else
                        {
                            F.Add(new int[] { b, mid, common });
                            F.Add(new int[] { mid, a, common });
                        }
                    }
                }
            }
        }

        // ----------------------------------------------------------------
        // Collapse
        // ----------------------------------------------------------------
        private void CollapseShortEdges(List<Point3d> V, List<int[]> F, double minLen, double maxLen)
        {
            double minLenSq = minLen * minLen;
            double maxLenSq = maxLen * maxLen;

            // Up to 50 rounds, shortest edges first. The edge map, boundary set and neighbor sets
            // are built once per round from F.
            for (int round = 0; round < 50; round++)
            {
                var edgeFaces = BuildEdgeFaces(F);
                var bVerts = FindBoundaryVerts(edgeFaces);
                var allN = BuildAllNeighbors(F);

                var colls = new List<((int A, int B), double)>();
                foreach (var kv in edgeFaces)
                {
                    double d = DistSq(V[kv.Key.A], V[kv.Key.B]);
                    if (d < minLenSq) colls.Add((kv.Key, d));
                }
                if (colls.Count == 0) break;
                colls.Sort((x, y) => x.Item2.CompareTo(y.Item2));

                // Vertices merged away this round; edges touching them are skipped because their
                // entries are out of date.
                var removed = new HashSet<int>();
                bool any = false;

                foreach (var (edge, _) in colls)
                {
                    int a = edge.A, b = edge.B;
                    if (removed.Contains(a) || removed.Contains(b)) continue;

                    bool ab = bVerts.Contains(a), bb = bVerts.Contains(b);
                    // An edge with both ends on the boundary is never collapsed.
                    if (ab && bb) continue;

                    int keep, rm;
                    Point3d np;
                    // A boundary end stays fixed and absorbs the other end. When both ends are
                    // interior, b is kept and moved to the midpoint.
                    if (ab) { keep = a; rm = b; np = V[keep]; }
                    else if (bb) { keep = b; rm = a; np = V[keep]; }
                    else { keep = b; rm = a; np = Mid(V[a], V[b]); }

                    // The collapse is rejected if the new position would lie farther than maxLen
                    // from any neighbor of the removed vertex.
                    bool valid = true;
                    if (allN.ContainsKey(rm))
                        foreach (int n in allN[rm])
                            if (n != keep && DistSq(np, V[n]) > maxLenSq)
                            { valid = false; break; }
                    if (!valid) continue;

                    V[keep] = np;

                    // Every face is scanned and rm is replaced by keep. Faces left with a repeated
                    // index, such as the faces on the collapsed edge, are set to null for Compact
                    // to remove.
                    for (int f = 0; f < F.Count; f++)
                    {
                        if (F[f] == null) continue;
                        for (int j = 0; j < 3; j++) if (F[f][j] == rm) F[f][j] = keep;
                        if (F[f][0] == F[f][1] || F[f][1] == F[f][2] || F[f][0] == F[f][2]) F[f] = null;
                    }
                    removed.Add(rm);
                    any = true;
                }
                // Stops when a round collapses nothing, for example when every short edge is
                // blocked by the checks above.
                if (!any) break;
            }
        }

        // ----------------------------------------------------------------
        // Flip — 通过翻转边均衡顶点度数 (valence)，这是各向同性化的核心步骤！
        // 每个顶点的目标度数：边界 4，内部 6
        // ----------------------------------------------------------------
        private void EqualizeValences(List<Point3d> V, List<int[]> F)
        {
            // 构建边→面映射（需要显式存储所有边）
            var edgeFaces = BuildEdgeFaces(F);
            var boundaryVerts = FindBoundaryVerts(edgeFaces);

            // 构建相邻表
            var adj = BuildAllNeighbors(F);

            // 遍历内部边（恰好共享 2 个面）
            var flipped = new HashSet<int>(); // 本轮已翻转的面，避免冲突

            // One pass over interior edges. adj is updated after each flip so later edges see
            // current valences; edgeFaces is not, so faces already flipped are skipped through
            // flipped.
            foreach (var kv in edgeFaces)
            {
                if (kv.Value.Count != 2) continue; // 只处理内部边

                int fA = kv.Value[0], fB = kv.Value[1];
                if (F[fA] == null || F[fB] == null) continue;
                if (flipped.Contains(fA) || flipped.Contains(fB)) continue;

                // 边的两个端点和两个对角顶点
                int v0 = kv.Key.A, v1 = kv.Key.B;
                int opA = OppositeVertex(F[fA], v0, v1);
                int opB = OppositeVertex(F[fB], v0, v1);
                // Skips degenerate faces and edges whose two faces have the same opposite vertex.
                if (opA == -1 || opB == -1 || opA == opB) continue;
                // 对角顶点已相连时翻转会产生重复边
                if (adj.ContainsKey(opA) && adj[opA].Contains(opB)) continue;

                // 当前度数偏差
                int targetV0 = boundaryVerts.Contains(v0) ? 4 : 6;
                int targetV1 = boundaryVerts.Contains(v1) ? 4 : 6;
                int targetOpA = boundaryVerts.Contains(opA) ? 4 : 6;
                int targetOpB = boundaryVerts.Contains(opB) ? 4 : 6;

                int curV0 = adj.ContainsKey(v0) ? adj[v0].Count : 0;
                int curV1 = adj.ContainsKey(v1) ? adj[v1].Count : 0;
                int curOpA = adj.ContainsKey(opA) ? adj[opA].Count : 0;
                int curOpB = adj.ContainsKey(opB) ? adj[opB].Count : 0;

                // Example: interior v0 and v1 of valence 7 with interior opA and opB of valence 5
                // give 1+1+1+1 = 4 before and 0 after, so the edge flips. A flip that leaves the
                // sum unchanged is skipped.
                int devBefore = Math.Abs(curV0 - targetV0) + Math.Abs(curV1 - targetV1)
                              + Math.Abs(curOpA - targetOpA) + Math.Abs(curOpB - targetOpB);

                // 翻转后: v0 -1, v1 -1, opA +1, opB +1
                int devAfter = Math.Abs(curV0 - 1 - targetV0) + Math.Abs(curV1 - 1 - targetV1)
                             + Math.Abs(curOpA + 1 - targetOpA) + Math.Abs(curOpB + 1 - targetOpB);

                if (devAfter >= devBefore) continue; // 翻转不会改善

                // 翻转：将 fA 和 fB 替换为以 opA-opB 为新边的两个三角形
                var origNormA = FaceNormal(V, F[fA]);
                var origNormB = FaceNormal(V, F[fB]);

                // 为每个新三角形选择与原法线方向更一致的顶点顺序
                int[] candA1 = new int[] { v0, opB, opA };
                int[] candA2 = new int[] { v0, opA, opB };
                // Vector3d * Vector3d is the dot product; of the two vertex orders, the one whose
                // normal agrees more with the old face's normal is kept.
                int[] newA = FaceNormal(V, candA1) * origNormA > FaceNormal(V, candA2) * origNormA ? candA1 : candA2;
                int[] candB1 = new int[] { v1, opA, opB };
                int[] candB2 = new int[] { v1, opB, opA };
                int[] newB = FaceNormal(V, candB1) * origNormB > FaceNormal(V, candB2) * origNormB ? candB1 : candB2;

                // 仅当法线不反转（且不退化）时才翻转
                if (FaceNormal(V, newA) * origNormA <= 0 || FaceNormal(V, newB) * origNormB <= 0)
                    continue;

                // Faces are replaced in place, so F keeps its indices and no Compact is needed
                // after this step.
                F[fA] = newA;
                F[fB] = newB;
                flipped.Add(fA);
                flipped.Add(fB);

                // 更新 adjacency
                if (adj.ContainsKey(v0)) adj[v0].Remove(v1);
                if (adj.ContainsKey(v1)) adj[v1].Remove(v0);
                if (!adj.ContainsKey(opA)) adj[opA] = new HashSet<int>();
                if (!adj.ContainsKey(opB)) adj[opB] = new HashSet<int>();
                adj[opA].Add(opB);
                adj[opB].Add(opA);
            }
        }

        // ----------------------------------------------------------------
        // Smooth (Tangential) — 切向平滑
        // ----------------------------------------------------------------
        private void TangentialSmooth(List<Point3d> V, List<int[]> F, double weight = 0.5)
        {
            // Moves each interior vertex halfway toward the centroid of its neighbors, within the
            // tangent plane only, so points spread evenly without leaving the surface.
            var adj = BuildAllNeighbors(F);
            var edgeFaces = BuildEdgeFaces(F);
            var boundaryVerts = FindBoundaryVerts(edgeFaces);

            // New positions are computed from old positions only and copied back at the end, so
            // the visiting order does not change the result.
            var newPos = new Point3d[V.Count];
            for (int i = 0; i < V.Count; i++)
                newPos[i] = V[i];

            // 预计算每个顶点被相邻面的平均法线（用于切向投影）
            var vertexNormals = new Vector3d[V.Count];
            foreach (var f in F)
            {
                if (f == null) continue;
                var n = FaceNormal(V, f);
                vertexNormals[f[0]] += n;
                vertexNormals[f[1]] += n;
                vertexNormals[f[2]] += n;
            }

            foreach (var kv in adj)
            {
                int vid = kv.Key;
                // Boundary vertices are never moved here, which keeps the outline in place.
                if (boundaryVerts.Contains(vid)) continue;
                if (kv.Value.Count == 0) continue;

                // 计算邻域质心
                double cx = 0, cy = 0, cz = 0;
                foreach (int nid in kv.Value)
                {
                    cx += V[nid].X;
                    cy += V[nid].Y;
                    cz += V[nid].Z;
                }
                int count = kv.Value.Count;
                cx /= count; cy /= count; cz /= count;

                var toCentroid = new Vector3d(cx - V[vid].X, cy - V[vid].Y, cz - V[vid].Z);

                // 切向过滤：移除法线方向分量
                var normal = vertexNormals[vid];
                double normalLen = normal.Length;
                if (normalLen > 1e-10)
                {
                    normal /= normalLen;
                    // Example: an offset of (1, 0, 1) with normal (0, 0, 1) has a normal component
                    // of 1, leaving (1, 0, 0); weight 0.5 then moves the vertex by (0.5, 0, 0).
                    double normalComponent = toCentroid * normal;
                    toCentroid = toCentroid - normalComponent * normal;
                }

                newPos[vid] = V[vid] + weight * toCentroid;
            }

            for (int i = 0; i < V.Count; i++)
                V[i] = newPos[i];
        }

        // ----------------------------------------------------------------
        // Project
        // ----------------------------------------------------------------
        private void ProjectToSurface(List<Point3d> V, Mesh original)
        {
            // Every vertex, boundary ones included, is moved to the closest point on the original
            // input mesh.
            for (int i = 0; i < V.Count; i++)
                V[i] = original.ClosestPoint(V[i]);
        }

        // ================================================================
        // Helpers
        // ================================================================

        private static (int A, int B) Edge(int a, int b) => a < b ? (a, b) : (b, a);

        private static double DistSq(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        private static Point3d Mid(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        /// <summary>
        /// Unnormalized: the length is twice the triangle area, the direction follows the winding
        /// f[0]→f[1]→f[2], and collinear points give zero.
        /// </summary>
        private static Vector3d FaceNormal(List<Point3d> V, int[] f)
        {
            return Vector3d.CrossProduct(V[f[1]] - V[f[0]], V[f[2]] - V[f[0]]);
        }

        /// <summary>
        /// Returns -1 when the face has no vertex other than a and b.
        /// </summary>
        private static int OppositeVertex(int[] face, int a, int b)
        {
            for (int i = 0; i < 3; i++)
                if (face[i] != a && face[i] != b)
                    return face[i];
            return -1;
        }

        /// <summary>
        /// Maps each undirected edge (smaller index first, through Edge) to the faces that use it.
        /// One face means a boundary edge, two an interior edge, more a non-manifold edge. Null
        /// faces are skipped, and the indices refer to F as it was when the map was built.
        /// </summary>
        private Dictionary<(int A, int B), List<int>> BuildEdgeFaces(List<int[]> F)
        {
            var ef = new Dictionary<(int A, int B), List<int>>();
            for (int f = 0; f < F.Count; f++)
            {
                if (F[f] == null) continue;
                var face = F[f];
                for (int j = 0; j < 3; j++)
                {
                    var key = Edge(face[j], face[(j + 1) % 3]);
                    if (!ef.ContainsKey(key)) ef[key] = new List<int>();
                    ef[key].Add(f);
                }
            }
            return ef;
        }

        /// <summary>
        /// Every endpoint of a single-face edge counts as a boundary vertex.
        /// </summary>
        private HashSet<int> FindBoundaryVerts(Dictionary<(int A, int B), List<int>> ef)
        {
            var bv = new HashSet<int>();
            foreach (var kv in ef)
                if (kv.Value.Count == 1) { bv.Add(kv.Key.A); bv.Add(kv.Key.B); }
            return bv;
        }

        /// <summary>
        /// Set size is the vertex valence; only vertices used by a live face get an entry.
        /// </summary>
        private Dictionary<int, HashSet<int>> BuildAllNeighbors(List<int[]> F)
        {
            var adj = new Dictionary<int, HashSet<int>>();
            foreach (var f in F)
            {
                if (f == null) continue;
                for (int i = 0; i < 3; i++)
                {
                    int a = f[i], b = f[(i + 1) % 3];
                    if (!adj.ContainsKey(a)) adj[a] = new HashSet<int>();
                    if (!adj.ContainsKey(b)) adj[b] = new HashSet<int>();
                    adj[a].Add(b); adj[b].Add(a);
                }
            }
            return adj;
        }

        /// <summary>
        /// Drops null faces and unused vertices and renumbers face indices in place. Example: with
        /// five vertices and vertex 2 unused, the map sends 0→0, 1→1, 3→2 and 4→3.
        /// </summary>
        private void Compact(List<Point3d> V, List<int[]> F)
        {
            F.RemoveAll(f => f == null);
            var used = new HashSet<int>();
            foreach (var f in F) foreach (int i in f) used.Add(i);

            int[] map = new int[V.Count];
            int cnt = 0;
            var newV = new List<Point3d>();
            for (int i = 0; i < V.Count; i++)
                if (used.Contains(i)) { map[i] = cnt++; newV.Add(V[i]); }

            foreach (var f in F)
                for (int i = 0; i < 3; i++) f[i] = map[f[i]];

            V.Clear();
            V.AddRange(newV);
        }

        /// <summary>
        /// Compacts first so every index triple points into V, then adds one triangle per entry and
        /// computes vertex normals.
        /// </summary>
        private Mesh BuildMesh(List<Point3d> V, List<int[]> F)
        {
            Compact(V, F);
            var mesh = new Mesh();
            foreach (var p in V) mesh.Vertices.Add(p);
            foreach (var f in F) mesh.Faces.AddFace(f[0], f[1], f[2]);
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }
    }
}
