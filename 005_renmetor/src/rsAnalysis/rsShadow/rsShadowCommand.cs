/*
 * Adds a Rhino command that draws the ground shadow outlines of selected buildings over part of
 * one day. It checks the document sun, merges the chosen Brep, mesh and SubD objects into one
 * mesh, and asks for a start and end hour. It then steps the sun through that range in 10-minute
 * increments; at each step GetMeshShadowCurves takes the mesh outline seen along the sun direction
 * and projects it onto the world XY plane. The sun's manual flag and time are saved first and
 * restored in a finally block, and the collected polylines are added to the document as curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry.Intersect;

namespace rsAnalysis.rsShadow
{
    public class rsShadowCommand : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.help-docs.example/detail/95";
            OpenUrl(url);
        }

        /// <summary>
        /// Passes the string to the operating system shell (UseShellExecute) so its default handler
        /// opens it; any exception from Process.Start is caught and its message is written to the
        /// command line instead of ending the command.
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
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        /// <summary>
        /// Stores the instance Rhino creates, so the static Instance property refers to it.
        /// </summary>
        public rsShadowCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsShadowCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "rsShadow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Prompt and message strings, filled below in Chinese when the Rhino interface
            // language code is "zh" and in English otherwise.
            string prefix, prefix0, prefix1, prefix2, prefix3, prefix4;

            // 【关键：获取当前 Rhino 的语言代码】
            var rhinoLanguage = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName;

            // 【关键：设置中文环境变量】
            if (rhinoLanguage == "zh")
            {
                prefix = "请选择建筑物进行阴影分析";
                prefix0 = "错误: 请先在渲染面板中开启太阳 (Sun)并关闭手动。";
                prefix1 = "请输入开始小时 (0-23)";
                prefix2 = "请输入结束小时 (0-23)";
                prefix3 = "正在计算阴影范围，请稍候...";
                prefix4 = "未生成任何阴影（可能是因为所选时间段太阳都在地平线以下）";
            }
            else
            {
                prefix = "Select objs to genarate shadow";
                prefix0 = "Error:Please enable sun and don't set it to mannul";
                prefix1 = "please set start time (0-23)";
                prefix2 = "please set end time (0-23)";
                prefix3 = "caculating shadow，please wait...";
                prefix4 = "No shadows were generated (perhaps because the sun was below the horizon during the selected time period)";
            }
            // 1. 检查光源
            var sun = doc.Lights.Sun;
            // The time steps below move the sun by date and time, so the command stops with Cancel
            // when the document sun is disabled.
            if (!sun.Enabled)
            {
                RhinoApp.WriteLine(prefix0);
                return Result.Cancel;
            }

            // 2. 选择对象
            var objs = new List<ObjRef>();
            using (var gs = new GetObject())
            {
                gs.SetCommandPrompt(prefix);
                // Only Breps, meshes and SubDs are accepted, and each is turned into mesh faces
                // below; GetMultiple(1, 0) asks for at least one object with no upper limit.
                gs.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
                gs.SubObjectSelect = false;
                gs.DisablePreSelect();
                gs.GroupSelect = true;
                gs.GetMultiple(1, 0);
                for (int i = 0; i < gs.ObjectCount; i++)
                {
                    objs.Add(gs.Object(i));
                }
            }

            // 3. 将 Brep 转换为 Mesh 以便进行高性能的线框计算
            Mesh combinedMesh = new Mesh();
            // Every selected object is merged into combinedMesh so one outline call per time step
            // covers all buildings: a Brep is meshed with default parameters, a mesh is appended
            // as it is, and anything else is converted from SubD to Brep and then meshed.
            foreach (var obj in objs)
            {
                // 尝试获取 Brep
                var brep = obj.Brep();
                // 获取 Mesh
                var mesh = obj.Mesh();
                var subd = obj.SubD();
                if (brep != null)
                {
                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    Mesh tempMesh = new Mesh();
                    for (int i = 0; i < meshes.Length; i++)
                    {
                        tempMesh.Append(meshes[i]);
                    }
                    combinedMesh.Append(tempMesh);
                }
                else if (mesh != null)
                {
                    combinedMesh.Append(mesh);
                }
                else
                {
                    var meshes = Mesh.CreateFromBrep(subd.ToBrep(), MeshingParameters.Default);
                    Mesh tempMesh = new Mesh();
                    for (int i = 0; i < meshes.Length; i++)
                    {
                        tempMesh.Append(meshes[i]);
                    }
                    combinedMesh.Append(tempMesh);
                }
            }

            // 4. 参数设置
            // 保存当前状态
            DateTime dt = sun.GetDateTime(DateTimeKind.Local);

            // 1. 询问开始时间
            int defaultStartHour = 8;
            int defaultEndHour = 17;
            int intervalMinutes = 10;
            // Hours are integers limited to 0-23 with defaults 8 and 17; the end prompt uses the
            // chosen start hour as a strict lower limit, so the end must be later than the start.
            var goStart = new GetInteger();
            goStart.SetCommandPrompt(prefix1);
            goStart.SetDefaultInteger(defaultStartHour);
            goStart.SetLowerLimit(0, false);  // 下限 0 点
            goStart.SetUpperLimit(23, false); // 上限 23 点

            var resStart = goStart.Get();
            if (resStart != GetResult.Option)
            {
                // 如果用户按 Esc，则退出
                if (goStart.Result() == GetResult.Cancel) return Result.Cancel;
                defaultStartHour = goStart.Number();
            }

            // 2. 询问结束时间
            var goEnd = new GetInteger();
            goEnd.SetCommandPrompt(prefix2);
            goEnd.SetDefaultInteger(defaultEndHour);
            goEnd.SetLowerLimit(defaultStartHour, true); // 下限设为刚才输入的开始时间
            goEnd.SetUpperLimit(23, false);               // 上限设为一天结束

            var resEnd = goEnd.Get();
            if (resEnd != GetResult.Option)
            {
                if (goEnd.Result() == GetResult.Cancel) return Result.Cancel;
                defaultEndHour = goEnd.Number();
            }
            RhinoApp.WriteLine(prefix3);

            // 记录当前状态，以便计算完后恢复
            bool originalManual = sun.ManualControlOn;
            DateTime originalTime = sun.GetDateTime(DateTimeKind.Local);

            // 结果容器
            var shadowCurves = new List<Curve>();

            try
            {
                // 关闭手动控制，使太阳位置由日期时间决定
                sun.ManualControlOn = false;

                // 当天的开始时间
                DateTime startTime = new DateTime(dt.Year, dt.Month, dt.Day, defaultStartHour, 0, 0);

                // 当天的结束时间
                DateTime endTime = new DateTime(dt.Year, dt.Month, dt.Day, defaultEndHour, 0, 0);

                // 将时间转换为总分钟数
                double startTotalMin = startTime.Hour * 60 + startTime.Minute + startTime.Second / 60.0;
                double endTotalMin = endTime.Hour * 60 + endTime.Minute + endTime.Second / 60.0;

                // 循环：按 intervalMinutes 递增分钟
                for (double currentMin = startTotalMin; currentMin <= endTotalMin; currentMin += intervalMinutes)
                {
                    // Splits the minute count back into hour, minute and second, e.g. 490 becomes
                    // 8:10:00.
                    int min = (int)currentMin;
                    // 使用取模运算(%)提取“秒”，再乘以 60 得到最终的整数秒
                    int sec = (int)((currentMin % 1) * 60);

                    // 使用确切的年、月、日以及计算出的新时/分/秒
                    global::System.DateTime t = new global::System.DateTime(dt.Year, dt.Month, dt.Day, min / 60, min % 60, sec);

                    // With manual control off, setting the time moves the sun. A sun above the
                    // horizon yields a light direction with negative Z, so steps with Z at or
                    // above -0.001 are skipped.
                    sun.SetDateTime(t, DateTimeKind.Local);

                    // 获取太阳方向向量
                    Vector3d sunVector = sun.Light.Direction;

                    // 过滤掉太阳在地平线以下的情况
                    if (sunVector.Z >= -0.001) continue;

                    // 计算投影轮廓
                    // 传入世界坐标的地平面 (Plane.WorldXY)
                    Curve[] curves = GetMeshShadowCurves(combinedMesh, sunVector, Plane.WorldXY).ToArray();

                    // Each step's outlines are appended separately, so the result is a set of
                    // overlapping curves, one group per time step, not a merged region.
                    if (curves != null)
                        shadowCurves.AddRange(curves);
                }
            }
            finally
            {
                // 恢复 Rhino 原始状态
                sun.SetDateTime(originalTime, DateTimeKind.Local);
                // Runs even if an exception occurs during stepping, so the document sun is never
                // left at the last sampled time.
                sun.ManualControlOn = originalManual;
            }


            // 6. 添加到文档
            if (shadowCurves.Count == 0)
            {
                // No curves means every step was skipped or produced no outline; the command still
                // reports Success.
                RhinoApp.WriteLine(prefix4);
                return Result.Success;
            }

            foreach (var res in shadowCurves)
            {
                doc.Objects.AddCurve(res);
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Returns an empty list when the mesh is null or the direction or plane is invalid.
        /// GetOutlines with a plane whose normal is the light direction gives the mesh silhouette
        /// as polylines. Each vertex is then moved along the light direction onto receiverPlane,
        /// which turns the silhouette into the shadow outline.
        /// </summary>
        public static List<Curve> GetMeshShadowCurves(Mesh mesh, Vector3d lightDir, Plane receiverPlane)
        {
            var result = new System.Collections.Generic.List<Curve>();
            if (mesh == null || !lightDir.IsValid || !receiverPlane.IsValid) return result;

            // 1. 利用网格自带的算法计算沿光线方向的轮廓
            var plane = new Rhino.Geometry.Plane(receiverPlane.Origin, lightDir);
            Polyline[] silhouettes = mesh.GetOutlines(plane);

            if (silhouettes == null || silhouettes.Length == 0) return result;

            // 2. 将每个轮廓线点投射到地面
            foreach (var pl in silhouettes)
            {
                // Works on a copy, so the outline array from GetOutlines is left unchanged.
                var projectedPl = new Polyline(pl);
                for (int i = 0; i < projectedPl.Count; i++)
                {
                    // 射线法：计算点沿光线方向与平面的交点
                    var ray = new Line(projectedPl[i], lightDir);
                    double t;
                    // LinePlane treats the line as infinite, so t may be negative or greater than
                    // 1 and still give the ground point; if there is no intersection, for example
                    // a line parallel to the plane, the vertex keeps its position.
                    if (Rhino.Geometry.Intersect.Intersection.LinePlane(ray, receiverPlane, out t))
                    {
                        projectedPl[i] = ray.PointAt(t);
                    }
                }
                // Polylines that are invalid after projection are dropped instead of being
                // returned.
                if (projectedPl.IsValid) result.Add(new PolylineCurve(projectedPl));
            }

            return result;
        }

        /// <summary>
        /// Builds a filled planar surface from a curve. The curve is duplicated, an open polyline
        /// is closed by appending its first point, and a curve that is neither closed nor a
        /// polyline is skipped. Each resulting planar Brep is added with a black object color at
        /// alpha 128 and the optional name.
        /// </summary>
        private static void CreateSemiTransparentFill(RhinoDoc doc, Curve crv, string name = null)
        {
            if (doc == null || crv == null) return;

            // 构建闭合曲线（如果需要）
            var curveToUse = crv.DuplicateCurve();
            if (!curveToUse.IsClosed)
            {
                // 尝试作为多段线闭合
                if (curveToUse.TryGetPolyline(out var pl))
                {
                    if (!pl.IsClosed && pl.Count > 0)
                        pl.Add(pl[0]);
                    curveToUse = new PolylineCurve(pl);
                }
                else
                {
                    // 无法保证闭合则跳过
                    return;
                }
            }

            // 通过 Brep.CreatePlanarBreps 创建面
            var breps = Brep.CreatePlanarBreps(curveToUse);
            if (breps == null || breps.Length == 0) return;

            // 简单半透明灰
            var fillColor = System.Drawing.Color.FromArgb(128, 0, 0, 0);

            foreach (var b in breps)
            {
                var attr = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = fillColor
                };
                if (!string.IsNullOrEmpty(name)) attr.Name = name;
                doc.Objects.AddBrep(b, attr);
            }
        }
    }
}
