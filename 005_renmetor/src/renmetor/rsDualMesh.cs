/*
 * Rebuilds a selected mesh as its topological dual: each input face becomes a vertex at its
 * centre, and each input vertex becomes a face through the centres of the faces around it. Face
 * centres are added first, so a face index equals an output vertex index. Open-boundary vertices
 * also use the original vertex and the midpoints of their end edges; these are created on demand
 * and cached, so neighbouring faces share them. Each loop is wound to match the input vertex
 * normal and then handed to AddFaceOrNgon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;

namespace renmetor
{
    public class rsDualMesh : Command
    {
        public rsDualMesh()
        {
            Instance = this;
        }
        public static rsDualMesh Instance { get; private set; }

        public override string EnglishName => "rsDualMesh";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string strmeshsel, strtri, strtrisucced;
            string selectedLangCode = new System.Globalization.CultureInfo(
            Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName;

            if (selectedLangCode == "zh")
            {
                strmeshsel = "请选择需要转换为对偶网格(Dual Mesh)的网格";
                strtri = "对偶网格生成失败。";
                strtrisucced = "成功生成 Dual Mesh！已完美保留并封闭最外侧边界。";

            }
            else // 默认回退到英文
            {
                strmeshsel = "Please select a mesh to convert to Dual Mesh";
                strtri = "Dual Mesh generation failed.";
                strtrisucced = "Dual Mesh generated successfully with boundary preserved.";
            }

            // 1. 提示用户选择需要转换的网格
            GetObject go = new GetObject();
            go.SetCommandPrompt(strmeshsel);
            go.GeometryFilter = ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.Get();

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            ObjRef objRef = go.Object(0);
            Mesh inMesh = objRef.Mesh();

            if (inMesh == null)
                return Result.Failure;

            Mesh outMesh = CreateDualMesh(inMesh);

            if (outMesh == null || !outMesh.IsValid)
            {
                RhinoApp.WriteLine(strtri);
                return Result.Failure;
            }

            // 将结果添加到文档中，并隐藏原始网格以防遮挡
            Guid newId = doc.Objects.AddMesh(outMesh);
            doc.Objects.Hide(objRef.ObjectId, true);

            // 选中新生成的 Dual 网格并重绘
            doc.Objects.Select(newId);
            doc.Views.Redraw();

            RhinoApp.WriteLine(strtrisucced);

            return Result.Success;
        }

        /// <summary>
        /// 执行拓扑对偶：以面中心为顶点，围绕每个原始顶点生成一个面；
        /// 边界顶点用原始顶点与边界边中点封闭
        /// </summary>
        private Mesh CreateDualMesh(Mesh inMesh)
        {
            Mesh outMesh = new Mesh();
            // Rebuilt so the winding test below can read a normal for every input vertex.
            inMesh.RebuildNormals();

            // 面中心 (Face Centers)
            for (int i = 0; i < inMesh.Faces.Count; i++)
            {
                // Added first and in face order, so face f is output vertex f, and later code adds
                // a face index directly as a vertex index.
                outMesh.Vertices.Add(inMesh.Faces.GetFaceCenter(i));
            }

            Dictionary<int, int> edgeMidpointMap = new Dictionary<int, int>();
            Dictionary<int, int> cornerVertexMap = new Dictionary<int, int>();

            // Each boundary edge borders two boundary vertices, so caching its midpoint by edge
            // index lets both resulting faces share one vertex.
            int GetOrAddMidpoint(int edgeIdx)
            {
                if (!edgeMidpointMap.TryGetValue(edgeIdx, out int midIdx))
                {
                    Point3d tm = inMesh.TopologyEdges.EdgeLine(edgeIdx).PointAt(0.5);
                    midIdx = outMesh.Vertices.Add(tm);
                    edgeMidpointMap[edgeIdx] = midIdx;
                }
                return midIdx;
            }

            // Keyed by topology vertex, so mesh vertices welded at one location yield a single
            // corner.
            int GetOrAddCorner(int topoVertIdx, int meshVertIdx)
            {
                if (!cornerVertexMap.TryGetValue(topoVertIdx, out int cornerIdx))
                {
                    cornerIdx = outMesh.Vertices.Add(inMesh.Vertices[meshVertIdx]);
                    cornerVertexMap[topoVertIdx] = cornerIdx;
                }
                return cornerIdx;
            }

            // 3. 遍历每一个顶点，构建有序顶点环
            for (int i = 0; i < inMesh.TopologyVertices.Count; i++)
            {
                inMesh.TopologyVertices.SortEdges(i);
                int[] connectedEdges = inMesh.TopologyVertices.ConnectedEdges(i);

                // Isolated vertices with no edges produce no face.
                if (connectedEdges.Length == 0) continue;

                // 检测此顶点是否位于开放边界上：首尾两条边都只连接一个面
                bool isBoundary = false;
                // The vertex counts as a boundary vertex only when both the first and the last
                // sorted edge have a single face; if only one end does, it goes down the interior
                // path.
                int firstEdgeFaces = inMesh.TopologyEdges.GetConnectedFaces(connectedEdges[0]).Length;
                int lastEdgeFaces = inMesh.TopologyEdges.GetConnectedFaces(connectedEdges[connectedEdges.Length - 1]).Length;

                if (firstEdgeFaces == 1 && lastEdgeFaces == 1)
                {
                    isBoundary = true;
                }

                int vMeshIndex = inMesh.TopologyVertices.MeshVertexIndices(i)[0];
                Vector3d vNormal = (Vector3d)inMesh.Normals[vMeshIndex];

                List<int> faceVerts = new List<int>();

                // A vertex on a straight edge of a quad grid has three edges, giving corner, first
                // midpoint, two face centres and last midpoint, five indices that become an ngon;
                // a grid corner with two edges gives a quad.
                if (isBoundary)
                {
                    // 边界顶点：原始顶点 + 首边中点 + 相邻面中心 + 末边中点
                    faceVerts.Add(GetOrAddCorner(i, vMeshIndex));
                    faceVerts.Add(GetOrAddMidpoint(connectedEdges[0]));

                    for (int k = 0; k < connectedEdges.Length - 1; k++)
                    {
                        int c1 = connectedEdges[k];
                        int c2 = connectedEdges[k + 1];

                        // Faces between consecutive edges are collected in order, and a pair with
                        // no common face adds nothing.
                        int f = GetSharedFace(inMesh, c1, c2);
                        if (f != -1)
                        {
                            faceVerts.Add(f);
                        }
                    }

                    faceVerts.Add(GetOrAddMidpoint(connectedEdges[connectedEdges.Length - 1]));
                }
                else
                {
                    // 内部顶点：按环绕顺序连接相邻面中心
                    if (connectedEdges.Length < 3) continue;

                    // Interior vertices need at least three edges; the modulo wraps the last edge
                    // back to the first, so a valence-4 vertex of a quad grid yields four centres
                    // and a quad.
                    for (int j = 0; j < connectedEdges.Length; j++)
                    {
                        int c1 = connectedEdges[j];
                        int c2 = connectedEdges[(j + 1) % connectedEdges.Length];

                        int f = GetSharedFace(inMesh, c1, c2);
                        if (f != -1)
                        {
                            faceVerts.Add(f);
                        }
                    }
                }

                // 顶点数检测与法线方向对齐
                if (faceVerts.Count >= 3)
                {
                    // The winding is judged from the first three loop vertices against the input
                    // vertex normal, and the whole loop is reversed when it runs against it.
                    Point3d p0 = (Point3d)outMesh.Vertices[faceVerts[0]];
                    Point3d p1 = (Point3d)outMesh.Vertices[faceVerts[1]];
                    Point3d p2 = (Point3d)outMesh.Vertices[faceVerts[2]];

                    if (Vector3d.Multiply(Vector3d.CrossProduct(p1 - p0, p2 - p1), vNormal) < 0)
                    {
                        faceVerts.Reverse();
                    }

                    AddFaceOrNgon(outMesh, faceVerts.ToArray());
                }
            }

            outMesh.Normals.ComputeNormals();
            // Drops any vertex no face refers to and renumbers the rest.
            outMesh.Compact();

            return outMesh;
        }

        /// <summary>
        /// 查找两条拓扑边共有的面，找不到时返回 -1
        /// </summary>
        private int GetSharedFace(Mesh mesh, int e1, int e2)
        {
            // A nested scan over each edge's few faces; the first match in e1's order wins.
            int[] f1 = mesh.TopologyEdges.GetConnectedFaces(e1);
            int[] f2 = mesh.TopologyEdges.GetConnectedFaces(e2);

            for (int m = 0; m < f1.Length; m++)
            {
                for (int n = 0; n < f2.Length; n++)
                {
                    if (f1[m] == f2[n]) return f1[m];
                }
            }
            return -1;
        }

        /// <summary>
        /// 根据顶点的索引数量，将面片作为标准三角/四边面或 N-gon 载入网格
        /// </summary>
        private void AddFaceOrNgon(Mesh outMesh, int[] vIndices)
        {
            if (vIndices.Length == 3)
            {
                outMesh.Faces.AddFace(vIndices[0], vIndices[1], vIndices[2]);
            }
            else if (vIndices.Length == 4)
            {
                outMesh.Faces.AddFace(vIndices[0], vIndices[1], vIndices[2], vIndices[3]);
            }
            else if (vIndices.Length > 4)
            {
                // Loops above four are fanned from their first index into n-2 triangles (six
                // indices give four) and wrapped in one ngon; loops under three add nothing.
                List<int> triIndices = new List<int>();
                int center = vIndices[0];
                for (int k = 1; k < vIndices.Length - 1; k++)
                {
                    int faceIdx = outMesh.Faces.AddFace(center, vIndices[k], vIndices[k + 1]);
                    triIndices.Add(faceIdx);
                }
                outMesh.Ngons.AddNgon(MeshNgon.Create(vIndices, triIndices));
            }
        }
    }
}
