/*
 * Colours a terrain mesh or Brep by how hollow or ridged the ground is around each vertex, and
 * adds a matching colour legend to the document. RunCommand asks for an object and a colour
 * gradient. A Brep is first meshed at a precision the user enters. The command then calls
 * ComputeConcavityA to get one value per vertex and passes those values with the gradient to
 * Rs_Functions.ShadeMeshByVaule. ComputeConcavityA fits a least-squares plane through each
 * vertex's edge neighbours, using LeastSquaresSolve and SolveLinearSystem. GenerateLegend labels
 * the gradient from the smallest to the largest value. The static fields carry the last precision
 * and gradient choice from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rs_Functions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading.Tasks;
using Rhino.Geometry.Collections;
using Rhino.Display;

namespace RenmeTor.rsMesh
{
    public class rsConcavityAnalysis : Command
    {
        //为本指令创建Help说明
        protected override void OnHelp()
        {
            string url = "https://www.terrainhelp.example/detail/35";
            OpenUrl(url);
        }

        //打开一个url
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        /// <summary>
        /// Each construction stores itself in Instance, so Instance refers to the most recently
        /// created command object.
        /// </summary>
        public rsConcavityAnalysis()
        {
            Instance = this;
        }

        public static rsConcavityAnalysis Instance { get; private set; }

        public override string EnglishName => "rsConcavityAnalysis";

        /// <summary>
        /// Kept in metres rather than document units, so the remembered value means the same length
        /// whatever unit the next document uses; RunCommand converts it with scale in both
        /// directions.
        /// </summary>
        public static double lastMeshPrecision = 1.0; // 存储上次设置的精度
        /// <summary>
        /// Remembers the gradient picked last time (0 to 3, matching the order of coloList), so the
        /// option list opens on it in the next run.
        /// </summary>
        public static int lastColoIndex = 0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double modelTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double modelAngle = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // Number of document units per metre, for example 1000 in a millimetre document and 1
            // in a metre document.
            double scale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            string prompt;
            string gradientColor, r, green, trans, grey;
            var lang = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            // Only a Chinese interface language gets the Chinese prompts; every other language
            // falls back to English.
            if (lang.TwoLetterISOLanguageName == "zh")
            {
                prompt = "请选取要进行凹凸程度分析的地形";
                gradientColor = "渐变颜色";
                r = "红黄绿";
                green = "绿色渐变";
                trans = "橙黄蓝渐变";
                grey = "灰度渐变";
            }
            else
            {
                prompt = "Please select the terrain to do concavity anaysis";
                gradientColor = "GradientColor";
                r = "RedYellowGreen";
                green = "GreenGradient";
                trans = "OrangeYellowBlue";
                grey = "GreyGradient";
            }

            // 检测选择的对象是Mesh还是Brep。
            Mesh mesh = null;
            Brep brep = null;
            int colorIndex = lastColoIndex;
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.DisablePreSelect();
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh;
                string[] coloList = { r, green, trans, grey };
                go.AddOptionList(gradientColor, coloList, colorIndex);
                GetResult get_rc;
                // Clicking the gradient option makes Get return Option, so the loop records the
                // choice and asks again; it ends on the first result that is not an option click.
                while (true)
                {
                    get_rc = go.Get();
                    if (get_rc != GetResult.Option)
                        break;
                    var option = go.Option();
                    if (null != option)
                    {
                        colorIndex = option.CurrentListOptionIndex;
                        lastColoIndex = colorIndex;
                    }
                }

                // Cancel, Escape or anything other than a picked object ends the command as
                // Failure, not Cancel.
                if (get_rc != GetResult.Object)
                    return Result.Failure;

                var objref = go.Object(0);
                if (null != objref)
                {
                    // Both reads are kept. When a Brep comes back, the Brep branch further down
                    // re-meshes it and replaces whatever mesh was taken here.
                    var b = objref.Brep();
                    if (b != null)
                    {
                        brep = b;
                    }
                    var m = objref.Mesh();
                    if (m != null)
                    {
                        mesh = m;
                    }
                }
            }    

            // Any index outside 0 to 3 leaves this list empty. GenerateLegend then draws nothing,
            // because it needs at least two colours. The legend pairs the first colour with the
            // lowest value and the last colour with the highest.
            var colors = new List<Color>();
            if (colorIndex == 0)
            {
                // 三色 绿->黄->红 渐变
                Color color1 = Color.FromArgb(0, 255, 0);
                Color color2 = Color.FromArgb(255, 255, 0);
                Color color3 = Color.FromArgb(255, 0, 0);
                colors.Add(color1);
                colors.Add(color2);
                colors.Add(color3);
            }
            else if(colorIndex ==1)
            {
                Color color1 = Color.FromArgb(0, 98, 0);
                Color color2 = Color.FromArgb(81, 175, 17);
                Color color3 = Color.FromArgb(159, 198, 146);
                Color color4 = Color.FromArgb(170, 235, 41);
                Color color5 = Color.FromArgb(221, 255, 53);
                colors.Add(color1);
                colors.Add(color2);
                colors.Add(color3);
                colors.Add(color4);
                colors.Add(color5);
            }
            else if(colorIndex == 2)
            {
                Color color1 = Color.FromArgb(234, 38, 0);
                Color color2 = Color.FromArgb(234, 126, 0);
                Color color3 = Color.FromArgb(254, 244, 84);
                Color color4 = Color.FromArgb(173, 203, 249);
                Color color5 = Color.FromArgb(75, 107, 169);
                // Added in reverse, so the list runs from blue (lowest value) through yellow to
                // orange-red (highest value).
                colors.Add(color5);
                colors.Add(color4);
                colors.Add(color3);
                colors.Add(color2);
                colors.Add(color1);
            }
            else if(colorIndex == 3)
            {
                Color color1 = Color.FromArgb(0, 0, 0);
                Color color2 = Color.FromArgb(64, 64, 64);
                Color color3 = Color.FromArgb(128, 128, 128);
                Color color4 = Color.FromArgb(192, 192, 192);
                Color color5 = Color.FromArgb(255, 255, 255);
                colors.Add(color1);
                colors.Add(color2);
                colors.Add(color3);
                colors.Add(color4);
                colors.Add(color5);


            }

            // 如果是Brep，提示用户输入Mesh的精度数值
            if (brep != null)
            {
                // Converts the remembered metre value into document units for the default.
                // Example: with 1.0 stored and a millimetre document (scale 1000), the prompt
                // offers 1000.
                double defaultPrecisionInDocumentUnits = lastMeshPrecision * scale;
                var precisionPromptGetNumber = new GetNumber();
                string precisionPrompt = lang.TwoLetterISOLanguageName == "zh" ? "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）" : "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";
                precisionPromptGetNumber.SetCommandPrompt(precisionPrompt);
                precisionPromptGetNumber.SetDefaultNumber(defaultPrecisionInDocumentUnits);
                // The limit is strict, so zero and negative precisions are rejected at the prompt.
                precisionPromptGetNumber.SetLowerLimit(1e-12, true);
                var pgr = precisionPromptGetNumber.Get();
                if (pgr == GetResult.Cancel)
                    return Result.Cancel;
                // Any result other than Cancel that still does not give a number, such as pressing
                // Enter with no default, ends as Failure.
                if (precisionPromptGetNumber.CommandResult() != Result.Success)
                    return Result.Failure;
                double userPrecisionDU = precisionPromptGetNumber.Number();
                // Stored back in metres. Example: entering 50 in a millimetre document stores
                // 0.05. The document-unit value becomes the minimum edge length of the
                // MeshingParameters built below, with density 1.0.
                lastMeshPrecision = userPrecisionDU / scale;
                // 从Brep创建网格
                var mp = new MeshingParameters(1.0, userPrecisionDU);
                // The meshes of all faces are joined into one mesh, and an empty result leaves mesh
                // null and fails below.
                var brepMeshes = Mesh.CreateFromBrep(brep, mp);
                mesh = null;
                if (brepMeshes != null && brepMeshes.Length > 0)
                {
                    mesh = new Mesh();
                    mesh.Append(brepMeshes);
                }
            }

            // Reached when the pick gave neither a usable mesh nor a Brep that meshed to anything.
            if (mesh == null)
            {
                RhinoApp.WriteLine("No mesh to analyze.");
                return Result.Failure;
            }
            mesh.Normals.ComputeNormals();
            // ComputeConcavityA returns false only for a mesh with no vertices, and that return
            // value is not checked. The list then stays empty, and the Count check below skips the
            // legend.
            List<double> concavity = new List<double>();
            ComputeConcavityA(mesh, out concavity);
            // One value per vertex, in the same order as mesh.Vertices, goes to the shading call
            // along with the gradient. Only the mesh it returns is added to the document, and a
            // null result adds nothing but still ends as Success.
            var newMesh = Rs_Functions.Rs_Functions.ShadeMeshByVaule(mesh, concavity, colors);
            if (newMesh != null)
            {
                doc.Objects.AddMesh(newMesh);
                // 生成图例
                if (concavity != null && concavity.Count > 0)
                {
                    // The legend's labels run linearly from these two values, so they show the raw
                    // fitted heights in document units.
                    double minConcavity = concavity.Min();
                    double maxConcavity = concavity.Max();
                    GenerateLegend(doc, newMesh.GetBoundingBox(true), colors, minConcavity, maxConcavity);
                }
                doc.Views.Redraw();
            }
            // 返回成功
            return Result.Success;
        }

        /// <summary>
        /// 计算网格的凹凸程度。
        /// </summary>
        public static bool ComputeConcavityA(Mesh mesh, out List<double> concavities)
        {
            // For each vertex, the neighbours that share a face with it are collected, and a plane
            // z = a*x + b*y + c is fitted to their positions measured relative to that vertex. The
            // result for the vertex is c. The list is filled in vertex-index order, so entry i
            // belongs to mesh.Vertices[i].
            concavities = new List<double>(mesh.Vertices.Count);
            int vertexCount = mesh.Vertices.Count;
            MeshVertexList verts = mesh.Vertices;
            // An empty mesh returns false and leaves concavities as an empty list.
            if (vertexCount == 0)
            {
                return false;
            }

            bool[] nakedEdgePointStatus = mesh.GetNakedEdgePointStatus();
            List<int> borderVertices = new List<int>();
            List<int> nonBorderVertices = new List<int>();
            List<Point3d> borderPoints = new List<Point3d>();
            List<Point3d> nonBorderPoints = new List<Point3d>();
            // Vertices are sorted by naked-edge status into separate index and point lists.
            for (int i = 0; i < vertexCount; i++)
            {
                if (nakedEdgePointStatus[i])
                {
                    borderVertices.Add(i);
                    borderPoints.Add(mesh.Vertices[i]);
                }
                else
                {
                    nonBorderVertices.Add(i);
                    nonBorderPoints.Add(mesh.Vertices[i]);
                }
            }

            // 构建顶点的邻接关系（使用HashSet避免重复添加相同邻接顶点，提高性能）
            List<HashSet<int>> vertexToNeighbors = new List<HashSet<int>>(vertexCount);
            // One set per vertex, indexed by vertex index. Each set must exist before the face
            // loop writes into it.
            for (int i = 0; i < vertexCount; i++) vertexToNeighbors.Add(new HashSet<int>());
            MeshFaceList faces = mesh.Faces;
            // Only each face's A, B and C indices are linked here, pairwise. An edge shared by two
            // faces is reached twice, and the HashSet keeps a single entry for it.
            for (int fi = 0; fi < faces.Count; fi++)
            {
                int va = -1, vb = -1, vc = -1;
                try
                {
                    va = faces[fi].A; vb = faces[fi].B; vc = faces[fi].C;
                }
                catch
                {
                    int[] indices = new int[3];
                    try
                    {
                        MeshFace mf = faces[fi];
                        indices = new int[] { mf.A, mf.B, mf.C };
                        va = indices[0]; vb = indices[1]; vc = indices[2];
                    }
                    catch
                    {
                        continue;
                    }
                }

                // Faces that refer to indices outside the vertex list are skipped. The inequality
                // checks stop a face with repeated indices from making a vertex its own neighbour.
                if (va < 0 || vb < 0 || vc < 0 || va >= vertexCount || vb >= vertexCount || vc >= vertexCount) continue;
                if (va != vb) { vertexToNeighbors[va].Add(vb); vertexToNeighbors[vb].Add(va); }
                if (va != vc) { vertexToNeighbors[va].Add(vc); vertexToNeighbors[vc].Add(va); }
                if (vb != vc) { vertexToNeighbors[vb].Add(vc); vertexToNeighbors[vc].Add(vb); }
            }

            double[] results = new double[vertexCount];

            // Each iteration writes only results[i] and only reads the shared vertex list and
            // neighbour sets. Because no two iterations write the same slot, the parallel loop
            // needs no locking.
            Parallel.For(0, vertexCount, i =>
            {
                Point3f center = verts[i];
                var neighbors = vertexToNeighbors[i];
                int neighborCount = neighbors.Count;
                // The fit has three unknowns, so fewer than three neighbours cannot determine it.
                // Such vertices, including isolated ones, score 0.
                if (neighborCount < 3)
                {
                    results[i] = 0.0;
                    return;
                }

                int[] neighborIndices = new int[neighborCount];
                int idx = 0;
                foreach (int n in neighbors) neighborIndices[idx++] = n;

                // 构造最小二乘系统 A*x = b, x = [a, b, c] 对应拟合 z = a*x + b*y + c
                double[,] A = new double[neighborCount, 3];
                double[] bvec = new double[neighborCount];

                // One equation per neighbour, written relative to the centre vertex. Example:
                // centre at (0,0,0) and neighbours at (1,0,1), (-1,0,1), (0,1,1) and (0,-1,1) give
                // a = b = 0 and c = 1, a positive value for a vertex lying below its ring.
                for (int k = 0; k < neighborCount; k++)
                {
                    Point3f p = verts[neighborIndices[k]];
                    double rx = p.X - center.X;
                    double ry = p.Y - center.Y;
                    double dz = p.Z - center.Z;
                    A[k, 0] = rx;
                    A[k, 1] = ry;
                    A[k, 2] = 1.0;
                    bvec[k] = dz;
                }

                // 求解正规方程 (A^T * A) x = A^T * b
                var xSol = LeastSquaresSolve(A, bvec);
                // A null solution happens when the normal matrix is singular, for example when
                // every neighbour lies on one line through the centre in plan view. Such vertices
                // score 0.
                if (xSol == null)
                {
                    results[i] = 0.0;
                    return;
                }

                // The stored value is the fitted plane's height at the centre, relative to the
                // centre vertex: positive in hollows, negative on ridges, near zero on even ground.
                results[i] = xSol[2];
            });

            // Copied in index order from the per-thread results array, so the list lines up with
            // mesh.Vertices.
            concavities = new List<double>(vertexCount);
            for (int i = 0; i < vertexCount; i++) concavities.Add(results[i]);
            return true;
        }

        /// <summary>
        /// 普通最小二乘求解：返回 x 系数数组（与 A 维度匹配）。若奇异返回 null。
        /// </summary>
        private static double[] LeastSquaresSolve(double[,] A, double[] b)
        {
            // Builds the normal equations (AᵀA)x = Aᵀb from an m×n matrix and solves them with
            // SolveLinearSystem. The returned array has n entries, or is null when AᵀA is
            // singular. Example: with rows (1,0,1) and (-1,0,1), the middle column is all zeros,
            // so AᵀA has a zero row and the result is null.
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            // 构造 A^T * A (n x n)
            double[,] ATA = new double[n, n];
            double[] ATb = new double[n];
            // Each row i adds its outer product to AᵀA and its b-weighted row to Aᵀb. This gives
            // the same sums as forming the transpose explicitly, without building it.
            for (int i = 0; i < m; i++)
            {
                for (int p = 0; p < n; p++)
                {
                    for (int q = 0; q < n; q++)
                    {
                        ATA[p, q] += A[i, p] * A[i, q];
                    }
                    ATb[p] += A[i, p] * b[i];
                }
            }

            // 解 n x n 线性系统
            return SolveLinearSystem(ATA, ATb);
        }

        /// <summary>
        /// 简单高斯消元求解线性系统，M 为方阵，b 为右端。若奇异返回 null。
        /// </summary>
        private static double[] SolveLinearSystem(double[,] M, double[] b)
        {
            // Gauss-Jordan elimination with partial pivoting. Each pivot row is scaled to 1 and
            // its column is cleared in every other row, so rhs ends up holding the solution
            // without back-substitution. M and b are copied first and stay unchanged.
            int n = M.GetLength(0);
            // 拷贝以避免修改原始数据
            double[,] A = new double[n, n];
            double[] rhs = new double[n];
            for (int i = 0; i < n; i++)
            {
                rhs[i] = b[i];
                for (int j = 0; j < n; j++)
                {
                    A[i, j] = M[i, j];
                }
            }

            // 高斯消元（带部分选主元）
            for (int k = 0; k < n; k++)
            {
                // 找主元
                int pivot = k;
                // Picks the row from k down with the largest absolute entry in column k. Dividing
                // by the biggest available pivot limits rounding error.
                for (int i2 = k + 1; i2 < n; i2++)
                {
                    if (Math.Abs(A[i2, k]) > Math.Abs(A[pivot, k])) pivot = i2;
                }
                if (pivot != k)
                {
                    // 交换行
                    for (int j = 0; j < n; j++)
                    {
                        double tmp = A[k, j]; A[k, j] = A[pivot, j]; A[pivot, j] = tmp;
                    }
                    double tmpb = rhs[k]; rhs[k] = rhs[pivot]; rhs[pivot] = tmpb;
                }

                double pivotVal = A[k, k];
                // Any pivot below 1e-12 in absolute value counts as zero, and the whole solve
                // returns null.
                if (Math.Abs(pivotVal) < 1e-12) return null; // 奇异矩阵
                // 归一化该行
                for (int j = k; j < n; j++) A[k, j] /= pivotVal;
                rhs[k] /= pivotVal;

                // 消去其它行
                for (int i2 = 0; i2 < n; i2++)
                {
                    // Rows above the pivot are cleared as well as rows below, which is what leaves
                    // the matrix as the identity at the end.
                    if (i2 == k) continue;
                    double factor = A[i2, k];
                    if (Math.Abs(factor) < 1e-12) continue;
                    for (int j = k; j < n; j++)
                    {
                        A[i2, j] -= factor * A[k, j];
                    }
                    rhs[i2] -= factor * rhs[k];
                }
            }

            // After the last pivot the working matrix is the identity, so rhs[i] is unknown i.
            return rhs;
        }

        /// <summary>
        /// Builds a vertical strip of coloured quads to the right of the bounding box, at its
        /// lowest Z, with one numeric label per colour. Colour i and label i sit at the same evenly
        /// spaced Y position, running from minVal at the box's minimum Y to maxVal at the top.
        /// </summary>
        private void GenerateLegend(RhinoDoc doc, BoundingBox bbox, IList<Color> colors, double minVal, double maxVal)
        {
            if (colors == null || colors.Count < 2) return;
            double valRange = maxVal - minVal;

            // 设置图例位置：模型右侧
            double legendOffset = (bbox.Max.X - bbox.Min.X) * 0.05;
            // Offset and width are each 5% of the box's X extent, and the width never drops below
            // 1 unit. Example: X from 0 to 100 gives offset 5, width 5 and startX 105.
            double legendWidth = (bbox.Max.X - bbox.Min.X) * 0.05;
            if (legendWidth < 1.0) legendWidth = 1.0;

            double startX = bbox.Max.X + legendOffset;
            double startY = bbox.Min.Y;
            double startZ = bbox.Min.Z;
            double totalHeight = bbox.Max.Y - bbox.Min.Y;
            // A box that is short in Y gets a legend ten widths tall instead. Example: width 5 and
            // a Y extent of 20 (below 25) gives a height of 50.
            if (totalHeight < legendWidth * 5) totalHeight = legendWidth * 10;

            // 创建图例 Mesh
            var legendMesh = new Mesh();
            int steps = colors.Count;

            for (int i = 0; i < steps; i++)
            {
                // With n colours the step is 1/(n-1). Example: 3 colours give t = 0, 0.5 and 1. A
                // colour count below 2 never reaches here, so the division is safe.
                double t = (double)i / (steps - 1);
                double currentY = startY + totalHeight * t;

                // Add vertices
                legendMesh.Vertices.Add(startX, currentY, startZ);
                legendMesh.Vertices.Add(startX + legendWidth, currentY, startZ);

                // Add vertex colors
                Color color = colors[i];
                legendMesh.VertexColors.Add(color);
                legendMesh.VertexColors.Add(color);
            }

            // Add faces (Strip)
            for (int i = 0; i < steps - 1; i++)
            {
                int vIndex = i * 2;
                // Vertices 2i and 2i+1 are the left and right ends of row i. The quad (2i, 2i+1,
                // 2i+3, 2i+2) joins row i to row i+1, and the colours blend between the two rows.
                legendMesh.Faces.AddFace(vIndex, vIndex + 1, vIndex + 3, vIndex + 2);
            }

            doc.Objects.AddMesh(legendMesh);

            // 添加文字
            double textHeight = legendWidth * 0.05;
            // The text is 5% of the legend width. Example: width 5 gives height 0.25, placed at
            // startX + 6.
            if (textHeight <= 0) textHeight = 1.0;

            for (int i = 0; i < steps; i++)
            {
                double t = (double)i / (steps - 1);
                double val = minVal + valRange * t;
                double y = startY + totalHeight * t;

                // Two decimals, in document units, with no unit suffix.
                string valStr = val.ToString("0.00");

                // 文字位置：图例右侧一点
                var textPt = new Point3d(startX + legendWidth * 1.2, y, startZ);

                var textEnt = new Text3d(valStr, Plane.WorldXY, textHeight);
                textEnt.TextPlane = new Plane(textPt, Vector3d.XAxis, Vector3d.YAxis);
                textEnt.HorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Left;
                textEnt.VerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Middle;

                doc.Objects.AddText(textEnt);
            }
        }
    }    
}
