/*
 * Colours a terrain by steepness and adds a matching colour legend. RunCommand picks a mesh or
 * brep while letting the user switch colour ramps, and meshes a brep into one joined mesh with a
 * remembered precision. For every vertex it computes the angle in degrees between the normal and
 * the world Z axis, folding downward normals so the angle stays within 0° to 90°.
 * Rs_Functions.ShadeMeshByVaule builds the coloured mesh from those angles and the ramp, and when
 * it returns a mesh, GenerateLegend draws a colour bar with value labels beside its bounding box.
 * The ramp choice and the precision, kept in meters, live in static fields and carry over between
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;

namespace RenmeTor.rsMesh
{
    public class rsSlopeAnalysis : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.terrain-tools.example/detail/32";
            OpenUrl(url);
        }
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + e.Message);
            }
        }
        public rsSlopeAnalysis()
        {
            Instance = this;
        }

        public static rsSlopeAnalysis Instance { get; private set; }

        public override string EnglishName => "rsSlopeAnalysis";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //记录下来现在的模型单位，公差，精度，这些都是视角角度相关的，需要统一为和默认视角一致
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // Model units per meter; converts the remembered precision, for example 0.5 m becomes
            // 500 in a millimeter model.
            double scaleFactor = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            string message_getObject;
            string option_GradientColor;
            string GC_option1;
            string GC_option2;
            string GC_option3;
            string GC_option4;
            CultureInfo Language = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            // Only a "zh" two-letter code picks the Chinese prompts; every other language uses the
            // English ones.
            if (Language.TwoLetterISOLanguageName == "zh")
            {
                message_getObject = "请选取要进行坡度分析的地形";
                option_GradientColor = "渐变颜色";
                GC_option1 = "红黄绿";
                GC_option2 = "绿色渐变";
                GC_option3 = "橙黄蓝渐变";
                GC_option4 = "灰度渐变";
            }
            else
            {
                message_getObject = "Please select the terrain to do slope anaysis";
                option_GradientColor = "GradientColor";
                GC_option1 = "RedYellowGreen";
                GC_option2 = "GreenGradient";
                GC_option3 = "OrangeYellowBlue";
                GC_option4 = "GreyGradient";
            }

            Mesh targetMesh = null;
            Brep targetBrep = null;

            //设置默认渐变颜色
            int colorOptionIndex = lastColoIndex;
            //选取要分析的物体
            using (GetObject go = new GetObject())
            {
               go.SetCommandPrompt(message_getObject);
               // Preselected objects are ignored, so the prompt with the ramp list appears before
               // picking.
               go.DisablePreSelect();
                go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh;  //允许选择 Mesh或Brep类型
                string[] colorOptions = {GC_option1, GC_option2, GC_option3, GC_option4};
                go.AddOptionList(option_GradientColor, colorOptions, colorOptionIndex);
                GetResult result;
                //这个循环允许用户拾取物体之前切换颜色设置
                while (true)
               {
                    // Choosing a ramp returns Option, which saves the index both locally and in
                    // the static field and then prompts again; every other result leaves the loop.
                    result = go.Get();
                    if (result != GetResult.Option)
                        break;
                    var selectOption = go.Option();
                    if (selectOption != null)
                    {
                        colorOptionIndex = selectOption.CurrentListOptionIndex;
                        lastColoIndex = colorOptionIndex;
                    }
               }
               // A cancelled pick also returns Failure here.
               if (result != GetResult.Object)
                   return Result.Failure;

               // Only the first picked object is used; if it yields a brep, the brep meshing below
               // replaces any mesh found here when meshing succeeds.
               var rhObj = go.Object(0);
               if (rhObj != null)
               {
                    var brep = rhObj.Brep();
                    if (brep != null)
                        targetBrep = brep;
                    var mesh = rhObj.Mesh();
                    if (mesh != null)
                        targetMesh = mesh;
                }
            }

            //构造渐变颜色

            List<Color> gradientColors = new List<Color>();
            //设置为红绿渐变色
            if (colorOptionIndex == 0)
            {
                // The first ramp has three stops and the others five; GenerateLegend later draws
                // one band edge and one label per stop.
                Color green = Color.FromArgb(0, 255, 0);
                Color yellow = Color.FromArgb(255, 255, 0);
                Color red = Color.FromArgb(255, 0, 0);
                gradientColors.Add(green);
                gradientColors.Add(yellow);
                gradientColors.Add(red);
            }
            else if (colorOptionIndex == 1)
            {
                Color Green1 = Color.FromArgb(0, 98, 0);
                Color Green2 = Color.FromArgb(81, 175, 17);
                Color Green3 = Color.FromArgb(159, 198, 146);
                Color Green4 = Color.FromArgb(170, 235, 41);
                Color Green5 = Color.FromArgb(221, 255, 53);
                gradientColors.Add(Green1);
                gradientColors.Add(Green2);
                gradientColors.Add(Green3);
                gradientColors.Add(Green4);
                gradientColors.Add(Green5);
            }
            else if (colorOptionIndex == 2)
            {
                Color red = Color.FromArgb(234, 38, 0);
                Color orange = Color.FromArgb(234, 126, 0);
                Color yellow = Color.FromArgb(254, 244, 84);
                Color lightBule = Color.FromArgb(173, 203, 249);
                Color deepBule = Color.FromArgb(75, 107, 169);
                gradientColors.Add(deepBule);
                gradientColors.Add(lightBule);
                gradientColors.Add(yellow);
                gradientColors.Add(yellow);
                gradientColors.Add(red);
            }
            else if (colorOptionIndex == 3)
            {
                // Black to white in steps of 64, with 255 as the last stop.
                Color grayRGB1 = Color.FromArgb(0, 0, 0);
                Color grayRGB2 = Color.FromArgb(64, 64, 64);
                Color grayRGB3 = Color.FromArgb(128, 128, 128);
                Color grayRGB4 = Color.FromArgb(192, 192, 192);
                Color grayRGB5 = Color.FromArgb(255, 255, 255);
                gradientColors.Add(grayRGB1);
                gradientColors.Add(grayRGB2);
                gradientColors.Add(grayRGB3);
                gradientColors.Add(grayRGB4);
                gradientColors.Add(grayRGB5);
            }

            //从面 / Brep 临时创建 Mesh（不加入文档）
            if (targetBrep != null)
            {
                // Default shown in model units: the stored meter value times scaleFactor.
                double userPrecision = lastMeshPrecision * scaleFactor;

                // 弹出数值输入框，默认值为上一次的精度（单位需与模型单位匹配，如果需要可改）
                string prompt = Language.TwoLetterISOLanguageName == "zh" ?
                   "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）" :
                   "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";

                var gn = new GetNumber();
                gn.SetCommandPrompt(prompt);
                // The lower limit set next is strict, so zero and negative numbers are rejected
                // and the entry must exceed 1e-12.
                gn.SetDefaultNumber(userPrecision);
                // 可设最小值/范围，这里设最小边长为模型容差或1e-12以免为0
                gn.SetLowerLimit(1e-12, true);
                if (gn.Get() == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                // Any non-successful result after a non-cancel return ends the command with
                // Failure.
                if (gn.CommandResult() != Result.Success)
                    return Result.Failure;

                // 更新记录（保存到 lastMeshPrecision）
                userPrecision = gn.Number();
                // Converted back to meters before storing, for example 2000 entered in a
                // millimeter model saves 2.0.
                lastMeshPrecision = userPrecision / scaleFactor;
                
                // All meshes from the brep are joined into one mesh and coloured.
                var brepMeshes = Mesh.CreateFromBrep(targetBrep, new MeshingParameters(1.0, userPrecision));
                // Meshing uses density 1.0 with userPrecision as the minimum edge length; if no
                // pieces come back, targetMesh keeps the picked mesh or stays null.
                if (brepMeshes != null && brepMeshes.Length > 0)
                {
                    targetMesh = new Mesh();
                    targetMesh.Append(brepMeshes);
                }
            }

            if (targetMesh == null)
            {
                RhinoApp.WriteLine("No mesh to analyze.");
                return Result.Failure;
            }

            //计算法向
            targetMesh.Normals.ComputeNormals();

            //  计算每个顶点的坡度并着色
            List<double> concaveValues = new List<double>();
            // The loop reads Normals[i] for each vertex, which relies on the normals just computed
            // having one entry per vertex.
            for (int i = 0; i < targetMesh.Vertices.Count; i++)
            {
                // The single-precision vertex normal is widened to a double vector so it can be
                // reversed and measured.
                var normal = (Vector3d)targetMesh.Normals[i];
                // 法向与世界Z轴正方向夹角（弧度）
                double currentSlope = Rhino.Geometry.Vector3d.VectorAngle(normal, Vector3d.ZAxis);
                // An angle above 90° means the normal points downward; reversing it measures the
                // same surface from above, so a normal 150° from Z becomes 30° and a straight-down
                // normal gives 0°.
                if (currentSlope > Math.PI / 2.0)  //平面的方向可能还可能是反向的，因此需要根据实际角度计算
                {
                    normal.Reverse();
                }
                       
                // 坡度角（0°平整～90°陡峭）
                double tilt = Rhino.RhinoMath.ToDegrees(Rhino.Geometry.Vector3d.VectorAngle(normal, Vector3d.ZAxis));
                // The value is in degrees, 0 for flat up to 90 for vertical; for example a normal
                // of (0, 0.5, 0.866) gives 30°.
                concaveValues.Add(tilt);
            }
            // Unlike the aspect command, the values passed here are raw degrees, not a [-1, 1]
            // range.
            var resultMesh = Rs_Functions.Rs_Functions.ShadeMeshByVaule(targetMesh, concaveValues, gradientColors);
            if (resultMesh != null)
            {
                doc.Objects.AddMesh(resultMesh);

                // 计算最小/最大并生成图例
                if (concaveValues.Count > 0)
                {
                    // The legend spans the actual lowest and highest slope found, for example 2.0°
                    // to 41.5°, not a fixed 0° to 90°; it is placed from the accurate bounding box
                    // of the coloured mesh, and only when a mesh was added and at least one value
                    // exists.
                    double minVal = concaveValues.Min();
                    double maxVal = concaveValues.Max();

                    // 为已添加的 resultMesh 生成与其边界对齐的图例
                    GenerateLegend(doc, resultMesh.GetBoundingBox(true), gradientColors, minVal, maxVal);
                }

                doc.Views.Redraw();
            }
            return Result.Success;
        }

        // 颜色渐变图例生成（紧贴网格生成色条 + 文本）
        private void GenerateLegend(RhinoDoc doc, BoundingBox bbox, IList<Color> colors, double minVal, double maxVal)
        {
            // At least two colours are needed because each stop's position divides by segCount -
            // 1; with fewer, nothing is drawn.
            if (colors == null || colors.Count < 2)
                return;

            // The range is 0 when every vertex has the same slope, and then every label shows
            // minVal.
            double range = maxVal - minVal;

            // 位置与大小
            double offsetX = (bbox.Max.X - bbox.Min.X) * 0.05; // 与物体右侧间距
            // Gap and width are each 5% of the box's X size, so a 200-unit-wide terrain gives a
            // 10-unit gap and a 10-unit bar, while anything under 20 units wide gets the 1-unit
            // minimum width.
            double barWidth = (bbox.Max.X - bbox.Min.X) * 0.05;
            if (barWidth < 1.0) barWidth = 1.0;

            double xStart = bbox.Max.X + offsetX;  // 色条左边界
            double yStart = bbox.Min.Y;            // 起始 Y
            double zStart = bbox.Min.Z;            // 起始 Z（保持在底面）
            // The bar runs along Y from the box's minimum Y at its bottom Z. A Y extent under five
            // bar widths is replaced by ten widths, so a 3-unit-deep box with a 1-unit bar gets a
            // 10-unit bar.
            double barLength = bbox.Max.Y - bbox.Min.Y; // 竖向长度（与物体对齐）
            if (barLength < barWidth * 5) barLength = barWidth * 10; // 保证最小长度

            // 生成色条 Mesh（每段对应一个 quad）
            Rhino.Geometry.Mesh legendMesh = new Rhino.Geometry.Mesh();
            // One stop per colour, evenly spaced along Y: with 5 colours t takes 0, 0.25, 0.5,
            // 0.75 and 1.
            int segCount = colors.Count;
            for (int i = 0; i < segCount; i++)
            {
                double t = (double)i / (segCount - 1);
                double y = yStart + barLength * t;

                // 四个顶点，形成薄矩形带
                legendMesh.Vertices.Add(xStart,             y, zStart); // v0
                legendMesh.Vertices.Add(xStart + barWidth,  y, zStart); // v1

                var c = colors[i];
                // Each stop adds a left and a right vertex of the same colour, so stop i owns
                // vertices 2i and 2i+1, and the colours blend between stops across each quad.
                legendMesh.VertexColors.Add(c);
                legendMesh.VertexColors.Add(c);
            }

            // 连接面：每相邻两条段之间生成矩形面
            for (int i = 0; i < segCount - 1; i++)
            {
                // For stops i and i+1 the quad runs 2i, 2i+1, 2i+3, 2i+2 around the band; for
                // example i = 1 gives 2, 3, 5, 4.
                int baseIndex = i * 2;
                // quad: (i*2, i*2+1, (i+1)*2+1, (i+1)*2)
                legendMesh.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 3, baseIndex + 2);
            }

            // 将 legendMesh 添加到文档
            doc.Objects.AddMesh(legendMesh);

            // 添加文字标注（使用模型尺度减小文字高度）
            double textHeight = barWidth * 0.05; // 根据缩放调整
            // Labels are 5% of the bar width high, for example 0.5 for a 10-unit bar; the bar
            // width's floor of 1.0 keeps this positive.
            if (textHeight <= 0) textHeight = 1.0;

            for (int i = 0; i < segCount; i++)
            {
                double t = (double)i / (segCount - 1);
                // Each label is a linear step between minVal and maxVal at the same t as its
                // colour stop; a minimum of 0 and a maximum of 40 with 5 colours gives 0.0°,
                // 10.0°, 20.0°, 30.0° and 40.0°.
                double val = minVal + range * t;
                double y = yStart + barLength * t;
                // Formatted to one decimal with the current culture's decimal separator, followed
                // by a degree sign.
                string txt = val.ToString("0.0") + "°";

                // 文本位置放在色条右侧稍外
                Point3d textPt = new Point3d(xStart + barWidth * 1.2, y, zStart);

                // Each label starts 0.2 bar widths past the bar's right edge, at the stop's Y and
                // on the bar's bottom Z.
                var text3d = new Text3d(txt,Plane.WorldXY,textHeight);
                text3d.TextPlane = new Plane(textPt, Vector3d.XAxis, Vector3d.YAxis);
                // Left alignment puts the label's start at textPt, and middle vertical alignment
                // centres it on the stop's Y.
                text3d.HorizontalAlignment = TextHorizontalAlignment.Left;
                text3d.VerticalAlignment = TextVerticalAlignment.Middle;
                doc.Objects.AddText(text3d);
            }
        }

        /// <summary>
        /// These statics keep the meter-based precision and the ramp index between runs of this
        /// command; they are separate from the aspect command's fields of the same names.
        /// </summary>
        public static double lastMeshPrecision = 1.0;
        public static int lastColoIndex = 0;
    }
}
