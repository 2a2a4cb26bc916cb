/*
 * Rebuilds a selected mesh as a diamond mesh whose vertices are the midpoints of the input edges.
 * CreateDiamondMesh first adds one midpoint per topology edge, so an output vertex index equals an
 * input edge index. It then emits one face per input ngon or loose face, built from that face's
 * edge midpoints, and one face per input vertex, built from the midpoints around it. Vertices with
 * only two usable edges get a corner triangle that reuses the original vertex position.
 * AddFaceOrNgon turns each index loop into a triangle, a quad or a fan-triangulated ngon.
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
    public class rsDiamondMesh : Command
    {
        public rsDiamondMesh()
        {
            Instance = this;
        }
        public static rsDiamondMesh Instance { get; private set; }

        public override string EnglishName => "rsDiamondMesh";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string strmeshsel, strtri, strtrisucced;
            // Only the two-letter language code is compared: any Chinese locale selects the
            // Chinese messages, and every other language uses English.
            string selectedLangCode = new System.Globalization.CultureInfo(
            Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName;

            if (selectedLangCode == "zh")
            {
                strmeshsel = "请选择需要转换为菱形(Diamond)的网格";
                strtri = "菱形网格生成失败，可能是输入网格非流形或拓扑损坏。";
                strtrisucced = "成功生成 Diamond 菱形网格！已完美处理边缘并保留封闭三角形。";
               
            }
            else // 默认回退到英文
            {
                strmeshsel = "Please select a mesh to convert to Diamond Mesh";
                strtri = "Diamond Mesh generation failed. The input mesh may be non-manifold or have broken topology.";
                strtrisucced = "Diamond Mesh generated successfully with edges and boundary triangles preserved.";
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

            // 执行 Diamond 菱形网格拓扑生成算法
            Mesh outMesh = CreateDiamondMesh(inMesh);

            // A result that fails the validity check is reported, and nothing is added to the
            // document.
            if (outMesh == null || !outMesh.IsValid)
            {
                RhinoApp.WriteLine(strtri);
                return Result.Failure;
            }

            // 将结果添加到文档中，并隐藏原始网格以防遮挡
            Guid newId = doc.Objects.AddMesh(outMesh);
            doc.Objects.Hide(objRef.ObjectId, true);

            // 选中新生成的 Diamond 网格并重绘
            doc.Objects.Select(newId);
            doc.Views.Redraw();

            RhinoApp.WriteLine(strtrisucced);

            return Result.Success;
        }

        /// <summary>
        /// 以边中点为顶点生成菱形网格：每个原始面片与每个原始顶点的邻域各生成一个面。
        /// </summary>
        private Mesh CreateDiamondMesh(Mesh inMesh)
        {
            Mesh outMesh = new Mesh();
            // Rebuilt normals are needed because the winding tests in step 4 read the input vertex
            // normals.
            inMesh.RebuildNormals();

            // 1. 为每一条边缘生成顶点
            for (int i = 0; i < inMesh.TopologyEdges.Count; i++)
            {
                // No vertices precede these, so midpoint vertex i stands for topology edge i, and
                // later steps use edge indices directly as vertex indices.
                Point3d mid = inMesh.TopologyEdges.EdgeLine(i).PointAt(0.5);
                outMesh.Vertices.Add(mid);
            }

            // 2. 将输入网格中的 N-gon 映射为由边中点组成的面
            bool[] isFaceInNgon = new bool[inMesh.Faces.Count];
            foreach (var ngon in inMesh.Ngons)
            {
                uint[] boundaryVertexIndices = ngon.BoundaryVertexIndexList();
                if (boundaryVertexIndices.Length < 3) continue;

                int[] outIndices = new int[boundaryVertexIndices.Length];
                for (int i = 0; i < boundaryVertexIndices.Length; i++)
                {
                    int v0 = inMesh.TopologyVertices.TopologyVertexIndex((int)boundaryVertexIndices[i]);
                    // The modulo closes the loop: for a five-vertex boundary, i = 4 pairs vertex 4
                    // with vertex 0.
                    int v1 = inMesh.TopologyVertices.TopologyVertexIndex((int)boundaryVertexIndices[(i + 1) % boundaryVertexIndices.Length]);
                    outIndices[i] = inMesh.TopologyEdges.GetEdgeIndex(v0, v1);
                }

                foreach (uint faceIdx in ngon.FaceIndexList())
                {
                    // Marking the member faces stops step 3 from emitting them again as separate
                    // faces.
                    isFaceInNgon[faceIdx] = true;
                }

                AddFaceOrNgon(outMesh, outIndices);
            }

            // 3. 将不属于 N-gon 的三角形/四边形面片映射为由边中点组成的面
            for (int i = 0; i < inMesh.Faces.Count; i++)
            {
                if (isFaceInNgon[i]) continue;

                int[] faceEdges = inMesh.TopologyEdges.GetEdgesForFace(i);
                if (faceEdges.Length < 3) continue;

                AddFaceOrNgon(outMesh, faceEdges);
            }

            // 4. 处理每个原始顶点的邻域，并维护面片朝向
            for (int i = 0; i < inMesh.TopologyVertices.Count; i++)
            {
                // Sorting orders the edges around the vertex, so consecutive midpoints trace the
                // polygon's outline instead of a crossing loop.
                inMesh.TopologyVertices.SortEdges(i);
                // Edges inside a single ngon are dropped because no output face uses their
                // midpoints; Compact later removes those vertices.
                int[] connectedEdges = inMesh.TopologyVertices.ConnectedEdges(i)
                    .Where(e => !IsNgonInteriorEdge(inMesh, e)).ToArray();

                // 排序后的 connectedEdges 即围绕顶点的有序边
                if (connectedEdges.Length < 2) continue;

                // The normal comes from the first mesh vertex of this topology vertex only.
                int vMeshIndex = inMesh.TopologyVertices.MeshVertexIndices(i)[0];
                Vector3d vNormal = (Vector3d)inMesh.Normals[vMeshIndex];

                // 若顶点度为 2，则以原始顶点和两条边的中点生成边缘三角形
                if (connectedEdges.Length == 2)
                {
                    Point3d pos = (Point3d)inMesh.Vertices[vMeshIndex];
                    // The corner is appended after all the midpoints, so its index is at least the
                    // edge count and cannot collide with an edge index.
                    int newCornerVIdx = outMesh.Vertices.Add(pos);

                    List<int> tri = new List<int> { newCornerVIdx, connectedEdges[0], connectedEdges[1] };

                    Point3d p0 = (Point3d)outMesh.Vertices[tri[0]];
                    Point3d p1 = (Point3d)outMesh.Vertices[tri[1]];
                    Point3d p2 = (Point3d)outMesh.Vertices[tri[2]];

                    // A negative dot product of the winding cross product with the vertex normal
                    // means the triangle faces away from it, so the last two indices are swapped.
                    if (Vector3d.Multiply(Vector3d.CrossProduct(p1 - p0, p2 - p1), vNormal) < 0)
                    {
                        int temp = tri[1];
                        tri[1] = tri[2];
                        tri[2] = temp;
                    }

                    AddFaceOrNgon(outMesh, tri.ToArray());
                }
                // 常规顶点邻域的扇形连线
                else
                {
                    // The polygon uses every edge midpoint around the vertex except ngon interior
                    // edges. Its orientation is
                    // judged from the first three points only, and the whole list is reversed if
                    // needed.
                    List<int> faceIndices = new List<int>(connectedEdges);
                    Point3d p0 = (Point3d)outMesh.Vertices[faceIndices[0]];
                    Point3d p1 = (Point3d)outMesh.Vertices[faceIndices[1]];
                    Point3d p2 = (Point3d)outMesh.Vertices[faceIndices[2]];

                    if (Vector3d.Multiply(Vector3d.CrossProduct(p1 - p0, p2 - p1), vNormal) < 0)
                    {
                        faceIndices.Reverse();
                    }

                    AddFaceOrNgon(outMesh, faceIndices.ToArray());
                }
            }

            // 计算法线与顶点紧缩
            outMesh.Normals.ComputeNormals();
            // Compact removes unreferenced vertices and renumbers the rest, so after this call
            // vertex i no longer matches edge i.
            outMesh.Compact();

            return outMesh;
        }

        private bool IsNgonInteriorEdge(Mesh inMesh, int edgeIndex)
        {
            // An edge is interior to an ngon only when it has exactly two faces and both belong to
            // the same ngon; boundary and non-manifold edges give false.
            int[] faces = inMesh.TopologyEdges.GetConnectedFaces(edgeIndex);
            if (faces.Length != 2) return false;
            int ngonIndex = inMesh.Ngons.NgonIndexFromFaceIndex(faces[0]);
            return ngonIndex >= 0 && ngonIndex == inMesh.Ngons.NgonIndexFromFaceIndex(faces[1]);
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
                // Larger loops are fanned from the first index: five indices give triangles
                // (0,1,2), (0,2,3) and (0,3,4), and the ngon records the loop as its boundary over
                // those faces. Fewer than three indices add nothing.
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
