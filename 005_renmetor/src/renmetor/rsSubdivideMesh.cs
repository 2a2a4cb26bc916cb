/*
 * Lets the user pick one mesh, choose a boundary mode and a subdivision count from 1 to 6, then
 * adds a smoothed copy and hides the original. RunCommand gathers the input and passes the mesh,
 * count and mode index to SubdivideMeshCatmullClark. That method finds interior edges whose two
 * faces use separate vertex indices at an endpoint, converts the mesh to a SubD and creases those
 * edges. It then tags boundary and crease vertices before each single subdivision step and turns
 * the control net back into a mesh. Positions are matched between mesh and SubD through PointKey,
 * a rounded coordinate key, and the creased edges are unwelded again in the output so they keep
 * hard shading.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;

namespace renmetor
{
    public class rsSubdivideMesh : Command
    {
        public rsSubdivideMesh()
        {
            Instance = this;
        }

        public static rsSubdivideMesh Instance { get; private set; }

        public override string EnglishName => "rsSubdivideMesh";

        /// <summary>
        /// Kept in a static field, so the last chosen mode (0 Free, 1 FixCorners, 2 FixEdges) is
        /// offered again on the next run in the same session; it starts at 1.
        /// </summary>
        private static int _lastModeIndex = 1;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Prompt texts follow the two-letter code of Rhino's interface language: Chinese
            // strings for "zh", English for any other language.
            var culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            bool isZh = culture.TwoLetterISOLanguageName == "zh";

            string p_select = isZh ? "请选择需要细分的网格" : "Please select a mesh to subdivide";
            string p_times = isZh ? "请输入细分次数" : "Enter number of subdivisions";
            string err_fail = isZh ? "网格细分失败。" : "Mesh subdivision failed.";
            string err_exc = isZh ? "网格细分异常：{0}" : "Mesh subdivision error: {0}";
            string out_suc = isZh ? "成功进行了 {0} 次平滑细分！当前边界模式: {1}" : "Successfully performed {0} smooth subdivision(s)! Boundary mode: {1}";

            // 1. 选择网格
            var go = new GetObject();
            go.SetCommandPrompt(p_select);
            go.GeometryFilter = ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // Only the first selected object is used; if Mesh() yields null, the command fails.
            ObjRef objRef = go.Object(0);
            Mesh mesh = objRef.Mesh();
            if (mesh == null) return Result.Failure;

            // 2. 获取备选模式和细分次数
            int currentModeIndex = _lastModeIndex;
            string[] modeOptions = isZh ? new[] { "自由", "固定角点", "固定边缘" } : new[] { "Free", "FixCorners", "FixEdges" };

            var getInt = new GetInteger();
            getInt.SetCommandPrompt(p_times);
            getInt.SetDefaultInteger(1);
            getInt.SetLowerLimit(1, false);
            getInt.SetUpperLimit(6, false);

            GetResult res;
            // Options are cleared and re-added on each pass so the Boundary list shows the
            // currently picked index. Picking an option records it and asks again; any other
            // result ends the loop.
            while (true)
            {
                getInt.ClearCommandOptions();
                getInt.AddOptionList("Boundary", modeOptions, currentModeIndex);

                res = getInt.Get();

                if (res == GetResult.Option)
                {
                    currentModeIndex = getInt.Option().CurrentListOptionIndex;
                    continue;
                }
                break;
            }

            // A typed number or a bare Enter (Nothing) goes on. Cancel or any other result ends
            // the command with the getter's result, and the mode is then not saved.
            if (res != GetResult.Number && res != GetResult.Nothing)
                return getInt.CommandResult();

            _lastModeIndex = currentModeIndex;

            int iterations = getInt.Number();
            Mesh resultMesh;
            try
            {
                // Exceptions from the SubD calls are reported with their message and end the
                // command as a failure before anything is added to the document.
                resultMesh = SubdivideMeshCatmullClark(mesh, iterations, currentModeIndex);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(string.Format(err_exc, ex.Message));
                return Result.Failure;
            }

            // An empty result counts as failure, just like null.
            if (resultMesh == null || resultMesh.Faces.Count == 0)
            {
                RhinoApp.WriteLine(err_fail);
                return Result.Failure;
            }

            // 3. 输出结果网格
            var guid = doc.Objects.AddMesh(resultMesh);

            // 默认将原始对象隐藏
            doc.Objects.Hide(objRef.ObjectId, true);

            doc.Objects.Select(guid);
            doc.Views.Redraw();

            RhinoApp.WriteLine(string.Format(out_suc, iterations, modeOptions[currentModeIndex]));
            return Result.Success;
        }

        /// <summary>
        /// Returns a new mesh, or null when SubD creation fails. modeIndex 0, 1 or 2 chooses how
        /// vertices with two or more boundary edges are tagged; any other value leaves them
        /// untagged. Each iteration re-tags vertices and then calls Subdivide(1), so tags are set
        /// at every level, not only on the input cage.
        /// </summary>
        private Mesh SubdivideMeshCatmullClark(Mesh baseMesh, int iterations, int modeIndex)
        {
            // 1. 强制更新面法线。在丢弃 SubD 表面信息后，原先依赖外壳相邻面计算平均法线的
            // 各顶点处无法产生自然平滑的光影，需要基于面片来重建法线才能平滑显示。
            baseMesh.FaceNormals.ComputeFaceNormals();

            // 2. 收集平滑-尖锐边
            // 【核心原理】：Rhino 的 SubD.CreateFromMesh 默认只会把"边界边"(拓扑外缘边) 打上 Crease 标签。
            // 但如果原始网格的内边有 "Unwelded Edge (非焊接边)" 导致拆分出了重复且位置相同的顶点（类似画布上缝线但没出现实体断交）。
            // SubD 会将其视作一个 "小岛" 或者遇到缺失团块，最终可能会出现拓扑不连通。
            // 解决办法是：先识别这些非焊接或面法线相差极大从而会导致顶点分离的边界边，手动打上 Crease 标签。
            HashSet<int> unweldedEdges = new HashSet<int>();
            MeshTopologyEdgeList meshTopoEdges = baseMesh.TopologyEdges;
            MeshTopologyVertexList meshTopoVertices = baseMesh.TopologyVertices;

            // 法线预计算主要是基于拓扑相邻来计算的，如果遇到不焊接（依然共位置）且法线不一致的边(如立方体边缘或者篷布折边)，
            // 在 SubD 内部会发生离群。所以在这里附带把所有的尖锐边找出来。
            for (int i = 0; i < meshTopoEdges.Count; i++)
            {
                // Only edges shared by exactly two faces are tested; boundary and non-manifold
                // edges are skipped.
                int[] faceIndices = meshTopoEdges.GetConnectedFaces(i);
                if (faceIndices.Length == 2)
                {
                    IndexPair edgeVertices = meshTopoEdges.GetTopologyVertices(i);
                    // A topology vertex groups every mesh vertex index at one position, so a split
                    // point gives more than one index here.
                    int[] v0MeshIndices = meshTopoVertices.MeshVertexIndices(edgeVertices.I);
                    int[] v1MeshIndices = meshTopoVertices.MeshVertexIndices(edgeVertices.J);

                    MeshFace f0 = baseMesh.Faces[faceIndices[0]];
                    MeshFace f1 = baseMesh.Faces[faceIndices[1]];

                    // 判断该边在这两个面之间是否真的是焊接拓扑边
                    bool v0Shared = FacesShareMeshVertex(f0, f1, v0MeshIndices);
                    // Example: on a cube made of separate faces, each face has its own four vertex
                    // indices. No endpoint index is then used by both faces, both tests fail, and
                    // the edge is recorded.
                    bool v1Shared = FacesShareMeshVertex(f0, f1, v1MeshIndices);

                    // 如果顶点没有共享（比如不同索引的重复点，它们在空间上一样、或硬棱边拆开了），则强制视为断开
                    if (!v0Shared || !v1Shared)
                    {
                        unweldedEdges.Add(i);
                    }
                }
            }

            // 3. 转换为 SubD 并利用 Key 表重构我们新增的 Crease 边
            SubD subd = SubD.CreateFromMesh(baseMesh);
            // A null here makes RunCommand report the failure message.
            if (subd == null) return null;

            // 如果存在非焊接边，需要通过空间坐标对边界边界硬性定位并标记
            if (unweldedEdges.Count > 0)
            {
                // Maps a rounded position to a mesh topology vertex index; if two topology
                // vertices round to the same key, the later index wins.
                var vertexPointToSubdKeyMap = new Dictionary<long, int>();
                for (int i = 0; i < meshTopoVertices.Count; i++)
                {
                    Point3f p = meshTopoVertices[i];
                    vertexPointToSubdKeyMap[PointKey(p)] = i;
                }

                foreach (SubDEdge subdEdge in subd.Edges)
                {
                    // Edges with one face and edges already creased by CreateFromMesh are left as
                    // they are.
                    if (subdEdge.FaceCount == 2 && subdEdge.Tag != SubDEdgeTag.Crease)
                    {
                        // SubD 里的 VertexKey 在我们没有修改拓扑（只增加点）的情况下是和 index 完全一致的。
                        // 由于只加点，Keys 会稳稳停留在 index (0, 1, 2...)，为了保险，我们用坐标点匹配
                        Point3d p0 = subdEdge.VertexFrom.ControlNetPoint;
                        Point3d p1 = subdEdge.VertexTo.ControlNetPoint;

                        int key0, key1;
                        if (vertexPointToSubdKeyMap.TryGetValue(PointKey(p0), out key0) &&
                            vertexPointToSubdKeyMap.TryGetValue(PointKey(p1), out key1))
                        {
                            // GetEdgeIndex gives a negative value when the two topology vertices
                            // share no edge, so such SubD edges are skipped.
                            int meshEdgeIdx = meshTopoEdges.GetEdgeIndex(key0, key1);
                            if (meshEdgeIdx >= 0 && unweldedEdges.Contains(meshEdgeIdx))
                            {
                                subdEdge.Tag = SubDEdgeTag.Crease;
                            }
                        }
                    }
                }
            }

            // 4. 给边界/尖锐边上的顶点打标记
            for (int iter = 0; iter < iterations; iter++)
            {
                // Vertices are walked through the linked list of the current level, which grows
                // after each Subdivide call.
                for (SubDVertex v = subd.Vertices.First; v != null; v = v.Next)
                {
                    int boundaryEdgeCount = 0;
                    int creaseEdgeCount = 0;

                    for (int edgeIndex = 0; edgeIndex < v.EdgeCount; edgeIndex++)
                    {
                        SubDEdge edge = v.EdgeAt(edgeIndex);
                        if (edge.FaceCount == 1) // 原始轮廓的边界边
                        {
                            boundaryEdgeCount++;
                        }
                        else if (edge.Tag == SubDEdgeTag.Crease && edge.FaceCount >= 2)
                        {
                            // 这条边被我们上面打为非焊接断层了，作为独立的拐角折线边做分离约束
                            creaseEdgeCount++;
                        }
                    }

                    // Crease edges take priority over boundary edges. A vertex on exactly two
                    // crease edges becomes a Crease vertex that slides along the seam; one, three
                    // or more crease edges pin it as a Corner.
                    if (creaseEdgeCount > 0)
                    {
                        // 对于接缝线的边界点
                        v.Tag = creaseEdgeCount == 2 ? SubDVertexTag.Crease : SubDVertexTag.Corner;
                    }
                    else if (boundaryEdgeCount >= 2)
                    {
                        // 真实边界点
                        switch (modeIndex)
                        {
                            case 0: // 完全自由：全网格圆滑
                                v.Tag = SubDVertexTag.Crease;
                                break;

                            case 1: // 固定角点：如果是边界上的角点（即 Valence == boundaryEdgeCount），固定
                                // Example: a corner of an open quad sheet has two edges, both on
                                // the boundary, so EdgeCount equals boundaryEdgeCount and it
                                // becomes Corner. A boundary vertex with a third, interior edge
                                // becomes Crease.
                                v.Tag = (v.EdgeCount == boundaryEdgeCount) ? SubDVertexTag.Corner : SubDVertexTag.Crease;
                                break;

                            case 2: // 固定边缘：把边界点完全压死 (筋线)
                                v.Tag = SubDVertexTag.Corner;
                                break;
                        }
                    }
                }

                // One level per pass, so the next pass can tag the vertices this level creates.
                subd.Subdivide(1);
            }

            // 5. 将 SubD 转换回网格
            Mesh resultMesh = Mesh.CreateFromSubDControlNet(subd);
            // Removes vertices no face uses before the topology lists are read.
            resultMesh.Compact();

            // 6. 显式按照我们边界排布与最终转换结果重建 Unwelded Edges (U 形状)
            MeshTopologyVertexList finalTopoVertices = resultMesh.TopologyVertices;
            MeshTopologyEdgeList finalTopoEdges = resultMesh.TopologyEdges;

            // Here the first topology vertex at a rounded position is kept, unlike the earlier map
            // where the last one wins.
            var vertexPointToFinalKeyMap = new Dictionary<long, int>();
            for (int i = 0; i < finalTopoVertices.Count; i++)
            {
                long key = PointKey(finalTopoVertices[i]);
                if (!vertexPointToFinalKeyMap.ContainsKey(key))
                {
                    vertexPointToFinalKeyMap[key] = i;
                }
            }

            List<int> edgeIndicesToUnweld = new List<int>();
            foreach (SubDEdge subdEdge in subd.Edges)
            {
                // subd now holds the last subdivision level, so creased two-face edges of that
                // level are located in the output mesh by the rounded positions of their ends.
                if (subdEdge.Tag == SubDEdgeTag.Crease && subdEdge.FaceCount == 2)
                {
                    long key0 = PointKey(subdEdge.VertexFrom.ControlNetPoint);
                    long key1 = PointKey(subdEdge.VertexTo.ControlNetPoint);

                    int v0, v1;
                    if (vertexPointToFinalKeyMap.TryGetValue(key0, out v0) &&
                        vertexPointToFinalKeyMap.TryGetValue(key1, out v1))
                    {
                        int finalEdgeIdx = finalTopoEdges.GetEdgeIndex(v0, v1);
                        if (finalEdgeIdx >= 0)
                        {
                            edgeIndicesToUnweld.Add(finalEdgeIdx);
                        }
                    }
                }
            }

            if (edgeIndicesToUnweld.Count > 0)
            {
                // The true argument lets UnweldEdge adjust normals, so shading breaks along the
                // listed edges.
                resultMesh.UnweldEdge(edgeIndicesToUnweld, true);
            }

            // Vertex normals are rebuilt after unwelding so each split vertex takes its normal
            // from its own side.
            resultMesh.Normals.ComputeNormals();
            return resultMesh;
        }

        /// <summary>
        /// Returns true when any of the given mesh vertex indices is used by both faces. D is
        /// compared only for quads, since a triangle repeats C in D.
        /// </summary>
        private static bool FacesShareMeshVertex(MeshFace f0, MeshFace f1, int[] meshVertexIndices)
        {
            foreach (int mvIdx in meshVertexIndices)
            {
                bool inF0 = (mvIdx == f0.A || mvIdx == f0.B || mvIdx == f0.C || (f0.IsQuad && mvIdx == f0.D));
                bool inF1 = (mvIdx == f1.A || mvIdx == f1.B || mvIdx == f1.C || (f1.IsQuad && mvIdx == f1.D));
                if (inF0 && inF1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds each coordinate to 0.001 and packs the three values into one long. Example: (1.5,
        /// 0.25, 2) gives x 1500, y 250, z 2000 and the key 1500·10^12 + 250·10^6 + 2000 =
        /// 1,500,000,250,002,000.
        /// </summary>
        private static long PointKey(Point3d p)
        {
            long x = (long)Math.Round(p.X * 1000);
            long y = (long)Math.Round(p.Y * 1000);
            long z = (long)Math.Round(p.Z * 1000);
            return x * 1000000000000L + y * 1000000L + z;
        }

        /// <summary>
        /// Widens to double and reuses the same key, so topology vertices (Point3f) and SubD
        /// control points (Point3d) can be compared.
        /// </summary>
        private static long PointKey(Point3f p)
        {
            return PointKey(new Point3d(p.X, p.Y, p.Z));
        }
    }
}
