/*
 * Adds a Rhino command that scores sunlight hours at a set of test points against selected
 * obstacle buildings. Sun directions are precomputed once for January 20 of the current year at a
 * fixed latitude, longitude and UTC+8. Each point then casts a ray along every direction against
 * one combined obstacle mesh, in parallel across points, and adds half an hour for each ray that
 * hits nothing. The results are drawn as a vertex-colored quad mesh, built by grouping the points
 * into rows and columns, plus a colored text label at each point, all on one analysis layer.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;
using System;
using System.Linq;

namespace rsAnalysis.rsSunlightAnalysisByGrid
{
    public class rsSunlightAnalysisCommand : Rhino.Commands.Command
    {
        public rsSunlightAnalysisCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsSunlightAnalysisCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "rsSunlightAnalysisByGrid";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 参数配置
            // ---------------------------
            double latitude = 39.9;      // 北京
            double longitude = 116.4;    // 北京
            int timeZone = 8;            // 东八区

            // 计算时间段：大寒日 1月20日 08:00 - 16:00
            DateTime currentYear = DateTime.Now;
            // Only the year comes from the clock; the month and day are fixed.
            DateTime targetDate = new DateTime(currentYear.Year, 1, 20);
            int startHour = 8;
            int endHour = 16;
            // With 08:00 to 16:00 at 30 minutes and the end excluded this gives 16 samples, and each
            // unblocked sample adds 0.5 h, so a never-shaded point scores 8 h.
            int intervalMinutes = 30;
            // ---------------------------

            // 1. 获取遮挡物
            var goObs = new GetObject();
            goObs.SetCommandPrompt("请选取遮挡物(建筑)");
            goObs.GeometryFilter = ObjectType.Brep | ObjectType.Mesh;
            goObs.EnablePreSelect(true, true);
            goObs.GetMultiple(1, 0);
            // Obstacles may be preselected; if selection does not succeed, for example on Esc, the
            // getter's result is returned as the command result.
            if (goObs.CommandResult() != Result.Success) return goObs.CommandResult();

            // 2. 获取分析场地
            var goGround = new GetObject();
            goGround.SetCommandPrompt("请选取地面上的测试点阵");
            goGround.GeometryFilter = ObjectType.Point;
            // Preselection is disabled for the test points, so they are always picked after the
            // prompt.
            goGround.EnablePreSelect(false, true);
            goGround.GetMultiple(1, 0);
            if (goGround.CommandResult() != Result.Success) return goGround.CommandResult();

            RhinoApp.WriteLine("正在准备几何体...");

            // 准备几何体数据
            Mesh obstacles = new Mesh();
            // Meshes are appended as they are and Breps are meshed with FastRenderMesh settings;
            // other geometry is skipped. All obstacles end up in one mesh so each ray needs a
            // single intersection call.
            foreach (var objRef in goObs.Objects())
            {
                var geom = objRef.Geometry();
                if (geom is Mesh m)
                    obstacles.Append(m);
                else if (geom is Brep brep)
                {
                    // 转换为网格用于射线检测
                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    foreach (var sub in meshes) obstacles.Append(sub);
                }
            }

            // 准备测试点
            List<Point3d> testPoints = new List<Point3d>();
            foreach (var objRef in goGround.Objects())
            {
                // Only point objects add a location; a point's position in testPoints is the index
                // its score gets in results.
                if (objRef.Point() != null)
                    testPoints.Add(objRef.Point().Location);
            }

            // 2. 预计算太阳方向
            List<Vector3d> sunVectors = new List<Vector3d>();
            DateTime startTime = targetDate.AddHours(startHour);
            DateTime endTime = targetDate.AddHours(endHour);

            RhinoApp.WriteLine($"计算日期: {targetDate.ToShortDateString()}, 时间: {startHour}:00 - {endHour}:00");

            // The loop condition is exclusive, so the end hour itself is not sampled.
            for (DateTime t = startTime; t < endTime; t = t.AddMinutes(intervalMinutes))
            {
                // A separate Sun is set up for each time step with the fixed site and daylight
                // saving off, so the document sun is neither read nor changed. Its vector is
                // reversed before it becomes the ray direction from each test point.
                var sun = new Sun();
                sun.Enabled = true;
                sun.TimeZone = timeZone;
                sun.Latitude = latitude;
                sun.Longitude = longitude;
                sun.DaylightSavingOn = false;
                sun.SetDateTime(t, DateTimeKind.Local);
                Vector3d vec = sun.Vector;
                vec.Reverse();
                sunVectors.Add(vec);
            }

            // 3. 开始高性能计算
            double[] results = new double[testPoints.Count];
            // Hours credited per unobstructed sample, 0.5 for a 30-minute step.
            double hoursPerStep = intervalMinutes / 60.0;

            RhinoApp.WriteLine($"开始计算... (点数: {testPoints.Count}, 时间采样: {sunVectors.Count}次)");

            // 使用 Parallel.For 加速运算
            object progressLock = new object();
            int completed = 0;

            // Each iteration reads the shared obstacle mesh and direction list and writes only its
            // own results slot; the completed counter and the prompt update are the only shared
            // writes, and they happen under progressLock.
            System.Threading.Tasks.Parallel.For(0, testPoints.Count, i =>
            {
                Point3d pt = testPoints[i];
                double totalSunHours = 0;

                foreach (var vec in sunVectors)
                {
                    Ray3d ray = new Ray3d(pt, vec);
                    double t = Intersection.MeshRay(obstacles, ray);

                    // t < 0 未被遮挡
                    if (t < 0)
                    {
                        totalSunHours += hoursPerStep;
                    }
                }

                // A point on which every ray is blocked scores 0.
                results[i] = totalSunHours;

                // 简单进度显示（线程安全）
                lock (progressLock)
                {
                    completed++;
                    // The prompt is refreshed every 100 finished points, e.g. at 100 and 200 for
                    // 250 points.
                    if (completed % 100 == 0)
                        RhinoApp.SetCommandPrompt($"计算中... {completed}/{testPoints.Count}");
                }
            });

            RhinoApp.WriteLine("计算完成，正在生成结果并构建着色网格...");

            // 4. 绘制与输出（网格着色 + 数值文本）
            // 创建图层
            string layerName = "分析结果_大寒日";
            // Reuses an existing layer with this name or creates a red one; its index is used for
            // the mesh and for every label.
            int layerIndex = doc.Layers.Find(layerName, true);
            if (layerIndex < 0)
            {
                Layer newLayer = new Layer { Name = layerName, Color = System.Drawing.Color.Red };
                layerIndex = doc.Layers.Add(newLayer);
            }

            // 暂停视图重绘
            doc.Views.RedrawEnabled = false;

            // 基于点阵构建带顶点颜色的网格
            Mesh colorMesh = BuildShadedMeshFromPointGrid(
                testPoints,
                results,
                GetColorGradient);
            // BuildShadedMeshFromPointGrid returns null when fewer than two rows or columns form
            // or no quad is complete; in that case only the labels are added.
            if (colorMesh != null && colorMesh.Faces.Count > 0)
            {
                var attributes = new ObjectAttributes();
                attributes.LayerIndex = layerIndex;
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                doc.Objects.AddMesh(colorMesh, attributes);
            }

            // 估算点阵平均间距，用于设置文字高度
            double avgSpacing = 0;
            // Average nearest-neighbour spacing: each point's closest other point is found by
            // scanning all points (n² distance checks), coincident points at distance 0 are left
            // out, and 1.0 is used when no distance qualifies. For a 2-unit grid this gives 2, so
            // the labels are 0.8 high.
            if (testPoints.Count > 1)
            {
                double sumMinDist = 0;
                int cnt = 0;
                for (int i = 0; i < testPoints.Count; i++)
                {
                    double minDist = double.MaxValue;
                    for (int j = 0; j < testPoints.Count; j++)
                    {
                        if (i == j) continue;
                        double d = testPoints[i].DistanceTo(testPoints[j]);
                        if (d < minDist) minDist = d;
                    }
                    if (minDist < double.MaxValue && minDist > 0.0)
                    {
                        sumMinDist += minDist;
                        cnt++;
                    }
                }
                avgSpacing = cnt > 0 ? (sumMinDist / cnt) : 1.0;
            }
            if (avgSpacing <= 0) avgSpacing = 1.0;

            // 文字高度：约为点间距的 0.4 倍，并做一个安全下限
            double textHeight = Math.Max(avgSpacing * 0.4, 0.01);

            // 在每个测试点位置绘制对应计算数值（避免小数位太长）
            for (int i = 0; i < testPoints.Count; i++)
            {
                double hours = results[i];                 // 当前点的日照时数
                Point3d label = testPoints[i];
                System.Drawing.Color textColor = GetColorGradient(hours);

                // Labels show one decimal, e.g. 6.5. Labels and mesh both use GetColorGradient, so
                // each label has the same color as the mesh vertex at its point.
                AddTextLabel(doc, label, hours.ToString("F1"), textHeight, textColor, layerIndex);
            }

            // Redraw was switched off while the mesh and labels were added; it is turned back on
            // before a single redraw.
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            RhinoApp.WriteLine("分析结束。");
            return Result.Success;
        }

        /// <summary>
        /// 根据规则点阵构造带顶点色的分析网格
        /// </summary>
        private Mesh BuildShadedMeshFromPointGrid(List<Point3d> pts, double[] values, Func<double, System.Drawing.Color> colorFunc)
        {
            // Returns null unless there is exactly one value per point.
            if (pts == null || pts.Count == 0) return null;
            if (values == null || values.Length != pts.Count) return null;

            // 先估算点阵间距
            int n = pts.Count;
            var minDists = new double[n];
            for (int i = 0; i < n; i++)
            {
                double minD = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    double d = pts[i].DistanceTo(pts[j]);
                    if (d < minD) minD = d;
                }
                minDists[i] = (minD == double.MaxValue) ? 0.0 : minD;
            }
            // The row tolerance is 0.6 times the average nearest-neighbour spacing, e.g. 1.2 for a
            // 2-unit grid; a single point gives no distance and falls back to 1.0 × 0.6.
            double avgSpacing = minDists.Where(x => x > 0).DefaultIfEmpty(1.0).Average() * 0.6;

            // 用 Y 分行，按 X 排序
            var indexed = pts
                .Select((p, idx) => new { p, idx })
                .OrderByDescending(a => a.p.Y)   // Y 从大到小
                .ToList();

            var rows = new List<List<(Point3d p, int idx)>>();
            // Points are visited from highest Y down. Each one joins the current row when its Y is
            // within the tolerance of that row's mean Y, and otherwise starts a new row, so rows
            // run from top to bottom.
            foreach (var ptIdx in indexed)
            {
                if (rows.Count == 0)
                {
                    rows.Add(new List<(Point3d, int)> { (ptIdx.p, ptIdx.idx) });
                }
                else
                {
                    var lastRow = rows.Last();
                    double meanY = lastRow.Average(t => t.Item1.Y);
                    if (Math.Abs(ptIdx.p.Y - meanY) <= avgSpacing)
                    {
                        lastRow.Add((ptIdx.p, ptIdx.idx));
                    }
                    else
                    {
                        rows.Add(new List<(Point3d, int)> { (ptIdx.p, ptIdx.idx) });
                    }
                }
            }

            // 每一行按 X 从小到大排序
            for (int i = 0; i < rows.Count; i++)
            {
                // After sorting by X, column c holds the c-th point from the left; a row with
                // fewer points leaves its rightmost columns empty.
                rows[i] = rows[i].OrderBy(a => a.Item1.X).ToList();
            }

            int rowsCount = rows.Count;
            // The grid width is the longest row, so shorter rows have empty cells on the right.
            int colsCount = rows.Max(r => r.Count);

            // 行内点数至少 2 个才能构面
            if (rowsCount < 2 || colsCount < 2) return null;

            // 建立从行列索引到原始值索引的映射
            var valueIndex = new Dictionary<(int r, int c), int>();
            // Maps each grid cell to the point's original index, which is also its index in
            // values.
            for (int r = 0; r < rowsCount; r++)
            {
                for (int c = 0; c < rows[r].Count; c++)
                {
                    valueIndex[(r, c)] = rows[r][c].Item2;
                }
            }

            var meshOut = new Mesh();

            // 构造顶点及顶点颜色
            int[,] vIndexMap = new int[rowsCount, colsCount]; // -1 表示缺点
            // Empty cells get -1 in vIndexMap. Each present point adds one vertex and one color in
            // the same order, which keeps vertex and color indices aligned.
            for (int r = 0; r < rowsCount; r++)
            {
                for (int c = 0; c < colsCount; c++)
                {
                    if (!valueIndex.TryGetValue((r, c), out int idx))
                    {
                        vIndexMap[r, c] = -1;
                        continue;
                    }

                    // 添加顶点
                    meshOut.Vertices.Add(pts[idx]);
                    var col = colorFunc(values[idx]);
                    meshOut.VertexColors.Add(col);
                    vIndexMap[r, c] = meshOut.Vertices.Count - 1;
                }
            }

            // 逐 2x2 形成一个方形分析网格，而不是全局 fan 方式
            for (int r = 0; r < rowsCount - 1; r++)
            {
                // Each quad uses the corners (r,c), (r,c+1), (r+1,c+1) and (r+1,c), with row r+1
                // below row r; a square with any empty corner gets no face.
                for (int c = 0; c < colsCount - 1; c++)
                {
                    int i0 = vIndexMap[r, c];
                    int i1 = vIndexMap[r, c + 1];
                    int i2 = vIndexMap[r + 1, c + 1];
                    int i3 = vIndexMap[r + 1, c];

                    // 必须四个点都存在，才添加一个四边形面
                    if (i0 < 0 || i1 < 0 || i2 < 0 || i3 < 0) continue;

                    meshOut.Faces.AddFace(i0, i1, i2, i3);
                }
            }

            if (meshOut.Faces.Count == 0) return null;

            // Compact drops vertices that no face uses, such as a point without a complete square
            // beside it.
            meshOut.Normals.ComputeNormals();
            meshOut.Compact();
            return meshOut;
        }

        /// <summary>
        /// 添加文本标签
        /// </summary>
        public void AddTextLabel(RhinoDoc doc, Point3d location, string text, double height, System.Drawing.Color color, int layerIndex)
        {
            // The label lies on a plane parallel to world XY, centred on the point. It uses Arial,
            // which FindOrCreate adds to the font table if it is not there, and takes its color
            // and layer from the object attributes.
            Plane plane = Plane.WorldXY;
            plane.Origin = location;

            var textEnt = new TextEntity()
            {
                Plane = plane,
                PlainText = text,
                TextHeight = height,
                Justification = TextJustification.MiddleCenter
            };

            // 设置字体
            int fontIndex = doc.Fonts.FindOrCreate("Arial", false, false);
            textEnt.FontIndex = fontIndex;

            var attr = new ObjectAttributes();
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.ObjectColor = color;
            attr.LayerIndex = layerIndex;

            doc.Objects.AddText(textEnt, attr);
        }

        /// <summary>
        /// Blue -> Yellow -> Red 三色梯度
        /// 规则为：
        ///   value &lt; 4 h   Blue → Yellow
        ///   value &gt;= 4 h  Yellow → Red
        /// （max 固定为 8h）
        /// </summary>
        public System.Drawing.Color GetColorGradient(double value)
        {
            // 阈值与颜色配置
            double minV = 0.0;
            // Blue to yellow covers 0-4 h and yellow to red covers 4-8 h; e.g. 2 h gives t = 0.5
            // between blue and yellow, and 6 h gives t = 0.5 between yellow and red.
            double thrV = 4.0;
            double maxV = 8.0;

            System.Drawing.Color lowC = System.Drawing.Color.Blue;
            System.Drawing.Color midC = System.Drawing.Color.Yellow;
            System.Drawing.Color highC = System.Drawing.Color.Red;

            // Values at or below 0 are blue and at or above 8 red, so the 8 h maximum of the
            // sampler shows as red.
            if (value <= minV)
                return lowC;
            if (value >= maxV)
                return highC;

            double t;
            if (value < thrV)
            {
                // Blue -> Yellow
                t = (value - minV) / (thrV - minV);
                return LerpColor(lowC, midC, t);
            }
            else
            {
                // Yellow -> Red
                t = (value - thrV) / (maxV - thrV);
                return LerpColor(midC, highC, t);
            }
        }

        /// <summary>
        /// Clamps t to 0..1 and interpolates each channel, truncating toward zero; yellow
        /// (255,255,0) to red (255,0,0) at t = 0.5 gives (255,127,0). The result is fully opaque.
        /// </summary>
        private System.Drawing.Color LerpColor(System.Drawing.Color c1, System.Drawing.Color c2, double t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            int r = (int)(c1.R + (c2.R - c1.R) * t);
            int g = (int)(c1.G + (c2.G - c1.G) * t);
            int b = (int)(c1.B + (c2.B - c1.B) * t);
            return System.Drawing.Color.FromArgb(r, g, b);
        }
    }
}
