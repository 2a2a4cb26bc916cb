/*
 * Turns each face of a chosen mesh into a separate pane: a copy of the face shrunk toward its
 * centre by the given scale, with nothing kept of the surrounding ring. RunCommand asks for the
 * mesh and a scale and calls CreateWindowMesh. If the result is valid, it adds the panes as one
 * new object, hides the source and selects the result. CreateWindowMesh first turns each ngon into
 * one pane and then each face outside an ngon. A bool array shared by both passes keeps ngon faces
 * out of the second pass. No vertex is shared between panes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;

namespace RenmeTor.rsMesh
{
    public class rsMeshWindow : Command
    {
        public rsMeshWindow()
        {
            Instance = this;
        }

        public static rsMeshWindow Instance { get; private set; }

        public override string EnglishName => "rsMeshWindow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string strSelectMsg, strGetScaleMsg, strErrMsg, strSuccessMsg;
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                strSelectMsg = "请选择需要生成窗玻璃(Window)的网格";
                strGetScaleMsg = "请输入窗玻璃(Window)缩放比例 (例如 0.8 表示边长缩小为原来的80%)";
                strErrMsg = "网格生成失败。";
                strSuccessMsg = "成功生成 Window 拓扑！";
            }
            else
            {
                strSelectMsg = "Select mesh to generate window glass (Window)";
                strGetScaleMsg = "Enter window glass (Window) scale ratio (e.g., 0.8 means edge length is scaled to 80% of original)";
                strErrMsg = "Mesh generation failed.";
                strSuccessMsg = "Window topology generated successfully!";
            }

            GetObject go = new GetObject();
            go.SetCommandPrompt(strSelectMsg);
            go.GeometryFilter = ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            ObjRef objRef = go.Object(0);
            Mesh inputMesh = objRef.Mesh();
            if (inputMesh == null) return Result.Failure;

            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt(strGetScaleMsg);
            gn.SetDefaultNumber(0.8);
            gn.SetLowerLimit(0.01, false);
            // Here the upper limit of 1.00 is inclusive. At 1 each pane sits exactly on its face
            // but still has its own vertices.
            gn.SetUpperLimit(1.00, false);
            gn.Get();
            if (gn.CommandResult() != Result.Success) return gn.CommandResult();
            
            double scale = gn.Number();

            Mesh outMesh = CreateWindowMesh(inputMesh, scale);
            if (outMesh == null || !outMesh.IsValid)
            {
                RhinoApp.WriteLine(strErrMsg);
                return Result.Failure;
            }

            System.Guid newMeshId = doc.Objects.AddMesh(outMesh);
            doc.Objects.Hide(objRef.ObjectId, true);
            doc.Objects.Select(newMeshId);
            doc.Views.Redraw();

            RhinoApp.WriteLine(strSuccessMsg);
            return Result.Success;
        }

        private Mesh CreateWindowMesh(Mesh inMesh, double scale)
        {
            // Starts empty: every vertex is created already scaled, so input indices mean nothing
            // here and all faces use indices returned by Vertices.Add.
            Mesh outMesh = new Mesh();   
            bool[] isTopFace = new bool[inMesh.Faces.Count];

            // 仅保留上下表面的场景。复制一个面并缩小尺寸
            // 1. 处理 N-gons (多边形孔洞)
            foreach (MeshNgon ngon in inMesh.Ngons)
            {
                uint[] bVerts = ngon.BoundaryVertexIndexList();
                if (bVerts.Length < 3) continue;

                // Marked faces are built here as part of the ngon pane and skipped by the per-face
                // pass below.
                foreach (uint fIdx in ngon.FaceIndexList()) isTopFace[fIdx] = true;

                // 计算面中心
                Point3d center = Point3d.Origin;
                foreach (uint vIdx in bVerts) center += inMesh.Vertices[(int)vIdx];
                // All vertices of the ngon, interior ones included, are scaled about this one
                // boundary average, so the pane shrinks as a single shape.
                center = center / bVerts.Length;

                // 缩小生成新顶点
                int[] innerBVert = new int[bVerts.Length];
                for (int i = 0; i < bVerts.Length; i++)
                {
                    Point3d pt = inMesh.Vertices[(int)bVerts[i]];
                    Point3d pt_top = center + (pt - center) * scale;
                    innerBVert[i] = outMesh.Vertices.Add(pt_top);
                }

                // 复制 N-gon 原有的三角化面 (因为 N-gons 通常是带有孔洞的大面)
                List<int> ngonFaces = new List<int>();
                // The source ngon's own faces are copied onto the scaled vertices, so the pane
                // follows the original triangulation and stays inside a concave boundary.
                Dictionary<int, int> innerMap = new Dictionary<int, int>();
                // Maps an input vertex index to its pane vertex. Seeding it with the boundary ring
                // makes faces touching the boundary reuse those points instead of adding
                // duplicates.
                for (int i = 0; i < bVerts.Length; i++) innerMap[(int)bVerts[i]] = innerBVert[i];
                foreach (uint fIdx in ngon.FaceIndexList())
                {
                    MeshFace f = inMesh.Faces[(int)fIdx];
                    int[] src = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                    int[] dst = new int[src.Length];
                    for (int k = 0; k < src.Length; k++)
                    {
                        // A vertex not on the boundary is scaled about the same ngon centre on
                        // first use and then cached, so faces sharing it stay joined. Example:
                        // with centre (0,0,0) and scale 0.5, an interior vertex at (2,4,0) becomes
                        // (1,2,0) once and is reused by every face touching it.
                        if (!innerMap.TryGetValue(src[k], out dst[k]))
                        {
                            dst[k] = outMesh.Vertices.Add(center + ((Point3d)inMesh.Vertices[src[k]] - center) * scale);
                            innerMap[src[k]] = dst[k];
                        }
                    }
                    // The face keeps the source vertex order, so its winding matches. The index
                    // returned by AddFace is collected for the ngon.
                    int addedFace = dst.Length == 4
                        ? outMesh.Faces.AddFace(dst[0], dst[1], dst[2], dst[3])
                        : outMesh.Faces.AddFace(dst[0], dst[1], dst[2]);
                    ngonFaces.Add(addedFace);
                }
                
                // Registering the copied faces as an ngon lets the pane act as one polygon with the same
                // boundary order as the source.
                outMesh.Ngons.AddNgon(MeshNgon.Create(innerBVert, ngonFaces));
            }

            // 2. 处理 破洞区域 (生成小面并锁定理想边)
            for (int i = 0; i < inMesh.Faces.Count; i++)
            {
                // Each face outside an ngon becomes a stand-alone pane: its corners are scaled
                // about the face's own vertex average, all as fresh vertices.
                if (!isTopFace[i])
                {
                    MeshFace mf = inMesh.Faces[i];
                    Point3d pA = inMesh.Vertices[mf.A];
                    Point3d pB = inMesh.Vertices[mf.B];
                    Point3d pC = inMesh.Vertices[mf.C];

                    if (mf.IsQuad)
                    {
                        Point3d pD = inMesh.Vertices[mf.D];
                        Point3d center = new Point3d((pA.X + pB.X + pC.X + pD.X) / 4.0, (pA.Y + pB.Y + pC.Y + pD.Y) / 4.0, (pA.Z + pB.Z + pC.Z + pD.Z) / 4.0);

                        int rimA = outMesh.Vertices.Add(center + (pA - center) * scale);
                        int rimB = outMesh.Vertices.Add(center + (pB - center) * scale);
                        int rimC = outMesh.Vertices.Add(center + (pC - center) * scale);
                        int rimD = outMesh.Vertices.Add(center + (pD - center) * scale);

                        // Corner order A, B, C, D follows the source, so the pane faces the same
                        // way. Example: the 2 × 2 quad from (0,0,0) to (2,2,0) at scale 0.8 gives
                        // a pane from (0.2,0.2,0) to (1.8,1.8,0).
                        outMesh.Faces.AddFace(rimA, rimB, rimC, rimD);
                    }
                    else
                    {
                        Point3d center = new Point3d((pA.X + pB.X + pC.X) / 3.0, (pA.Y + pB.Y + pC.Y) / 3.0, (pA.Z + pB.Z + pC.Z) / 3.0);

                        int rimA = outMesh.Vertices.Add(center + (pA - center) * scale);
                        int rimB = outMesh.Vertices.Add(center + (pB - center) * scale);
                        int rimC = outMesh.Vertices.Add(center + (pC - center) * scale);

                        outMesh.Faces.AddFace(rimA, rimB, rimC);
                    }
                }
            }

            // Normals come only from the new faces, since nothing besides positions is taken from
            // the input.
            outMesh.Normals.ComputeNormals();
            outMesh.Compact();

            return outMesh;
        }
    }
}
