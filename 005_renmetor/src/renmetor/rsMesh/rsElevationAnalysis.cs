/*
 * Colours a terrain mesh or Brep by height and adds a legend labelled in metres. RunCommand uses
 * the same selection, gradient choice and Brep meshing steps as the concavity command. It then
 * calls Rs_Functions.ShadeMeshByVaule with a null value list and the chosen colours, and adds the
 * returned mesh. GenerateLegend takes its label range from the Z extent of that mesh's bounding
 * box. The static fields remember the last precision (in metres) and the last gradient between
 * runs.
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

namespace RenmeTor.rsMesh
{
    public class rsElevationAnalysis : Command
    {
        //为本指令创建Help说明
        protected override void OnHelp()
        {
            string url = "https://www.terrainhelp.example/detail/32";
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
        public rsElevationAnalysis()
        {
            Instance = this;
        }

        public static rsElevationAnalysis Instance { get; private set; }

        public override string EnglishName => "rsElevationAnalysis";

        /// <summary>
        /// Stored in metres. Each run multiplies it by scale to get the default in document units,
        /// and divides the entered value by scale before storing it again.
        /// </summary>
        public static double lastMeshPrecision = 1.0; // 存储上次设置的精度
        public static int lastColoIndex = 0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double modelTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double modelAngle = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // Document units per metre. Example: 1000 in a millimetre document.
            double scale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            string prompt;
            string gradientColor, r, green, trans, grey;
            var lang = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (lang.TwoLetterISOLanguageName == "zh")
            {
                prompt = "请选取要进行高程分析的地形";
                gradientColor = "渐变颜色";
                r = "红黄绿";
                green = "绿色渐变";
                trans = "橙黄蓝渐变";
                grey = "灰度渐变";
            }
            else
            {
                prompt = "Please select the terrain to do elevation anaysis";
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
                while (true)
                {
                    get_rc = go.Get();
                    if (get_rc != GetResult.Option)
                        break;
                    var option = go.Option();
                    if (null != option)
                    {
                        colorIndex = option.CurrentListOptionIndex;
                        // The saved index is shared by later runs of this command only. The
                        // concavity command keeps its own copy.
                        lastColoIndex = colorIndex;
                    }
                }

                if (get_rc != GetResult.Object)
                    return Result.Failure;

                var objref = go.Object(0);
                if (null != objref)
                {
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
            // Index 0 runs green, yellow, red. Index 2 is added in reverse so that blue comes
            // first. Any index outside 0 to 3 leaves the list empty, and the legend is then
            // skipped.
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
            else if (colorIndex == 1)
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
            else if (colorIndex == 2)
            {
                Color color1 = Color.FromArgb(234, 38, 0);
                Color color2 = Color.FromArgb(234, 126, 0);
                Color color3 = Color.FromArgb(254, 244, 84);
                Color color4 = Color.FromArgb(173, 203, 249);
                Color color5 = Color.FromArgb(75, 107, 169);
                colors.Add(color5);
                colors.Add(color4);
                colors.Add(color3);
                colors.Add(color2);
                colors.Add(color1);
            }
            else if (colorIndex == 3)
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
                // Example: 1.0 stored in a millimetre document gives a default of 1000.
                double defaultPrecisionInDocumentUnits = lastMeshPrecision * scale;
                var precisionPromptGetNumber = new GetNumber();
                string precisionPrompt = lang.TwoLetterISOLanguageName == "zh" ? "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）" : "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";
                precisionPromptGetNumber.SetCommandPrompt(precisionPrompt);
                precisionPromptGetNumber.SetDefaultNumber(defaultPrecisionInDocumentUnits);
                // The limit is strict, so only positive precisions are accepted.
                precisionPromptGetNumber.SetLowerLimit(1e-12, true);
                var pgr = precisionPromptGetNumber.Get();
                if (pgr == GetResult.Cancel)
                    return Result.Cancel;
                if (precisionPromptGetNumber.CommandResult() != Result.Success)
                    return Result.Failure;
                double userPrecisionDU = precisionPromptGetNumber.Number();
                // The value entered in document units becomes the minimum edge length of the
                // MeshingParameters below, with density 1.0, and is stored back in metres.
                lastMeshPrecision = userPrecisionDU / scale;
                // 从Brep创建网格
                var mp = new MeshingParameters(1.0, userPrecisionDU);
                // All meshes from the Brep faces are joined and shaded together.
                var brepMeshes = Mesh.CreateFromBrep(brep, mp);
                // If meshing yields nothing, mesh keeps whatever the selection step set, and the
                // null check below decides whether to go on.
                if (brepMeshes != null && brepMeshes.Length > 0)
                {
                    mesh = new Mesh();
                    mesh.Append(brepMeshes);
                }
            }

            if (mesh == null)
            {
                RhinoApp.WriteLine("No mesh to analyze.");
                return Result.Failure;
            }
            // No per-vertex values are passed here. The legend below is built only from the shaded
            // mesh's Z range and the colour list.
            var newMesh = Rs_Functions.Rs_Functions.ShadeMeshByVaule(mesh, null, colors);
            if (newMesh != null)
            {
                doc.Objects.AddMesh(newMesh);
                // The exact bounding box of the shaded mesh provides both the legend's placement
                // and its Z label range.
                GenerateLegend(doc, newMesh.GetBoundingBox(true), colors);
                doc.Views.Redraw();
            }
            // 返回成功
            return Result.Success;
        }

        /// <summary>
        /// Draws the same coloured strip as the concavity legend, placed right of the box at its
        /// lowest Z. Here the labels run from the box's minimum Z to its maximum Z, converted to
        /// metres.
        /// </summary>
        private void GenerateLegend(RhinoDoc doc, BoundingBox bbox, IList<Color> colors)
        {
            if (colors == null || colors.Count < 2) return;

            double minZ = bbox.Min.Z;
            double maxZ = bbox.Max.Z;
            double heightRange = maxZ - minZ;
            // A mesh with almost no height difference gets no legend at all, because every label
            // would be the same.
            if (heightRange < 0.0001) return;

            // 设置图例位置：模型右侧
            double legendOffset = (bbox.Max.X - bbox.Min.X) * 0.05;
            double legendWidth = (bbox.Max.X - bbox.Min.X) * 0.05;
            // Offset and width are each 5% of the X extent, with the width at least 1. Example: X
            // from 0 to 200 gives startX 210 and width 10.
            if (legendWidth < 1.0) legendWidth = 1.0;

            double startX = bbox.Max.X + legendOffset;
            double startY = bbox.Min.Y;
            double startZ = bbox.Min.Z;
            double totalHeight = bbox.Max.Y - bbox.Min.Y;
            // If the Y extent is under five widths, the legend is made ten widths tall instead.
            if (totalHeight < legendWidth * 5) totalHeight = legendWidth * 10;

            // 创建图例 Mesh
            var legendMesh = new Mesh();
            int steps = colors.Count;

            for (int i = 0; i < steps; i++)
            {
                // Example: 5 colours give t = 0, 0.25, 0.5, 0.75 and 1.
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
                // Joins row i (vertices 2i, 2i+1) to row i+1 (vertices 2i+2, 2i+3).
                legendMesh.Faces.AddFace(vIndex, vIndex + 1, vIndex + 3, vIndex + 2);
            }

            doc.Objects.AddMesh(legendMesh);

            // 添加文字
            double textHeight = legendWidth * 0.05;
            // Example: width 10 gives text 0.5 units high, placed at startX + 12.
            if (textHeight <= 0) textHeight = 1.0;

            for (int i = 0; i < steps; i++)
            {
                double t = (double)i / (steps - 1);
                double val = minZ + heightRange * t;
                // Example: a millimetre document with Z from 0 to 5000 and 3 colours gives labels
                // 0.0m, 2.5m and 5.0m.
                double y = startY + totalHeight * t;

                // Document Z converted to metres, with one decimal, before the "m" suffix.
                string valStr = (val * RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters)).ToString("0.0") + "m";

                // 文字位置：图例右侧一点
                var textPt = new Point3d(startX + legendWidth * 1.2, y, startZ);

                var textEnt = new Rhino.Display.Text3d(valStr, Plane.WorldXY, textHeight);

                textEnt.TextPlane = new Plane(textPt, Vector3d.XAxis, Vector3d.YAxis);
                textEnt.HorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Left;
                textEnt.VerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Middle;

                doc.Objects.AddText(textEnt);
            }
        }
    }
}
