/*
 * Turns each face of a chosen mesh into a picture frame: a ring of quads between the face's outer
 * edge and a copy of that edge shrunk toward its centre, with the centre left open. RunCommand
 * asks for the mesh and a scale and passes both to CreatePictureFrameMesh. If the result is valid,
 * it adds the new mesh, hides the source and selects the result. CreatePictureFrameMesh first
 * frames each ngon as one polygon and then frames each face outside an ngon on its own. A bool
 * array shared by the two passes keeps ngon faces out of the second pass.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Linq;

namespace RenmeTor.rsMesh
{
    /// <summary>
    /// The constructor stores the newly created command in the static Instance property.
    /// </summary>
    public class rsMeshFrame : Command
    {
        public rsMeshFrame()
        {
            Instance = this;
        }

        public static rsMeshFrame Instance { get; private set; }

        public override string EnglishName => "rsMeshFrame";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string strSelectMsg, strGetScaleMsg, strErrMsg, strSuccessMsg;
            // Prompts are Chinese only when Rhino's interface language code is "zh"; every other
            // language gets English.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                strSelectMsg = "请选择需要生成窗框(Picture Frame)的网格";
                strGetScaleMsg = "请输入内框缩放比例 (例如 0.8 表示挖掉中心 80% 的面积)";
                strErrMsg = "网格生成失败。";
                strSuccessMsg = "成功生成 Picture Frame 拓扑！";
            }
            else
            {
                strSelectMsg = "Select mesh to generate picture frame (Picture Frame)";
                strGetScaleMsg = "Enter inner frame scale ratio (e.g., 0.8 means removing the center 80% of the area)";
                strErrMsg = "Mesh generation failed.";
                strSuccessMsg = "Picture Frame topology generated successfully!";
            }

            GetObject go = new GetObject();
            go.SetCommandPrompt(strSelectMsg);
            go.GeometryFilter = ObjectType.Mesh;
            // With sub-object selection off, picking a face still returns the whole mesh object,
            // which objRef.Mesh() then reads.
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            ObjRef objRef = go.Object(0);
            Mesh inputMesh = objRef.Mesh();
            if (inputMesh == null) return Result.Failure;

            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt(strGetScaleMsg);
            gn.SetDefaultNumber(0.8);
            // Both limits are inclusive (the false flag), so 0.01 and 0.99 are accepted and 1 is
            // refused, where the inner ring would lie on the outer edge and each frame quad would
            // have zero width.
            gn.SetLowerLimit(0.01, false);
            gn.SetUpperLimit(0.99, false);
            gn.Get();
            if (gn.CommandResult() != Result.Success) return gn.CommandResult();
            
            double scale = gn.Number();

            Mesh outMesh = CreatePictureFrameMesh(inputMesh, scale);
            // A null or invalid result is reported, and the command returns before anything is
            // added to the document.
            if (outMesh == null || !outMesh.IsValid)
            {
                RhinoApp.WriteLine(strErrMsg);
                return Result.Failure;
            }

            System.Guid newMeshId = doc.Objects.AddMesh(outMesh);
            // The source mesh is hidden, not deleted, so it can be shown again.
            doc.Objects.Hide(objRef.ObjectId, true);
            doc.Objects.Select(newMeshId);
            doc.Views.Redraw();

            RhinoApp.WriteLine(strSuccessMsg);
            return Result.Success;
        }

        /// <summary>
        /// Every input vertex is copied first at its own index, so outer corners can be addressed
        /// by input indices, and inner ring points are appended after them at centre + (corner −
        /// centre) × scale. Example: for the quad (0,0,0),(2,0,0),(2,2,0),(0,2,0) at scale 0.8 the
        /// centre is (1,1,0) and corner A maps to (0.2,0.2,0). The opening is 1.6 × 1.6, which is
        /// 0.64 of the face area (scale squared).
        /// </summary>
        private Mesh CreatePictureFrameMesh(Mesh inMesh, double scale)
        {
            Mesh outMesh = new Mesh();
            outMesh.Vertices.AddVertices(inMesh.Vertices.ToPoint3dArray());

            // Indexed by input face index; true means the face belongs to a framed ngon and is
            // skipped in the per-face pass.
            bool[] isTopFace = new bool[inMesh.Faces.Count];

            // 1. 处理 N-gons (多边形孔洞)
            foreach (MeshNgon ngon in inMesh.Ngons)
            {
                uint[] bVerts = ngon.BoundaryVertexIndexList();
                // Ngons with fewer than three boundary vertices enclose no area. Their faces are
                // not marked, so the second pass frames them one by one.
                if (bVerts.Length < 3) continue;

                foreach (uint fIdx in ngon.FaceIndexList()) isTopFace[fIdx] = true;

                // The centre is the plain average of the boundary vertices, not an area centroid,
                // so unevenly spaced vertices pull it toward the denser side.
                Point3d center = Point3d.Origin;
                foreach (uint vIdx in bVerts) center += inMesh.Vertices[(int)vIdx];
                center = center / bVerts.Length;

                int[] innerBVert = new int[bVerts.Length];
                for (int i = 0; i < bVerts.Length; i++)
                {
                    Point3d pt = inMesh.Vertices[(int)bVerts[i]];
                    Point3d pt_top = center + (pt - center) * scale;
                    innerBVert[i] = outMesh.Vertices.Add(pt_top);
                }

                // 添加边框墙体
                for (int i = 0; i < bVerts.Length; i++)
                {
                    // The modulo wraps the last boundary vertex back to the first, so the final
                    // wall quad closes the ring.
                    int next_i = (i + 1) % bVerts.Length;
                    int outer_i = (int)bVerts[i];
                    int outer_next = (int)bVerts[next_i];
                    int inner_i = innerBVert[i];
                    int inner_next = innerBVert[next_i];

                    // 保持原法向量的侧面循环方向
                    outMesh.Faces.AddFace(outer_i, outer_next, inner_next, inner_i);
                }
            }

            // 2. 处理将破洞区域包裹起来的四边形/三角形
            for (int i = 0; i < inMesh.Faces.Count; i++)
            {
                // Each remaining face gets its own rim vertices, so neighbouring frames share
                // outer corners (input indices) but never inner ones.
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
                        
                        // Each quad runs along the outer edge forward and the inner edge backward
                        // (A, B, rimB, rimA), keeping the winding, and so the facing side, of the
                        // source face.
                        outMesh.Faces.AddFace(mf.A, mf.B, rimB, rimA);
                        outMesh.Faces.AddFace(mf.B, mf.C, rimC, rimB);
                        outMesh.Faces.AddFace(mf.C, mf.D, rimD, rimC);
                        outMesh.Faces.AddFace(mf.D, mf.A, rimA, rimD);
                    }
                    else
                    {
                        Point3d center = new Point3d((pA.X + pB.X + pC.X) / 3.0, (pA.Y + pB.Y + pC.Y) / 3.0, (pA.Z + pB.Z + pC.Z) / 3.0);

                        int rimA = outMesh.Vertices.Add(center + (pA - center) * scale);
                        int rimB = outMesh.Vertices.Add(center + (pB - center) * scale);
                        int rimC = outMesh.Vertices.Add(center + (pC - center) * scale);

                        // A triangle is framed by three quads in the same way, around its own
                        // three-vertex average.
                        outMesh.Faces.AddFace(mf.A, mf.B, rimB, rimA);
                        outMesh.Faces.AddFace(mf.B, mf.C, rimC, rimB);
                        outMesh.Faces.AddFace(mf.C, mf.A, rimA, rimC);
                    }
                }
            }

            // Normals are computed once all faces exist. Compact then drops the copied vertices
            // that no face uses, such as interior vertices of ngons, and renumbers the rest.
            outMesh.Normals.ComputeNormals();
            outMesh.Compact();

            return outMesh;
        }
    }
}
