/*
 * Registers a Rhino command that builds a stair surface between two picked curves, with steps that
 * fade out along the curves. RunCommand asks for exactly two curves, a step-count option and a
 * Left/Middle/Right position list, and keeps both choices in static fields for the next run. It
 * orders the two curves, fills the gap with tween curves, and for each neighbouring pair sweeps a
 * surface along the pair using three cross sections. One of those sections drops from one curve's
 * height to the next curve's height. The pieces are joined within model tolerance and added to the
 * active document, and OnHelp opens a help page.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.UI;

namespace RenmeTor.Architectrue
{
    public class rsFadingStair : Command
    {

        protected override void OnHelp()
        {
            string url = "https://help.example/detail/57";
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

        public rsFadingStair()
        {
            // Rhino creates the command object, and the constructor stores it so Instance returns
            // it.
            Instance = this;
        }

        ///<summary>The one and only instance of this command</summary>
        public static rsFadingStair Instance
        {
            get; private set;
        }


        ///<returns>The command name as it appears on the Rhino command line</returns>
        public override string EnglishName => "rsFadingStair";

        /// <summary>
        /// These are kept for the session: the step count and the position index (0 Left, 1 Middle,
        /// 2 Right) seed the options of the next run.
        /// </summary>
        public static int lastStepCount = 12;
        public static int lastListIndex = 0;


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Chinese prompts are used when Rhino's interface language has ISO code zh, and
            // English prompts otherwise.
            var isZh = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            String promptString0;
            String promptString1;
            String promptString2;
            String promptString3;
            String promptString4;
            String promptString5;

            if (isZh)
            {
                promptString0 = "选择曲线渐消楼梯基础线";
                promptString1 = "楼梯踏步数";
                promptString2 = "左";
                promptString3 = "中";
                promptString4 = "右";
                promptString5 = "渐变位置";
            }
            else
            {
                promptString0 = "Please select two base crvs to generate fading stair";
                promptString1 = "StepNum";
                promptString2 = "Left";
                promptString3 = "Middle";
                promptString4 = "Right";
                promptString5 = "Position";
            }
            List<ObjRef> crvsRefs = new List<ObjRef>();

            int stepCount = lastStepCount;
            int listIndex = lastListIndex;
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(promptString0);
                go.GeometryFilter = ObjectType.Curve;
                // The step count is bounded to 3..9999, and its value is read back from optStepNum
                // after selection ends.
                OptionInteger optStepNum = new OptionInteger(stepCount, 3, 9999);
                var listValues = new[] { promptString2, promptString3, promptString4 };
                go.AddOptionInteger(promptString1, ref optStepNum);
                // The option index is kept so that an Option result can be told apart as the
                // position list or the step count.
                int listOption = go.AddOptionList(promptString5, listValues, listIndex);
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                go.EnableClearObjectsOnEntry(false);  // 关闭在提示开始时Rhino自动清除任意原先预选的物体
                go.EnableUnselectObjectsOnExit(false);// 禁止第一个实例退出时有反选物体的行为
                go.DeselectAllBeforePostSelect = false;// 后期不必反选任何物体，因为之前已经设置 go.EnableClearObjectsOnEntry(false) && go.EnableUnselectObjectsOnExit(false),所以此处设置可加快选择效率
                bool bHavePreselectedObjects = false;
                while (true)
                {
                    // Exactly two curves are required; choosing an option returns Option, and the
                    // loop asks again.
                    GetResult rc = go.GetMultiple(2, 2);
                    if (rc == GetResult.Option)
                    {
                        // Preselection is turned off so that the repeated GetMultiple waits for
                        // interactive picks.
                        go.EnablePreSelect(false, true);
                        if (go.OptionIndex() == listOption)
                        {
                            listIndex = go.Option().CurrentListOptionIndex;
                        }
                        continue;
                    }
                    else if (rc != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        crvsRefs.Add(go.Object(i));
                    }
                    // When the two curves came from a preselection, the loop runs once more with
                    // preselection off, so the user can still pick curves or set options. Refs
                    // from both passes are added to crvsRefs.
                    if (go.ObjectsWerePreselected)
                    {
                        bHavePreselectedObjects = true;
                        go.EnablePreSelect(false, true);
                        continue;
                    }
                    break;
                }

                // 如果输入结果不成功，那么先关闭预选开关然后返回命令运行结果
                if (go.CommandResult() != Result.Success)
                {
                    go.EnablePreSelect(false, true);
                    return go.CommandResult();
                }

                // 处理 预选物体 情形下的界面灰显
                if (bHavePreselectedObjects)
                {
                    // Clears the selection highlight left on every gathered object, then redraws.
                    for (int i = 0; i < crvsRefs.Count; i++)
                    {
                        RhinoObject rhinoObject = crvsRefs[i].Object();
                        if (rhinoObject != null)
                            rhinoObject.Select(false);
                    }

                    doc.Views.Redraw();
                    // Only the last two refs are kept, which are the pair from the final pass. For
                    // example, 2 preselected plus 2 picked gives 4 refs, and the first 2 are
                    // dropped.
                    crvsRefs.RemoveRange(0, crvsRefs.Count - 2);
                }

                // Stores the final choices so the next run starts from them.
                stepCount = optStepNum.CurrentValue;
                lastStepCount = stepCount;
                lastListIndex = listIndex;
            }

            List<Curve> crvList = new List<Curve>();
            foreach (var crvref in crvsRefs)
            {
                crvList.Add(crvref.Curve());
            }
            Curve crv0 = crvList[0];
            // Domains are reset to 0..1 so that PointAt(0.5) and the later fixed parameters such
            // as 0.8 are fractions of parameter space.
            crv0.Domain = new Interval(0, 1);
            Curve crv1 = crvList[1];
            crv1.Domain = new Interval(0, 1);
            // Swaps the curves so that crv0 is the curve whose midpoint is not ordered before
            // crv1's midpoint by Point3d's less-than comparison.
            if (crv0.PointAt(0.5) < crv1.PointAt(0.5))
            {
                crv0 = crvList[1];
                crv0.Domain = new Interval(0, 1);
                crv1 = crvList[0];
                crv1.Domain = new Interval(0, 1);
            }

            List<Curve> crvsList = new List<Curve>();
            // Places stepCount tween curves between crv0 and crv1, giving stepCount + 2 curves and
            // stepCount + 1 strips. For example, 12 steps gives 14 curves and 13 strips.
            var middleCrvList = Curve.CreateTweenCurves(crv0, crv1, stepCount, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            crvsList.Add(crv0);
            crvsList.AddRange(middleCrvList);
            crvsList.Add(crv1);
            List<Brep> breps = new List<Brep>();
            List<Curve> sweepRailCrvsList = new List<Curve>();
            // Left: the drop section sits at the curves' start, with straight sections at
            // parameter 0.8 and at the end. The step height shows at the start and fades into a
            // straight blend toward the end.
            if (listIndex == 0)
            {
                for (int j = 0; j < crvsList.Count - 1; j++)
                {
                    Curve curveA = crvsList[j];
                    Curve curveB = crvsList[j + 1];
                    curveA.Domain = new Interval(0, 1);
                    curveB.Domain = new Interval(0, 1);
                    Line curveALine = new Line(curveA.PointAt(0.8), curveB.PointAt(0.8));
                    Line curveBLine = new Line(curveA.PointAtEnd, curveB.PointAtEnd);
                    // The drop profile starts at curveA's start point, runs level to above the
                    // closest point on curveB, then goes straight in Z to curveB.
                    Point3d ptADepressed = curveA.PointAtNormalizedLength(0);
                    double t;
                    curveB.ClosestPoint(ptADepressed, out t);
                    Point3d ptOverCurveB = curveB.PointAt(t);
                    Point3d ptOverCurveBMovedUpDownToCurveA = ptOverCurveB;
                    // Moves the point only in Z by the height difference, so the corner keeps
                    // curveB's X and Y but takes curveA's height.
                    ptOverCurveBMovedUpDownToCurveA.Transform(Transform.Translation(Vector3d.ZAxis * (ptADepressed.Z - ptOverCurveB.Z)));
                    Polyline connectiongLine = new Polyline(new List<Point3d>() { ptADepressed, ptOverCurveBMovedUpDownToCurveA, ptOverCurveB });
                    var sweepRailCrvs = new List<Curve>();
                    sweepRailCrvs.Add(connectiongLine.ToNurbsCurve());
                    sweepRailCrvs.Add(curveALine.ToNurbsCurve());
                    sweepRailCrvs.Add(curveBLine.ToNurbsCurve());
                    sweepRailCrvsList.AddRange(sweepRailCrvs);
                    // Sections are passed in start-to-end order along the rails: the drop, then
                    // the 0.8 line, then the end line.
                    var sweepOneRailBrep = (new SweepTwoRail().PerformSweep(curveA, curveB, sweepRailCrvs));
                    breps.AddRange(sweepOneRailBrep);
                }
                // If joining returns null, the unjoined strips are added as they are.
                foreach (var brep in Brep.JoinBreps(breps, tol) ?? breps.ToArray())
                    RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
            }

            // Middle: straight sections at both ends and the drop at curveA's mid-length, so the
            // step shows in the middle and fades toward both ends.
            if (listIndex == 1)
            {
                for (int j = 0; j < crvsList.Count - 1; j++)
                {
                    Curve curveA = crvsList[j];
                    Curve curveB = crvsList[j + 1];
                    curveA.Domain = new Interval(0, 1);
                    curveB.Domain = new Interval(0, 1);
                    Line curveALine = new Line(curveA.PointAtStart, curveB.PointAtStart);
                    Line curveBLine = new Line(curveA.PointAtEnd, curveB.PointAtEnd);
                    Point3d ptADepressed = curveA.PointAtNormalizedLength(0.5);
                    double t;
                    curveB.ClosestPoint(ptADepressed, out t);
                    Point3d ptOverCurveB = curveB.PointAt(t);
                    Point3d ptOverCurveBMovedUpDownToCurveA = ptOverCurveB;
                    ptOverCurveBMovedUpDownToCurveA.Transform(Transform.Translation(Vector3d.ZAxis * (ptADepressed.Z - ptOverCurveB.Z)));
                    Polyline connectiongLine = new Polyline(new List<Point3d>() { ptADepressed, ptOverCurveBMovedUpDownToCurveA, ptOverCurveB });
                    var sweepRailCrvs = new List<Curve>();
                    // The drop section is placed second, between the start and end lines, to match
                    // its mid-length position.
                    sweepRailCrvs.Add(curveALine.ToNurbsCurve());
                    sweepRailCrvs.Add(connectiongLine.ToNurbsCurve());
                    sweepRailCrvs.Add(curveBLine.ToNurbsCurve());
                    var sweepOneRailBrep = (new SweepTwoRail().PerformSweep(curveA, curveB, sweepRailCrvs));
                    breps.AddRange(sweepOneRailBrep);
                }
                foreach (var brep in Brep.JoinBreps(breps, tol) ?? breps.ToArray())
                    RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
            }

            // Right: a straight section at the start, a second one near parameter 0.2, and the
            // drop at curveA's end point, so the step shows at the end. On curveA the 0.2
            // parameter is scaled by SysKernel.GeomoetryScale.
            if (listIndex == 2)
            {
                for (int j = 0; j < crvsList.Count - 1; j++)
                {
                    Curve curveA = crvsList[j];
                    Curve curveB = crvsList[j + 1];
                    curveA.Domain = new Interval(0, 1);
                    curveB.Domain = new Interval(0, 1);
                    Line curveALine = new Line(curveA.PointAtStart, curveB.PointAtStart);
                    Line curveBLine = new Line(curveA.PointAt(0.2 * SysKernel.GeomoetryScale), curveB.PointAt(0.2));
                    Point3d ptADepressed = curveA.PointAtNormalizedLength(1);
                    double t;
                    curveB.ClosestPoint(ptADepressed, out t);
                    Point3d ptOverCurveB = curveB.PointAt(t);
                    Point3d ptOverCurveBMovedUpDownToCurveA = ptOverCurveB;
                    ptOverCurveBMovedUpDownToCurveA.Transform(Transform.Translation(Vector3d.ZAxis * (ptADepressed.Z - ptOverCurveB.Z)));
                    Polyline connectiongLine = new Polyline(new List<Point3d>() { ptADepressed, ptOverCurveBMovedUpDownToCurveA, ptOverCurveB });
                    var sweepRailCrvs = new List<Curve>();
                    sweepRailCrvs.Add(curveALine.ToNurbsCurve());
                    sweepRailCrvs.Add(curveBLine.ToNurbsCurve());
                    sweepRailCrvs.Add(connectiongLine.ToNurbsCurve());
                    sweepRailCrvsList.AddRange(sweepRailCrvs);
                    var sweepOneRailBrep = (new SweepTwoRail().PerformSweep(curveA, curveB, sweepRailCrvs));
                    breps.AddRange(sweepOneRailBrep);
                }
                foreach (var brep in Brep.JoinBreps(breps, tol) ?? breps.ToArray())
                    RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
            }

            return Result.Success;
        }
    }
}
