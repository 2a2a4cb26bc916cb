/*
 * Runs a planar lattice Boltzmann (D2Q9) wind simulation around the picked obstacles inside a
 * picked closed curve, then adds the result to the document as a vertex-colored mesh plus a
 * legend. RunCommand merges every picked Mesh, Brep or Extrusion into one obstacle mesh and reads
 * the wind direction from two clicked points. It then lays a grid 150 columns wide over the
 * curve's XY bounding box at the height of the curve's start point and marks each cell as solid or
 * fluid. Next it iterates stream-and-collide updates using the static ex/ey/w/opp tables and
 * Equilibrium. Finally it turns each fluid cell's distributions into a speed relative to the 0.10
 * inlet and colors the vertices with GetTurboColor, which GenerateLegendGeometry also uses so the
 * legend's colors follow the same mapping.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Threading.Tasks;

using System.Drawing;
namespace MyWindAnalysis
{
    /// <summary>
    /// Rhino command run by the name rsWindAnalysis; Instance holds the object from the latest
    /// constructor call.
    /// </summary>
    public class rsWindAnalysisCommand : Command
    {
        public rsWindAnalysisCommand()
        {
            Instance = this;
        }

        public static rsWindAnalysisCommand Instance { get; private set; }

        public override string EnglishName => "rsWindAnalysis";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // ==========================================
            // 1. 用户交互 (障碍物 -> 方向)
            // ==========================================
            var goObstacle = new GetObject();
            goObstacle.SetCommandPrompt("选择障碍物 (Mesh/Brep/Extrusion)");
            goObstacle.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Extrusion;
            // At least one object is required and there is no upper limit.
            goObstacle.GetMultiple(1, 0);
            if (goObstacle.CommandResult() != Result.Success) return goObstacle.CommandResult();

            Mesh obstacleMesh = new Mesh();
            // A coarse render mesh is enough here, because the mesh is only used for closest-point
            // and inside tests, not for display.
            MeshingParameters mps = MeshingParameters.FastRenderMesh;

            foreach (var objRef in goObstacle.Objects())
            {
                var geo = objRef.Geometry();
                Mesh tempMesh = new Mesh();

                // Each object is first gathered into tempMesh, so an object whose meshing yields
                // nothing is dropped by the check below instead of adding an empty or invalid
                // piece.
                if (geo is Mesh m) tempMesh.Append(m);
                else if (geo is Brep b)
                {
                    var meshes = Mesh.CreateFromBrep(b, mps);
                    if (meshes != null) foreach (var sub in meshes) tempMesh.Append(sub);
                }
                else if (geo is Extrusion e)
                {
                    var brep = e.ToBrep();
                    if (brep != null)
                    {
                        var meshes = Mesh.CreateFromBrep(brep, mps);
                        if (meshes != null) foreach (var sub in meshes) tempMesh.Append(sub);
                    }
                }
                if (tempMesh.IsValid && tempMesh.Vertices.Count > 0) obstacleMesh.Append(tempMesh);
            }
            // If no picked object produced a usable mesh, the command stops before asking for the
            // wind direction.
            if (obstacleMesh.Vertices.Count == 0) return Result.Failure;

            // Separately meshed Brep faces meet at duplicated vertices; welding them and
            // compacting gives one connected shell, which the inside test in the grid loop works
            // on.
            obstacleMesh.Vertices.CombineIdentical(true, true);
            obstacleMesh.Compact();

            var gpStart = new GetPoint();
            gpStart.SetCommandPrompt("点击起点 (风向)");
            gpStart.Get();
            if (gpStart.CommandResult() != Result.Success) return gpStart.CommandResult();
            Point3d p1 = gpStart.Point();

            var gpEnd = new GetPoint();
            gpEnd.SetCommandPrompt("点击终点 (风向)");
            gpEnd.SetBasePoint(p1, true);
            // Draws a rubber-band line from the first point, so the user sees the wind direction
            // while picking the second point.
            gpEnd.DrawLineFromPoint(p1, true);
            gpEnd.Get();
            if (gpEnd.CommandResult() != Result.Success) return gpEnd.CommandResult();
            Vector3d windVector = (gpEnd.Point() - p1);
            // Only the direction is used later; its Z part is ignored, because the solver works in
            // the XY plane.
            windVector.Unitize();

            // LBM 入口速度 (lattice unit, 必须很小)
            double u_inlet_x = windVector.X * 0.10;
            double u_inlet_y = windVector.Y * 0.10;

            // ==========================================
            // 2. 用户交互 (选择矩形边框)
            // ==========================================
            var goBoundary = new GetObject();
            goBoundary.SetCommandPrompt("选择矩形边框（闭合曲线/多段线）");
            goBoundary.GeometryFilter = ObjectType.Curve;
            // Without this, objects still selected from the obstacle pick could be taken as the
            // boundary, so the user must pick the curve afresh.
            goBoundary.DisablePreSelect();
            goBoundary.Get();
            if (goBoundary.CommandResult() != Result.Success) return goBoundary.CommandResult();

            var curveObj = goBoundary.Object(0).Curve();
            if (curveObj == null || !curveObj.IsClosed)
            {
                RhinoApp.WriteLine("请选择闭合曲线（矩形或闭合多段线）。");
                return Result.Failure;
            }

            // ============================================================
            // ★ 只提取曲线起点的 Z 轴高度
            // ============================================================
            double zHeight = curveObj.PointAtStart.Z; // 提取 Z 高度

            // ★ 使用 3D 包围盒，并强制投影到 XY 平面

            BoundingBox bbox = curveObj.GetBoundingBox(true);

            // ★ 无视曲线扫描方向，直接计算包围盒的绝对最小/最大值
            // 这样无论你是从上往下框选，还是从下往上框选，都能正确计算出长宽
            var x0 = System.Math.Min(bbox.Min.X, bbox.Max.X);
            var x1 = System.Math.Max(bbox.Min.X, bbox.Max.X);
            var ymin = System.Math.Min(bbox.Min.Y, bbox.Max.Y);
            var ymax = System.Math.Max(bbox.Min.Y, bbox.Max.Y);

            // 创建 XY 投影后的包围盒，Z 轴使用曲线高度
            var minPt = new Point3d(x0, ymin, zHeight);
            var maxPt = new Point3d(x1, ymax, zHeight);
            // The box is flat at zHeight, so the grid, result mesh and legend all lie in the
            // curve's plane.
            var bbox2d = new BoundingBox(minPt, maxPt);
            // ============================================================

            // 换算模拟网格 (使用投影后的 X 和 Y 长度)
            double w = x1 - x0;
            double h = ymax - ymin;

            // A curve drawn in a vertical plane, for example, has zero XY width or height and is
            // rejected here.
            if (w <= 0 || h <= 0)
            {
                RhinoApp.WriteLine("选取的曲线包围盒无效（宽度或高度为零）。");
                return Result.Failure;
            }

            // The column count is fixed and the cell size follows from the width; the row count is
            // rounded up. For example, w=300 and h=121 give step=2 and ny=ceil(60.5)=61, so the
            // grid can reach up to one step past the top edge.
            int nx = 150;
            double step = w / nx;
            if (step <= 0) return Result.Failure;
            int ny = (int)Math.Ceiling(h / step);
            if (ny < 1) ny = 1;

            // Both arrays are indexed [i, j], with i along X and j along Y.
            var obstacles = new bool[nx, ny];
            var gridPts = new Point3d[nx, ny];

            // ★ 关键步骤：鲁棒的障碍物判定 (防止漏气)
            Parallel.For(0, nx, i =>
            {
                for (int j = 0; j < ny; j++)
                {
                    // Samples are taken at cell centers; for example, i=0 gives x0 + 0.5*step.
                    double x = bbox2d.Min.X + (i + 0.5) * step;
                    double y = bbox2d.Min.Y + (j + 0.5) * step;
                    // ★ 网格点生成在由曲线确定的水平面 (zHeight) 上
                    Point3d pt = new Point3d(x, y, zHeight);
                    gridPts[i, j] = pt;

                    Point3d cp = obstacleMesh.ClosestPoint(pt);
                    // 距离阈值：如果距离小于 0.6 个格子宽，视为模型内部
                    if (pt.DistanceTo(cp) < step * 0.6 || obstacleMesh.IsPointInside(pt, doc.ModelAbsoluteTolerance, false)) obstacles[i, j] = true;
                }
            });

            // ==========================================
            // 3. LBM 求解器 (D2Q9)
            // ==========================================
            double[,,] f = new double[nx, ny, 9];
            double[,,] f_new = new double[nx, ny, 9];

            double rho_ref = 1.0;

            // 初始化 (均匀流)
            Parallel.For(0, nx, i =>
            {
                for (int j = 0; j < ny; j++)
                {
                    var feq = Equilibrium(rho_ref, u_inlet_x, u_inlet_y);
                    for (int q = 0; q < 9; q++) f[i, j, q] = feq[q];
                }
            });

            // ★ 迭代次数 (LBM 需要足够的 Lap 流经域)
            int iterations = 800;

            // ★ 弛豫因子：对于定常风场，omega = 1.8 ~ 1.9 是比较稳健的
            double omega = 1.8;

            RhinoApp.WriteLine("开始流体计算 (这可能需要几秒钟)...");

            for (int iter = 0; iter < iterations; iter++)
            {
                Parallel.For(0, nx, i =>
                {
                    for (int j = 0; j < ny; j++)
                    {
                        // Solid cells never write f_new, so after the first copy their entries
                        // stay zero. Nothing reads them, because both branches below check the
                        // source cell first and the output paints solids gray.
                        if (obstacles[i, j]) continue; // 跳过固体

                        for (int k = 0; k < 9; k++)
                        {
                            // The update pulls values: the population moving in direction k comes
                            // from the neighbor one step against k. For example, k=1 (ex=+1) takes
                            // its value from column i−1.
                            int i_src = i - ex[k];
                            int j_src = j - ey[k];

                            // 检查来源是否是固体或边界
                            if (i_src >= 0 && i_src < nx && j_src >= 0 && j_src < ny)
                            {
                                // The source is solid, so the value for direction k is this cell's
                                // own opposite population opp[k], relaxed toward this cell's
                                // equilibrium; for example, k=1 uses index 3, which moves in −x.
                                if (obstacles[i_src, j_src])
                                {
                                    // 反弹边界 (Bounce-Back)
                                    double rho_loc = 0, ux_loc = 0, uy_loc = 0;
                                    for (int m = 0; m < 9; m++) rho_loc += f[i, j, m];

                                    // 更新当前点速度 (用于反弹计算)
                                    for (int m = 0; m < 9; m++)
                                    {
                                        ux_loc += f[i, j, m] * ex[m];
                                        uy_loc += f[i, j, m] * ey[m];
                                    }
                                    ux_loc /= rho_loc; uy_loc /= rho_loc;

                                    // 反弹项：取反方向分布并做弛豫
                                    double f_bounce = f[i, j, opp[k]] * (1 - omega) + Equilibrium(rho_loc, ux_loc, uy_loc)[opp[k]] * omega;
                                    f_new[i, j, k] = f_bounce;
                                }
                                else
                                {
                                    // 流体介质
                                    double rho_loc = 0, ux_loc = 0, uy_loc = 0;
                                    // The density and velocity of the source cell are computed
                                    // here, once for each direction k that reads from it.
                                    for (int m = 0; m < 9; m++) rho_loc += f[i_src, j_src, m];
                                    ux_loc = 0; uy_loc = 0;
                                    for (int m = 0; m < 9; m++)
                                    {
                                        ux_loc += f[i_src, j_src, m] * ex[m];
                                        uy_loc += f[i_src, j_src, m] * ey[m];
                                    }
                                    ux_loc /= rho_loc; uy_loc /= rho_loc;

                                    // The source's population k is relaxed toward the source's
                                    // equilibrium and then moved into this cell, so collision and
                                    // streaming happen in one step.
                                    f_new[i, j, k] = f[i_src, j_src, k] * (1 - omega) + Equilibrium(rho_loc, ux_loc, uy_loc)[k] * omega;
                                }
                            }
                            else
                            {
                                // 边界处理 (WIND TUNNEL)
                                // 入口 (左边 i=0 等其他区域) 强制入流
                                var feq = Equilibrium(rho_ref, u_inlet_x, u_inlet_y);
                                f_new[i, j, k] = feq[k];
                                // 出口 (右边 i=nx-1) 简单的零梯度或强制出流 (这里用入流备选)
                            }
                        }
                    }
                });

                // Array.Copy treats both 3D arrays as flat sequences of nx*ny*9 elements, so f
                // takes the whole new state in one call.
                Array.Copy(f_new, f, f.Length);
            }

            // ==========================================
            // 4. 生成可视化网格
            // ==========================================
            Mesh resMesh = new Mesh();

            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < ny; j++)
                {
                    Point3d pt = gridPts[i, j];
                    resMesh.Vertices.Add(pt);

                    // Each cell adds exactly one color, keeping VertexColors aligned index for
                    // index with Vertices.
                    if (obstacles[i, j])
                    {

                        resMesh.VertexColors.Add(System.Drawing.Color.Gray);
                    }
                    else
                    {
                        // 计算风速大小
                        double rho_loc = 0, mu_loc = 0, mv_loc = 0;
                        for (int k = 0; k < 9; k++)
                        {
                            rho_loc += f[i, j, k];
                            mu_loc += f[i, j, k] * ex[k];
                            mv_loc += f[i, j, k] * ey[k];
                        }

                        // 将格子内的总动量除以密度，得到真实的浮点速度
                        double su = rho_loc > 0 ? mu_loc / rho_loc : mu_loc;
                        double sv = rho_loc > 0 ? mv_loc / rho_loc : mv_loc;
                        double speed = Math.Sqrt(su * su + sv * sv);

                        // ★ 归一化参考速度 = 入口速度 (0.1)
                        double visualPct = speed / 0.10;

                        // 色阶：0(静止/尾流) --> 1.0(自由流) --> 1.4(逼近瓶颈加速)

                        resMesh.VertexColors.Add(GetTurboColor(visualPct));
                    }
                }
            }

            // Quads join neighboring cell centers, so the result mesh ends half a step inside the
            // bounding box on each side.
            for (int i = 0; i < nx - 1; i++)
            {
                for (int j = 0; j < ny - 1; j++)
                {
                    // For example, with ny=60 the cell at i=2, j=3 gives the quad 123, 124, 184,
                    // 183.
                    int i1 = i * ny + j;
                    int i2 = i * ny + (j + 1);
                    int i3 = (i + 1) * ny + (j + 1);
                    int i4 = (i + 1) * ny + j;
                    resMesh.Faces.AddFace(i1, i2, i3, i4);
                }
            }

            // Every run adds a new mesh and legend; objects from earlier runs are left as they
            // are.
            doc.Objects.AddMesh(resMesh);

            // 生成图例 (传入 zHeight 和 step)
            GenerateLegendGeometry(doc, bbox2d, zHeight, step); // 使用 XY 投影包围盒

            doc.Views.Redraw();

            RhinoApp.WriteLine("真实 CFD 计算完成。");
            return Result.Success;
        }

        // -----------------------------------------------------------
        // D2Q9 定义
        // -----------------------------------------------------------
        private static readonly int[] ex = { 0, 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] ey = { 0, 0, 1, 0, -1, 1, 1, -1, -1 };
        private static readonly double[] w = { 4.0 / 9.0, 1.0 / 9.0, 1.0 / 9.0, 1.0 / 9.0, 1.0 / 9.0, 1.0 / 36.0, 1.0 / 36.0, 1.0 / 36.0, 1.0 / 36.0 };
        private static readonly int[] opp = { 0, 3, 4, 1, 2, 7, 8, 5, 6 };

        /// <summary>
        /// This is the second-order equilibrium with lattice sound speed squared 1/3: the factors
        /// 3, 4.5 and 1.5 equal 1/cs², 1/(2cs⁴) and 1/(2cs²). At rest, feq is just rho times w. A
        /// new array is returned on every call.
        /// </summary>
        private static double[] Equilibrium(double rho, double u, double v)
        {
            double[] feq = new double[9];
            double uu = u * u + v * v;
            for (int i = 0; i < 9; i++)
            {
                double cdotu = ex[i] * u + ey[i] * v;
                feq[i] = w[i] * rho * (1.0 + 3.0 * cdotu + 4.5 * cdotu * cdotu - 1.5 * uu);
            }
            return feq;
        }

        // -----------------------------------------------------------
        // 4. 图例生成 - XY 平面实体填充
        // -----------------------------------------------------------
        private void GenerateLegendGeometry(RhinoDoc doc, BoundingBox bbox, double zHeight, double step)
        {
            // 图例位置：包围盒右侧
            double offset = (bbox.Max.X - bbox.Min.X) * 0.05;
            double legendWidth = (bbox.Max.X - bbox.Min.X) * 0.05;
            double legendHeight = (bbox.Max.Y - bbox.Min.Y) * 0.6; // 图例高度占曲线高度 60%

            Point3d startPt = new Point3d(bbox.Max.X + offset, bbox.Min.Y + (bbox.Max.Y - bbox.Min.Y) * 0.2, zHeight);

            // 1. 生成渐变色带 Mesh (垂直方向)
            Mesh legendMesh = new Mesh();

            // There are 51 rows of two vertices, covering values from 0 to 1.6 on the same scale
            // as GetTurboColor.
            int steps = 50;
            double segH = legendHeight / steps;

            double minV = 0.0;
            double maxV = 1.6;

            for (int i = 0; i <= steps; i++)
            {
                double pct = i / (double)steps;
                double val = minV + pct * (maxV - minV);

                double y = startPt.Y + i * segH;

                // 左右两个点坐标 (XY平面，Z固定)
                legendMesh.Vertices.Add(new Point3d(startPt.X, y, zHeight));
                legendMesh.Vertices.Add(new Point3d(startPt.X + legendWidth, y, zHeight));

                Color c = GetTurboColor(val);
                legendMesh.VertexColors.Add(c);
                legendMesh.VertexColors.Add(c);
            }

            // 构建面 (Strip)
            for (int i = 0; i < steps; i++)
            {
                int idx = i * 2;
                // 0:L_Start, 1:R_Start, 2:L_End, 3:R_End
                legendMesh.Faces.AddFace(idx, idx + 1, idx + 3, idx + 2);
            }

            doc.Objects.AddMesh(legendMesh);

            // 2. 添加文字标签
            double textSize = legendHeight * 0.05;
            var labels = new Dictionary<double, string>
            {
                { 0.0, "0.0 (Static)" },
                { 0.5, "0.5" },
                { 1.0, "1.0 (Inlet)" },
                { 1.4, "1.4+" }
            };

            foreach (var item in labels)
            {
                double val = item.Key;
                string txt = item.Value;

                // Labels use the same 0–1.6 scale as the bar; for example, 1.0 sits at 0.625 of
                // the height, and anything above 1.6 is held at the top.
                double pct = (val - minV) / (maxV - minV);
                if (pct > 1.0) pct = 1.0;

                double y = startPt.Y + (pct * legendHeight);

                // 文字平面：XY 平面，法向为 Z 轴
                Point3d textPt = new Point3d(startPt.X + legendWidth * 1.2, y - textSize * 0.5, zHeight);

                Text3d tObj = new Text3d(txt, Plane.WorldXY, textSize);
                // Replacing the plane moves the text origin to textPt and keeps it flat in world
                // XY.
                tObj.TextPlane = new Plane(textPt, Vector3d.ZAxis);
                doc.Objects.AddText(tObj);
            }

            // 3. 添加标题
            // 将标题位置移到色带正上方
            Point3d titlePt = new Point3d(startPt.X, startPt.Y + legendHeight + textSize, zHeight);
            Text3d tileObj = new Text3d("Relative Velocity", Plane.WorldXY, textSize * 1.2);
            tileObj.TextPlane = new Plane(titlePt, Vector3d.ZAxis);
            doc.Objects.AddText(tileObj);
        }

        // 将相对风速映射为颜色（蓝->青->绿->黄->红）
        private static System.Drawing.Color GetTurboColor(double v)
        {
            double r = 0;
            double g = 0;
            double b = 0;

            if (v < 0.5)
            {
                // Stage 1: 蓝色 -> 青色
                double t = v / 0.5;
                r = 0;
                g = (int)(t * 255);
                b = 255;
            }
            else if (v < 1.0)
            {
                // Stage 2: 青色 -> 绿色。到达入口速度 (1.0) 时是亮绿色！
                double t = (v - 0.5) / 0.5;
                r = 0;
                g = 255;
                b = (int)(255 * (1.0 - t));
            }
            else if (v < 1.4)
            {
                // Stage 3: 绿色 -> 黄色。瓶颈加速
                r = (int)(((v - 1.0) / 0.4) * 255);
                g = 255;
                b = 0;
            }
            else
            {
                // Stage 4: 黄色 -> 红色。极端涡区
                double t = (v - 1.4) / 0.4;
                // Values above 1.8 stay pure red; for example, v=2.0 gives t=1.5, which is clamped
                // to 1 and yields (255, 0, 0).
                if (t > 1f) t = 1f;
                r = 255;
                g = (int)(255 * (1.0 - t));
                b = 0;
            }

            return System.Drawing.Color.FromArgb((int)r, (int)g, (int)b);
        }
    }
}
