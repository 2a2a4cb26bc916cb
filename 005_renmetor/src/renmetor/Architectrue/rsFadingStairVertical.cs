/*
 * Registers a Rhino command that builds a fading stair between two picked curves by sinking each
 * curve toward the next, instead of sweeping a drop section. It takes exactly two curves, orders
 * them by midpoint height, asks for a step count that is kept in a static field, and fills the gap
 * with tween curves. For each neighbouring pair, it lowers the upper curve's control points by a
 * weight read from a fixed bump profile. It then sweeps a tread from the lower curve to that sunk
 * curve and lofts a riser between the upper curve and the sunk curve. All pieces are joined and
 * added to the active document.
 */
using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.UI;

namespace RenmeTor.Architectrue
{
    public class rsFadingStairVertical : Command
    {

        protected override void OnHelp()
        {
            string url = "https://help.example/detail/56";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the URL open in the default browser; any failure is printed
                // on the command line instead of propagating.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public rsFadingStairVertical()
        {
            Instance = this;
        }

        ///<summary>The one and only instance of this command</summary>
        public static rsFadingStairVertical Instance
        {
            get; private set;
        }


        ///<returns>The command name as it appears on the Rhino command line</returns>
        public override string EnglishName => "rsFadingStairVertical";
        /// <summary>
        /// Seeds the step-count prompt on the next run during the session.
        /// </summary>
        public static int lastStepCount = 12;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var isZh = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            String promptString0;
            String promptString1;
            String promptString2;
            if (isZh)
            {
                promptString0 = "选择曲线渐消楼梯基础线";
                promptString1 = "请输入楼梯踏步数";
                promptString2 = "踏步数不能小于1";
            }
            else
            {
                promptString0 = "Please select two base crvs to generate fading stair";
                promptString1 = "Please enter stair step number";
                promptString2 = "Step number must larger than 1";
            }
            List<Curve> crvList = new List<Curve>();
            var initialGetObject = new GetObject();
            initialGetObject.SetCommandPrompt(promptString0);
            initialGetObject.GroupSelect = true;
            initialGetObject.GeometryFilter = ObjectType.Curve;
            // Exactly two curves are required; a cancel or failure returns the getter's own
            // result.
            initialGetObject.GetMultiple(2, 2);
            if (initialGetObject.CommandResult() != Result.Success)
            {
                return initialGetObject.CommandResult();
            }
            foreach (var crv in initialGetObject.Objects())
            {
                crvList.Add(crv.Curve());
            }
            Curve crv0 = crvList[0];
            crv0.Domain = new Interval(0, 1);
            Curve crv1 = crvList[1];
            crv1.Domain = new Interval(0, 1);
            // Swaps the curves so that crv0 has the higher midpoint, with both domains reset to
            // 0..1.
            if (crv0.PointAt(0.5).Z < crv1.PointAt(0.5).Z)
            {
                crv0 = crvList[1];
                crv0.Domain = new Interval(0, 1);
                crv1 = crvList[0];
                crv1.Domain = new Interval(0, 1);
            }

            // getStepNum
            var stepCount = lastStepCount;
            // Accepts 1..999 and starts from the last used value.
            var getInt = RhinoGet.GetInteger(promptString1, false, ref stepCount, 1, 999);
            if (getInt != Result.Success)
            {
                return getInt;
            }
            if (stepCount < 1)
            {
                RhinoApp.WriteLine(promptString2);
            }
            lastStepCount = stepCount;
            List<Curve> crvsList = new List<Curve>();
            // With stepCount tween curves there are stepCount + 2 curves, giving stepCount + 1
            // neighbouring pairs.
            var middleCrvList = Curve.CreateTweenCurves(crv0, crv1, stepCount, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            crvsList.Add(crv0);
            crvsList.AddRange(middleCrvList);
            crvsList.Add(crv1);
            List<Brep> breps = new List<Brep>();
            List<Curve> sweepRailCrvsList = new List<Curve>();

            // Control points of a degree-3 profile over X 0..1. Y is 0 near both ends and 1
            // between X 0.35 and 0.55, so the profile acts as a weight that is zero at a curve's
            // ends and full near its middle.
            Point3d PtA1 = new Point3d(0, 0, 0);
            Point3d PtA2 = new Point3d(50e-3, 0, 0);
            Point3d PtA3 = new Point3d(100e-3, 0, 0);
            Point3d PtB1 = new Point3d(350e-3, 1, 0);
            Point3d PtB2 = new Point3d(450e-3, 1, 0);
            Point3d PtB3 = new Point3d(500e-3, 1, 0);
            Point3d PtB4 = new Point3d(550e-3, 1, 0);
            Point3d PtC1 = new Point3d(650e-3, 0, 0);
            Point3d PtC2 = new Point3d(900e-3, 0, 0);
            Point3d PtC3 = new Point3d(950e-3, 0, 0);
            Point3d PtC4 = new Point3d(1, 0, 0);
            Point3d[] PtList = { PtA1, PtA2, PtA3, PtB1, PtB2, PtB3, PtB4, PtC1, PtC2, PtC3, PtC4 };
            var depressTransformCrv = NurbsCurve.Create(false, 3, PtList);
            // A unit line on X with domain 0..1, so parameter t maps to the point (t, 0, 0).
            var lineReferenceCrv = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)).ToNurbsCurve();
            lineReferenceCrv.Domain = new Interval(0, 1);
            for (int j = 0; j < crvsList.Count - 1; j++)
            {
                Curve curveA = crvsList[j];
                Curve curveB = crvsList[j + 1];
                curveA.Domain = new Interval(0, 1);
                curveB.Domain = new Interval(0, 1);
                var PointMiddle = curveA.PointAtNormalizedLength(0.5);
                double t;
                curveB.ClosestPoint(PointMiddle, out t);
                Point3d curveBpoint = curveB.PointAt(t);
                // The step height: how far curveA's mid-length point sits above the closest point
                // on curveB.
                double distance = PointMiddle.Z - curveBpoint.Z;

                NurbsCurve crvAPlCrv = curveA.ToNurbsCurve();
                var crvAPlPtList = crvAPlCrv.Points;
                List<Point3d> PointsUndepressed = new List<Point3d>();
                int degree = curveA.Degree;
                // Each control point's closest parameter on curveA is used as X, and a 2-unit
                // probe along +Y finds the profile's Y there. The point is lowered by that weight
                // times distance; for example, distance 0.15 with weight 1 lowers it by 0.15, and
                // weight 0 leaves it in place. Each intersection event adds a point, so a probe
                // that misses the profile drops that control point.
                for (int m = 0; m < crvAPlPtList.Count; m++)
                {
                    var PointToDepress = crvAPlPtList[m].Location;
                    double t1;
                    curveA.ClosestPoint(PointToDepress, out t1);
                    Point3d crvYpoint = lineReferenceCrv.PointAt(t1);
                    Line probeLine = new Line(crvYpoint, Vector3d.YAxis * 2);
                    var events = Intersection.CurveCurve(probeLine.ToNurbsCurve(), depressTransformCrv, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                    foreach (var item in events)
                    {
                        Point3d point = item.PointA;
                        PointToDepress.Transform(Transform.Translation(point.Y * -Vector3d.ZAxis * distance));
                        PointsUndepressed.Add(PointToDepress);
                    }
                }
                // Rebuilt with curveA's degree from the moved points, giving a copy of curveA that
                // is sunk toward the next step's level near its middle.
                NurbsCurve crvAUEp = NurbsCurve.Create(false, degree, PointsUndepressed);
                Line connectingLine = new Line(curveA.PointAtStart, curveB.PointAtStart);
                // Tread: swept along curveB and the sunk curve, using the start-to-start line as
                // the cross section.
                var sweepBreps = new SweepTwoRail().PerformSweep(curveB, crvAUEp, connectingLine.ToNurbsCurve());
                breps.AddRange(sweepBreps);
                var loftCrvs = new List<Curve> { curveA, crvAUEp };
                // Riser: a straight loft between curveA and its sunk copy.
                breps.AddRange(Brep.CreateFromLoft(loftCrvs, Point3d.Unset, Point3d.Unset, LoftType.Straight, false));
            }

            // If joining yields nothing, the command fails and nothing is added to the document.
            var joinedBreps = Brep.JoinBreps(breps, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (joinedBreps == null || joinedBreps.Length == 0)
            {
                return Result.Failure;
            }
            foreach (var brep in joinedBreps)
            {
                RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
            }
            return Result.Success;
        }
    }
}
