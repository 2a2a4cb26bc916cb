/*
 * Colours a terrain by the horizontal direction its surface faces. RunCommand lets the user pick a
 * mesh or brep while switching among four colour ramps, and meshes a brep into one joined mesh
 * using a remembered precision. ComputeSlopAspect then turns each vertex normal into a value in
 * [-1, 1], which Rs_Functions.ShadeMeshByVaule uses with the ramp to build a coloured mesh that is
 * added to the document. The chosen ramp and the meshing precision are kept in static fields, so
 * they carry over to the next run in the same session; the precision is stored in meters and
 * converted to and from model units on each run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;

namespace RenmeTor.rsMesh
{
    public class rsSlopAspectAnalysis : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.terrain-tools.example/detail/34";
            OpenUrl(url);
        }
        /// <summary>
        /// Opens the help address through the shell; a failure is only printed, so the help request
        /// never aborts the command.
        /// </summary>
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
        public rsSlopAspectAnalysis()
        {
            Instance = this;
        }

        public static rsSlopAspectAnalysis Instance { get; private set; }

        public override string EnglishName => "rsSlopAspectAnalysis";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //记录下来现在的模型单位，公差，精度，这些都是视角角度相关的，需要统一为和默认视角一致
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // Number of model units per meter, for example 1000 in a millimeter model, used to
            // convert the stored precision between meters and model units.
            double scaleFactor = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            string message_getObject;
            string option_GradientColor;
            string GC_option1;
            string GC_option2;
            string GC_option3;
            string GC_option4;
            CultureInfo Language = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (Language.TwoLetterISOLanguageName == "zh")
            {
                message_getObject = "请选取要进行坡面分析的地形";
                option_GradientColor = "渐变颜色";
                GC_option1 = "红黄绿";
                GC_option2 = "绿色渐变";
                GC_option3 = "橙黄蓝渐变";
                GC_option4 = "灰度渐变";
            }
            else
            {
                message_getObject = "Please select the terrain to do slope aspect anaysis";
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
                // Objects selected before the command starts are ignored, so the prompt with the
                // ramp list is shown before any pick.
                go.DisablePreSelect();
                go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh;  //允许选择 Mesh或Brep类型
                string[] colorOptions = { GC_option1, GC_option2, GC_option3, GC_option4 };
                // The list opens on the ramp from the previous run; indexes 0 to 3 follow the
                // order of colorOptions.
                go.AddOptionList(option_GradientColor, colorOptions, colorOptionIndex);
                GetResult result;
                //这个循环允许用户拾取物体之前切换颜色设置
                while (true)
                {
                    // Clicking the list option returns Option, which records the new ramp and
                    // prompts again; picking an object, cancelling or any other result leaves the
                    // loop.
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
                // A cancelled pick also ends here and is reported as Failure, not Cancel.
                if (result != GetResult.Object)
                    return Result.Failure;

                // Only the first picked object is used; if it yields a brep, the brep branch below
                // overwrites targetMesh whenever meshing succeeds.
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
                // The first ramp has three stops in the order green, yellow, red; the others have
                // five.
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
                // Five greys from black to white in steps of 64, ending at 255.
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
                // The stored meter value times scaleFactor gives the default in model units, for
                // example 1.0 m shows as 1000 in a millimeter model.
                double userPrecision = lastMeshPrecision * scaleFactor;

                // 弹出数值输入框，默认值为上一次的精度（单位需与模型单位匹配，如果需要可改）
                string prompt = Language.TwoLetterISOLanguageName == "zh" ?
                   "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）" :
                   "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";

                var gn = new GetNumber();
                gn.SetCommandPrompt(prompt);
                gn.SetDefaultNumber(userPrecision);
                // 可设最小值/范围，这里设最小边长为模型容差或1e-12以免为0
                gn.SetLowerLimit(1e-12, true);
                if (gn.Get() == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                // Any non-successful result other than a cancel ends the command with Failure.
                if (gn.CommandResult() != Result.Success)
                    return Result.Failure;

                // 更新记录（保存到 lastMeshPrecision）
                userPrecision = gn.Number();
                // Stored back in meters, for example 500 typed in a millimeter model is kept as
                // 0.5, so a later run in a meter model offers 0.5.
                lastMeshPrecision = userPrecision / scaleFactor;

                // All meshes from the brep are joined into one mesh and analysed.
                var brepMeshes = Mesh.CreateFromBrep(targetBrep, new MeshingParameters(1.0, userPrecision));
                // Meshing uses density 1.0 with userPrecision as the minimum edge length; if
                // nothing comes back, targetMesh keeps whatever the pick gave, possibly null.
                if (brepMeshes != null && brepMeshes.Length > 0)
                {
                    targetMesh = new Mesh();
                    targetMesh.Append(brepMeshes);
                }
            }

            // Reached when the pick produced no mesh and brep meshing produced none either.
            if (targetMesh == null)
            {
                RhinoApp.WriteLine("No mesh to analyze.");
                return Result.Failure;
            }

            //计算法向
            targetMesh.Normals.ComputeNormals();

            //  4. 计算每个顶点的法向夹角并着色
            List<double> concaveValues;
            // ComputeSlopAspect reads Normals[i] per vertex; the ComputeNormals call above makes
            // the counts match, so its own recompute check is skipped.
            ComputeSlopAspect(targetMesh, out concaveValues);

            // The returned mesh, not targetMesh, is added; a null return adds nothing and the
            // command still reports success.
            var resultMesh = Rs_Functions.Rs_Functions.ShadeMeshByVaule(targetMesh, concaveValues, gradientColors);
            if (resultMesh != null)
            {
                doc.Objects.AddMesh(resultMesh);
                doc.Views.Redraw();
            }
            return Result.Success;
        }


        /// <summary>
        /// Kept in meters so the value keeps the same physical size whatever the model units of the
        /// next run.
        /// </summary>
        public static double lastMeshPrecision = 1.0; // 以米为单位（默认1.0米）
        public static int lastColoIndex = 0;   //颜色默认索引为第一个
        /// <summary>
        /// 计算网格顶点的坡面角度（0-360度标准化）
        /// </summary>
        /// <param name="mesh">输入网格</param>
        /// <param name="concaveValues">输出标准化坡面角度列表 [-1, 1]</param>
        public static void ComputeSlopAspect(Mesh mesh, out List<double> concaveValues)
        {
            
            // One value per vertex in vertex order, so output index i belongs to vertex i.
            concaveValues = new List<double>(mesh.Vertices.Count);

            // 确保法向量已计算
            if (mesh.Normals.Count != mesh.Vertices.Count)
            {
                // Recomputed only when the counts differ, so normals a caller already prepared are
                // kept.
                mesh.Normals.ComputeNormals();
            }

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // 获取顶点法向量（单位向量）
                Vector3f normal = mesh.Normals[i];

                // 1. 构建水平方向基向量 u, v
                Vector3d globalRef = new Vector3d(1, 0, 0);
                // When the normal lies close to the X axis, its cross product with X would be near
                // zero, so Y is used as the reference instead.
                if (Math.Abs(normal.X) > 0.9)
                {
                    globalRef = new Vector3d(0, 1, 0);
                }


                Vector3d u = Vector3d.CrossProduct(normal, globalRef);
                u.Unitize();

                Vector3d v = Vector3d.CrossProduct(normal, u); 
                v.Unitize();

                // 2. 投影到水平坐标系
                // p_horizontal = normal - (normal·u)u - (normal·v)v
                Vector3d normaltemp = new Vector3d(normal.X, normal.Y, normal.Z);
                // u and v are both built perpendicular to the normal, so both dot products are
                // zero up to rounding and p_horizontal ends up as the unit normal; the angle below
                // therefore depends only on the normal's X and Y.
                Vector3d p_horizontal = normaltemp - (Vector3d.Multiply(normaltemp, u) * u) - (Vector3d.Multiply(normaltemp, v) * v);
                p_horizontal.Unitize();

                // 3. 计算角度值（弧度）
                double v_component = p_horizontal.Y;
                double u_component = p_horizontal.X;
                // Atan2 measures the direction of the normal's X and Y parts counterclockwise from
                // +X; a normal pointing straight up has X and Y of zero and gives 0.
                double angle = Math.Atan2(v_component, u_component);

                // 4. 标准化到 [0, 360] 度范围
                double aspect = angle * 180.0 / Math.PI;
                // Atan2 returns -180° to 180°, so negative results are shifted up, for example
                // -90° becomes 270°.
                if (aspect < 0)
                {
                    aspect += 360;
                }

                // 5. 映射到 [0, 1] 范围

                double normalizedConcave;
                // Folds the circle so directions mirrored across the X axis share a value: 0°
                // gives 0, 90° and 270° give 0.5, and 180° gives 1. After doubling and subtracting
                // one, a normal leaning to +X, and also a flat area, gives -1, leaning to -X gives
                // 1, and leaning to +Y or -Y gives 0.
                if (aspect <= 180)
                {
                    normalizedConcave = aspect / 180.0;
                }
                else
                {
                    normalizedConcave = (360 - aspect) / 180.0;
                }


                // 6. 映射到 [-1, 1] 区间
                concaveValues.Add(normalizedConcave * 2 - 1);
            }
        }
    }
}
