/*
 * Traces where rain would run over a terrain. Each picked point is dropped onto the surface and
 * then moved a fixed number of downhill steps of fixed length, and the visited points are drawn as
 * a polyline. RunCommand collects the terrain (a mesh, or a Brep that is meshed first), the
 * points, the step length and the step count. It keeps the last precision and step length in
 * static fields between runs. ExtendLineThroughBox makes a vertical line long enough to cross the
 * whole terrain for the first hit. AlignPlaneToVector turns a tangent plane so its X axis points
 * uphill, and each step moves against that axis.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Generic;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using System.Diagnostics;

namespace RenmeTor.rsMesh
{
    public class rsRainFlowSimulation : Command
    {
        /// <summary>
        /// Help opens the documentation page through the shell. Any failure is caught and printed
        /// instead of thrown.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://www.docs.example/detail/36";
            OpenUrl(url);
        }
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
        public rsRainFlowSimulation()
        {
            Instance = this;
        }

        public static rsRainFlowSimulation Instance { get; private set; }

        public override string EnglishName => "rsRainFlowSimulation";

        /// <summary>
        /// lastMeshPrecision and lastMoveDis are kept in meters and converted into model units each
        /// run, so their defaults follow the document's units.
        /// </summary>
        public static double lastMeshPrecision = 1;
        public static double lastMoveDis = 1;
        public static double lastMoveStep = 50;


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double modelAbsoluteTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double modelAngleToleranceDegrees = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // Factor from meters to model units, e.g. 1000 in a millimetre model: a stored step of
            // 1 becomes a default of 1000, and an entry of 500 is stored back as 0.5.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            string strGetObject1;
            string strGetObject2;
            string strDistance;
            string strIterations;
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                strGetObject1 = "请选取要进行汇水分析的地形";
                strGetObject2 = "请选取要进行雨水模拟的点";
                strDistance = "请输入每步移动距离";
                strIterations = "请输入模拟步数";
            }
            else
            {
                strGetObject1 = "Please select the terrain to do rain flow simulation";
                strGetObject2 = "Please select Pts to do rain flow simulation";
                strDistance = "Please input distance for each distance";
                strIterations = "Please input move steps";
            }

            //select terrain
            Mesh mesh = null;
            Brep brep = null;

            //select the terrain
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(strGetObject1);
                go.DisablePreSelect();
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep;
                // Exactly one terrain object is taken.
                go.GetMultiple(1, 1);

                var rhObj = go.Object(0);
                if (rhObj != null)
                {
                    var selectedBrep = rhObj.Brep();
                    // A Brep pick fills brep and a mesh pick fills mesh. The Brep branch below
                    // replaces mesh with the meshed Brep.
                    if (selectedBrep != null) brep = selectedBrep;

                    var selectedMesh = rhObj.Mesh();
                    if (selectedMesh != null) mesh = selectedMesh;
                }

            }

            if (brep != null)
            {
                double meshPrecision = lastMeshPrecision * unitScale;
                string meshPrompt = culture.TwoLetterISOLanguageName == "zh"
                    ? "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）"
                    : "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";
                GetNumber meshPrecisionGn = new GetNumber();
                meshPrecisionGn.SetCommandPrompt(meshPrompt);
                meshPrecisionGn.SetDefaultNumber(meshPrecision);
                // The true flag makes the limit strict, so the value must be greater than 1e-12.
                meshPrecisionGn.SetLowerLimit(1e-12, true);
                var meshPrecisionResult = meshPrecisionGn.Get();
                if (meshPrecisionResult == GetResult.Cancel)
                    return Result.Cancel;
                if (meshPrecisionGn.CommandResult() != Result.Success)
                    return Result.Failure;

                meshPrecision = meshPrecisionGn.Number();
                // Stored back in meters as the next run's default.
                lastMeshPrecision = meshPrecision / unitScale;

                // All meshes from the Brep are joined into one, so terrain split over several faces
                // is analysed as a whole.
                var brepMesh = Mesh.CreateFromBrep(brep, new MeshingParameters(1, meshPrecision));
                // The entered precision goes to MeshingParameters as the minimum edge length, with
                // density 1. If meshing yields nothing, mesh stays null and the command fails just
                // below.
                if (brepMesh != null && brepMesh.Length > 0)
                {
                    mesh = new Mesh();
                    mesh.Append(brepMesh);
                }
            }

            if (mesh == null)
            {
                RhinoApp.WriteLine("No mesh to analyze.");
                return Result.Failure;
            }

            // NormalAt interpolates vertex normals at each step's mesh point, so they are computed
            // before tracing.
            mesh.Normals.ComputeNormals();

            // 2) 选择一个点
            List<Point3d> listP = new List<Point3d>();
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(strGetObject2);
                go.DisablePreSelect();
                go.GeometryFilter = ObjectType.Point;
                // At least one point, with no upper limit (0).
                go.GetMultiple(1, 0);

                foreach (var r in go.Objects())
                {
                    listP.Add(r.Point().Location);
                }

            }
            if (listP.Count==0) return Result.Failure;



            // The default step length is the stored meter value in model units; the entry must be
            // strictly above 1e-6.
            double dis = lastMoveDis * unitScale;
            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt(strDistance);
            gn.SetDefaultNumber(dis);
            gn.SetLowerLimit(1e-6, true);
            var r2 = gn.Get();
            if (r2 == GetResult.Cancel)
                return Result.Cancel;
            if (gn.CommandResult() != Result.Success)
                return Result.Failure;

            dis = gn.Number();
            lastMoveDis = dis / unitScale;


            // The step count starts at 50 each run; the entered value is written to lastMoveStep.
            int move = 50;
            GetInteger gi = new GetInteger();
            gi.SetCommandPrompt(strIterations);
            gi.SetDefaultInteger(move);
            gi.SetLowerLimit(1, true);
            var r3 = gi.Get();
            if (r3 == GetResult.Cancel)
                return Result.Cancel;
            if (gi.CommandResult() != Result.Success)
                return Result.Failure;

            move = gi.Number();
            lastMoveStep = move;



            // Each point gets its own trace and polyline. A point whose drop line misses the
            // terrain is skipped and gets no polyline.
            for (int i=0;i<listP.Count;i++)
            {
                Point3d p = listP[i];
                List<Point3d> rainFlow = new List<Point3d>();
                // 3) 先用“足够大的射线”做一次命中，拿到一个贴地初始点
                //    射线方向：沿 -Z（若你的地形主要沿Z起伏），也可换成当前平滑法线来更一般化
                BoundingBox localBBox = mesh.GetBoundingBox(false);
                Line line;
                // The drop line is one unit straight down from the point, stretched past both ends
                // of the terrain's box, so points above or below the surface still hit it.
                if (ExtendLineThroughBox(new Line(p,p-Vector3d.ZAxis), localBBox, out line))
                {
                    var hitI = Rhino.Geometry.Intersect.Intersection.MeshLine(mesh, line, out int[] faceIds);
                    if (hitI == null || hitI.Length == 0) continue;
                    // The first intersection in the returned array is the start of the trace.
                    var startHit = hitI.First();
                    Point3d startP = startHit;
                    // 4) 循环：每步把点沿坡面下坡方向移动 dis，然后重新贴回网格
                    for (int j = 0; j < move; j++)
                    {
                        // A search distance of double.MaxValue means a nearest point is found
                        // however far startP is. Each step turns the tangent plane so X follows
                        // world Z projected into it, moves dis along minus X (downhill), then
                        // snaps back to the surface.
                        var closestIndex= mesh.ClosestMeshPoint(startP, double.MaxValue);
                        // 4.1) 取最近网格点处的法线
                        Vector3d smoothN = mesh.NormalAt(closestIndex);


                        // 4.3) 沿切平面内的下坡方向移动
                        startP.Transform(Transform.Translation(-AlignPlaneToVector(new Plane(startP,smoothN),Vector3d.ZAxis).XAxis*dis));


                        // 4.4) 重新贴回网格（保证下一步法线/邻域计算正确）
                        startP = mesh.ClosestPoint(startP);

                        // Only positions after a step and snap are stored, so the start hit is not
                        // in the polyline and n steps give n points.
                        rainFlow.Add(startP);
                    }
                }
                // The polyline is added to the document, but no redraw is requested in this
                // command.
                var pl=doc.Objects.AddPolyline(rainFlow);
            }
            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Projects the eight box corners onto the unit direction, measured from line.From, to get
        /// the span [minD, maxD] the box covers. From is set at minD − 1 and To at line.To plus
        /// maxD + 1 along the direction. Example: From at z = 10, direction −Z, box from z = 0 to 5
        /// gives corner distances 5 and 10. From lands at z = 6 and, with a one-unit input line, To
        /// at z = −2, crossing the whole box.
        /// </summary>
        private static bool ExtendLineThroughBox(Rhino.Geometry.Line line, Rhino.Geometry.BoundingBox box, out Rhino.Geometry.Line outLine)
        {
            outLine = default;

            // 确保方向归一化
            if (line.Length < RhinoMath.SqrtEpsilon)
                return false;

            Rhino.Geometry.Vector3d dir = line.Direction;
            dir.Unitize();

            // 以线的起点为平面原点，dir 为法向
            Rhino.Geometry.Plane plane = new Rhino.Geometry.Plane(line.From, dir);

            // 取包围盒 8 个角点
            Rhino.Geometry.Point3d[] corners = box.GetCorners();

            // 计算每个角点到该平面的“有符号”投影距离
            // 注意：Plane.DistanceTo(Point3d) 返回的是带符号的距离（沿平面法向的投影）
            double minSigned = plane.DistanceTo(corners[0]);
            double maxSigned = minSigned;

            // Both extremes start at the first corner, so the else-if can skip the max test
            // whenever a new minimum is found.
            for (int i = 1; i < corners.Length; i++)
            {
                double dSigned = plane.DistanceTo(corners[i]);
                if (dSigned < minSigned) minSigned = dSigned;
                else if (dSigned > maxSigned) maxSigned = dSigned;
            }

            // 得到包围盒在 dir 方向上的覆盖区间 [minD, maxD]
            double minD = minSigned; // line.From 对应 0，后续就基于 line.From + dir * t
            double maxD = maxSigned;

            // 用 [minD, maxD] 确定沿 dir 的两端点位置，并各向外延长 1 个单位
            outLine.From = line.From + dir * (minD - 1);
            outLine.To = line.To + dir * (maxD + 1);
            return true;
        }

        /// <summary>
        /// ClosestParameter gives u = guide·X and v = guide·Y. Atan2(u, v) is π/2 minus the angle
        /// of (u, v) from X, so rotating by −Atan2 + π/2 puts X along the projected guide. Example:
        /// u = 0, v = 1 gives 0 and a quarter turn, moving X onto the old Y axis. A guide along the
        /// normal gives u = v = 0 and that same quarter turn.
        /// </summary>
        public static Plane AlignPlaneToVector(Plane p, Vector3d guideVector)
        {
            // Plane is a struct, so rotating this copy leaves the caller's plane unchanged.
            Plane plane = p;

            // 1. 求 guideVector 在局部平面上的投影参数 (U, V)
            double closestParameter_U, closestParameter_V;
            plane.ClosestParameter(plane.Origin + guideVector, out closestParameter_U, out closestParameter_V);

            // 2. 由投影参数计算角度
            double anglePX = Math.Atan2(closestParameter_U, closestParameter_V);

            // 3. 将 Plane 绕其原点、沿其法向旋转 (-angle + Pi/2)
            plane.Rotate(-anglePX + Math.PI / 2, plane.ZAxis, plane.Origin);

            return plane;
        }
    }
}
