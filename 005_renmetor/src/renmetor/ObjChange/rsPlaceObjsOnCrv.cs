/*
 * Asks in turn for objects to place, target curves, reference points and optional breps. For each
 * reference point lying within 10 times the absolute tolerance of a curve, it picks one of the
 * objects at random and maps that object's bottom-centre base plane onto a plane at the point.
 * Without breps, the plane comes from the curve tangent flattened to world XY. With breps, it is
 * built from the tangent and a brep normal. A point near several curves gets one placement per
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor.ObjChange
{
    /// <summary>
    /// Scatters the picked objects onto curves: each reference point that lies on a curve receives
    /// a transformed copy of one randomly chosen object (TransformWithHistory); the picked objects stay.
    /// </summary>
    public class rsPlaceObjsOnCrv : Command
    {
        /// <summary>
        /// One shared generator for all runs.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Opens the help page in the default browser and writes the error to the command line if
        /// that fails.
        /// </summary>
        protected override void OnHelp()
        {
            // 直接使用预定义的帮助页面链接
            string helpUrl = "https://help.example/detail/84";

            // 使用浏览器打开链接
            OpenUrl(helpUrl);
        }

        // 添加打开URL的方法
        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell pick the browser for the URL.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 如果无法打开浏览器，至少在命令行输出帮助信息
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }


        public rsPlaceObjsOnCrv()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsPlaceObjsOnCrv Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "rsPlaceObjsOnCrv"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double tol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double atol = Rhino.RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            string strScriptCommandResult, chooseObjsOnCrvPrompt, selectTargetCrvsPrompt, selectRefPtsPrompt, selectRefPlanePrompt;

            // Get the current UI language
            var languageSettings = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            if (new System.Globalization.CultureInfo(languageSettings).TwoLetterISOLanguageName == "zh")
            {
                strScriptCommandResult = "本命令将会放置物体到曲线上";
                chooseObjsOnCrvPrompt = "选择物件进行放置：";
                selectTargetCrvsPrompt = "请选择目标曲线";
                selectRefPtsPrompt = "请选择参照点";
                selectRefPlanePrompt = "请选择参照面（不需要就跳过）";
            }
            else
            {
                strScriptCommandResult = "This command will  sprinker mutiple objects on crv";
                chooseObjsOnCrvPrompt = "Selecting Objects to place：";
                selectTargetCrvsPrompt = "Please select target crvs";
                selectRefPtsPrompt = "Please select reference pts";
                selectRefPlanePrompt = "Please select a reference plane (skip if not needed)";
            }

            RhinoApp.WriteLine(strScriptCommandResult, EnglishName);

            List<ObjRef> objsOnCrv = new List<ObjRef>();

            //获得需要放到曲线上的物体选择
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(chooseObjsOnCrvPrompt);
                go.DisablePreSelect();
                // At least one object and no upper limit.
                go.GetMultiple(1, 0);
                if (go.Result() != Rhino.Input.GetResult.Object)
                    return Rhino.Commands.Result.Failure;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    objsOnCrv.Add(go.Object(i));
                }
            }
            List<Point3d> ptsOrigin = new List<Point3d>();
            for (int j = 0; j < objsOnCrv.Count; j++)
            {
                // Computes one base point per picked object at the same index as objsOnCrv, so a
                // single random index selects both the object and its base point.
                BoundingBox bbox = objsOnCrv[j].Object().Geometry.GetBoundingBox(true);
                Point3d bboxCenter = bbox.Center;

                // The box centre is moved down along world Z by half the length of edge 9; for a
                // box from z 0 to 4 whose edge 9 is vertical, the point ends at z 0.
                Line bboxHeightLine = bbox.GetEdges()[9];
                bboxCenter.Transform(Transform.Translation(Vector3d.ZAxis * bboxHeightLine.Length * -0.5));

                ptsOrigin.Add(bboxCenter);
            }

            //获得放置曲线选择
            GetObject gc = new GetObject();
            gc.SetCommandPrompt(selectTargetCrvsPrompt);
            gc.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            gc.GroupSelect = true;
            gc.EnableClearObjectsOnEntry(true);
            gc.DisablePreSelect();
            gc.GetMultiple(1, 0);

            // Anything but success, such as Esc, cancels the command.
            if (gc.CommandResult() != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Cancel;

            List<Curve> allPlaceCurves = new List<Curve>();
            foreach (var crv in gc.Objects())
            {
                // Selections that yield no curve are skipped.
                if (crv.Curve() != null)
                {
                    allPlaceCurves.Add(crv.Curve());
                }
            }

            //获得放置参考选择
            GetObject s = new GetObject();
            s.SetCommandPrompt(selectRefPtsPrompt);
            s.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
            s.GroupSelect = true;
            gc.EnableClearObjectsOnEntry(true);
            s.GetMultiple(1, 0);

            List<Point3d> refPts = new List<Point3d>();
            if (s.CommandResult() != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Cancel;
            for (int j = 0; j < s.ObjectCount; j++)
            {
                refPts.Add(s.Object(j).Point().Location);
            }

            //获得参考面
            GetObject sPlane = new GetObject();
            sPlane.SetCommandPrompt(selectRefPlanePrompt);
            sPlane.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
            sPlane.GroupSelect = true;
            sPlane.AcceptNothing(true);
            gc.EnableClearObjectsOnEntry(true);
            sPlane.GetMultiple(1, 0);

            List<Brep> breps = new List<Brep>();
            // 直接获取GetObject对象，不转换为RhinoObject
            if (sPlane.CommandResult() == Rhino.Commands.Result.Cancel)
                return Rhino.Commands.Result.Cancel;

            for (int j = 0; j < sPlane.ObjectCount; j++)
            {
                if(sPlane.Object(j).Brep() != null)
                {
                    breps.Add(sPlane.Object(j).Brep());
                }
            }

            if (breps.Count == 0) // 如果没有必要就跳过参考面的选择
            {
                foreach (var pt in refPts)
                {
                    foreach (var crv in allPlaceCurves)
                    {
                        // The match threshold is 10 times the absolute tolerance; a tolerance of
                        // 0.001 accepts points closer than 0.01.
                        double distance1 = GetDistanceFromPointToCurve(pt, crv);
                        if (distance1 < tol * 10)
                        {
                            // The plane sits at the closest curve point, with the flattened
                            // tangent and its horizontal normal as axes.
                            Plane transformPlane = GetPlaneAtCurvePoint(crv, pt);
                            transformPlane.Flip(); // 安装物体的参考面需要翻转180度
                            // Next has an exclusive upper bound, so every object index can be
                            // chosen.
                            int randomIndex = GenerateRandomInteger(0, objsOnCrv.Count);

                            // Maps the object's base plane (bottom centre, world Z up) onto the
                            // curve plane; the picked object stays, so a later pick of the same
                            // index places another copy from the same base point.
                            doc.Objects.TransformWithHistory(objsOnCrv[randomIndex], Transform.PlaneToPlane(
                                new Plane(ptsOrigin[randomIndex], Vector3d.ZAxis), transformPlane));
                        }
                    }
                }
            }
            else
            {
                foreach (var pt in refPts)
                {
                    foreach (var crv in allPlaceCurves)
                    {
                        double distance1 = GetDistanceFromPointToCurve(pt, crv);
                        if (distance1 < tol * 10)
                        {
                            // The normal returned by Rs_Functions.FindNormalAtClosestBrep becomes
                            // the plane's up direction after the flip.
                            Vector3d closestNormal = Rs_Functions.Rs_Functions.FindNormalAtClosestBrep(pt, breps);

                            // 第二步：获得当前点在曲线上的最近参数
                            double t = 0;
                            crv.ClosestPoint(pt, out t);
                            Point3d crvClosestPt = crv.PointAt(t);

                            // 第三步：约束到曲线的法向平面上（用叉积计算一下第三个轴向）
                            Vector3d closestTangent = crv.TangentAt(t);
                            // Unlike the first branch, this plane's origin is the reference point
                            // itself and not the closest curve point.
                            Vector3d closestYAxis = Vector3d.CrossProduct(closestTangent, closestNormal);
                            // For a tangent perpendicular to the normal, this plane's z-axis is
                            // the negated normal; the flip below swaps x and y and reverses z, so
                            // the object's world-Z axis ends up along the brep normal.
                            Plane transformPlane = new Plane(pt, closestTangent, closestYAxis);
                            transformPlane.Flip(); // 安装物体的参考面需要翻转180度
                            int randomIndex = GenerateRandomInteger(0, objsOnCrv.Count);

                            doc.Objects.TransformWithHistory(objsOnCrv[randomIndex], Transform.PlaneToPlane(
                                new Plane(ptsOrigin[randomIndex], Vector3d.ZAxis), transformPlane));
                        }
                    }
                }
            }
            return Rhino.Commands.Result.Success;
        }

        // 计算点到曲线的最近距离
        private double GetDistanceFromPointToCurve(Point3d point, Curve curve)
        {
            if (curve == null || !curve.IsValid)
            {
                // An invalid or null curve throws, which aborts the command mid-placement.
                throw new ArgumentNullException("曲线无效");
            }

            // 获取最近点参数
            double param;
            curve.ClosestPoint(point, out param); // 通过最近点获得参数

            // 计算点到曲线的距离
            return point.DistanceTo(curve.PointAt(param));
        }

        // 获得点在曲线上的平面
        private Plane GetPlaneAtCurvePoint(Curve curve, Point3d pt)
        {
            // 确保传入的曲线和参数有效
            if (curve == null || !curve.IsValid)
            {
                throw new ArgumentNullException("曲线无效。");
            }

            // 将点投影到曲线上的参数空间
            double param = 0;
            curve.ClosestPoint(pt, out param); // 通过最近点获得参数

            // 获取在参数点处的位置和切线向量
            Point3d pointOnCurve = curve.PointAt(param);
            Vector3d tangent = curve.TangentAt(param);

            // Flattening the tangent keeps the plane level: (0.707,0,0.707) becomes (0.707,0,0),
            // and crossing it with Z gives the normal (0,-0.707,0). Without the flip at the call
            // site, this plane's z would point down; after it, z points up, x is the normal and y
            // is the tangent.
            tangent.Transform(Transform.PlanarProjection(Plane.WorldXY));
            Vector3d normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);

            return new Plane(pointOnCurve, tangent, normal);
        }

        /// <summary>
        /// 生成一个在指定范围内的随机整数
        /// </summary>
        /// <param name="minValue">范围的最小值（包括最小值）。</param>
        /// <param name="maxValue">范围的最大值（不包括最大值）。</param>
        /// <returns>随机生成的整数</returns>
        public int GenerateRandomInteger(int minValue, int maxValue)
        {
            // The upper bound is exclusive: (0,3) returns 0, 1 or 2.
            return random.Next(minValue, maxValue);
        }


    }
}
