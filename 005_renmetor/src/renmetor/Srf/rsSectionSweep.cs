/*
 * Sweeps one or more section curves along one or more rail curves, and lets the user mirror or
 * turn the section while watching a preview before baking. RunCommand gathers rails, sections, a
 * reference point and one of three modes, plus a reference brep for the third mode, and hands them
 * to SweepCalculator. The calculator builds one brep per rail and section pair.
 * SweepPreviewConduit draws those breps as orange wireframes from the calculator's own result
 * list, which each Calculate call clears and refills. Each Mirror or Rotate90 choice changes the
 * calculator's state and triggers a new Calculate; Enter adds the results to the document, any
 * other outcome cancels, and both turn the preview off.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace RenmeTor.Srf
{
    public class rsSectionSweep : Command
    {
        // 预览导管 (独立类定义在下方)

        #region 构造与基础属性

        public rsSectionSweep()
        {
            Instance = this;
        }

        public static rsSectionSweep Instance { get; private set; }

        public override string EnglishName => "rsSectionSweep";

        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/90";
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
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        #endregion

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The model's absolute tolerance is used for every sweep and loft below.
            double tol = doc.ModelAbsoluteTolerance;
            // This is the factor from metres to model units, for example 1000 when the model is in
            // millimetres; the AlignToBrep mode uses it to space sections by a fixed length in
            // metres.
            double unitVal = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            #region 语言

            // Prompts and option names are Chinese when the interface language code is zh and
            // English otherwise.
            bool isChinese = new CultureInfo(
                Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName == "zh";

            string tRail = isChinese ? "请选择轨迹线" : "Please select rail to sweep";
            string tSect = isChinese
                ? "请选择断面线"
                : "Please select section crv to sweep";
            string tRef = isChinese
                ? "请选择断面线参考点"
                : "Please select reference pt for section crv";
            string tMode = isChinese ? "请选择放样类型" : "Please select Sweep Type";
            string tErr = isChinese
                ? "请至少选择一条轨迹线和一条断面线"
                : "Please select at least one rail crv and one section crv";

            string oFree = isChinese ? "自由扭转" : "FreeForm";
            string oRoad = isChinese ? "Top走向" : "RoadLike";
            string oAlign = isChinese ? "对齐曲面" : "AlignToBrep";
            string tSel = isChinese
                ? "选取参考曲面"
                : "Please select brep to align";

            string oMirror = isChinese ? "镜像" : "Mirror";
            string oRot = isChinese ? "旋转90度" : "Rotate90";
            string tFinal = isChinese
                ? "按回车确定生成结果"
                : "Press Enter to Bake";

            #endregion

            // 1. 选择对象
            List<Curve> rails = new List<Curve>();
            GetObject goRail = new GetObject();
            goRail.SetCommandPrompt(tRail);
            // GroupSelect picks whole groups, and DisablePreSelect ignores objects selected before
            // the command, so rails and sections are picked afresh.
            goRail.GroupSelect = true;
            goRail.DisablePreSelect();
            goRail.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            goRail.GetMultiple(1, 0);
            if (goRail.CommandResult() != Rhino.Commands.Result.Success)
                return goRail.CommandResult();
            foreach (var oRef in goRail.Objects())
                rails.Add(oRef.Curve());

            List<Curve> sections = new List<Curve>();
            GetObject goSect = new GetObject();
            goSect.SetCommandPrompt(tSect);
            goSect.GroupSelect = true;
            goSect.DisablePreSelect();
            goSect.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            goSect.GetMultiple(1, 0);
            if (goSect.CommandResult() != Rhino.Commands.Result.Success)
                return goSect.CommandResult();
            foreach (var oRef in goSect.Objects())
                sections.Add(oRef.Curve());

            Point3d refPt;
            // The section is mapped onto the rail from world XY with this point as origin, so the
            // part of the section lying at this point ends up on the rail.
            Result r = RhinoGet.GetPoint(tRef, true, out refPt);
            if (r != Result.Success)
                return r;

            // This reports an empty rail or section list on the command line and fails before any
            // calculation.
            if (rails.Count == 0 || sections.Count == 0)
            {
                RhinoApp.WriteLine(tErr);
                return Result.Failure;
            }

            // 2. 选择模式
            GetString go = new GetString();
            go.SetCommandPrompt(tMode);
            go.AddOption(oFree);
            go.AddOption(oRoad);
            go.AddOption(oAlign);
            GetResult modeRes = go.Get();
            // Typed text that matches no option comes back as a string, so the prompt repeats
            // until an option is chosen or the prompt ends another way.
            while (modeRes == GetResult.String)
                modeRes = go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // Option indexes start at 1 in the order added, so 1 is FreeForm, 2 is RoadLike and 3
            // is AlignToBrep.
            int mode_idx = go.Option().Index;
            Brep refBrep = null;
            if (mode_idx == 3)
            {
                GetObject goRef = new GetObject();
                goRef.SetCommandPrompt(tSel);
                goRef.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
                goRef.DisablePreSelect();
                // AlignToBrep needs exactly one reference brep.
                goRef.GetMultiple(1, 1);
                if (goRef.CommandResult() != Result.Success)
                    return goRef.CommandResult();
                refBrep = goRef.Object(0).Brep();
            }

            // 3. 初始化计算逻辑
            SweepCalculator calculator = new SweepCalculator(
                rails,
                sections,
                refPt,
                mode_idx,
                refBrep,
                tol,
                unitVal
            );
            SweepPreviewConduit conduit = new SweepPreviewConduit();

            // 4. 初始计算
            calculator.Calculate();
            // GetResults returns the calculator's live list, so the conduit keeps drawing whatever
            // the next Calculate puts into it.
            conduit.PreviewBreps = calculator.GetResults();
            conduit.Enabled = true;
            doc.Views.Redraw();

            // 5. 交互循环
            GetOption go2 = new GetOption();
            go2.SetCommandPrompt(tFinal);
            go2.AcceptNothing(true);

            // The toggle starts off; Get updates its CurrentValue when the user clicks the Mirror
            // option.
            OptionToggle toggleFlip = new OptionToggle(
                false,
                isChinese ? "否" : "No",
                isChinese ? "是" : "Yes"
            );

            while (true)
            {
                // Options are cleared and added again on each pass so the Mirror toggle shows its
                // current value, and the indexes they return are compared below.
                go2.ClearCommandOptions();
                go2.AcceptNothing(true);

                int opIdFlip = go2.AddOptionToggle(oMirror, ref toggleFlip);
                int opIdRot = go2.AddOption(oRot);

                GetResult res = go2.Get();

                if (res == GetResult.Option)
                {
                    int selectedIdx = go2.OptionIndex();

                    if (selectedIdx == opIdFlip)
                    {
                        calculator.IsMirrored = toggleFlip.CurrentValue;
                    }
                    else if (selectedIdx == opIdRot)
                    {
                        // RotationCount cycles through 0, 1, 2 and 3: from 3 the next click gives
                        // 4, which wraps to 0 and prints 0 degrees.
                        calculator.RotationCount++;
                        if (calculator.RotationCount > 3)
                            calculator.RotationCount = 0;
                        RhinoApp.WriteLine(
                            isChinese
                                ? $"旋转: {calculator.RotationCount * 90}度"
                                : $"Rotation: {calculator.RotationCount * 90} deg"
                        );
                    }

                    // Any option change rebuilds every brep and redraws the preview.
                    calculator.Calculate();
                    conduit.PreviewBreps = calculator.GetResults();
                    doc.Views.Redraw();
                }
                else if (res == GetResult.Nothing)
                {
                    // Enter bakes the breps from the last calculation as they are, without
                    // recomputing them.
                    List<Brep> finalBreps = calculator.GetResults();
                    if (finalBreps != null && finalBreps.Count > 0)
                    {
                        foreach (var b in finalBreps)
                        {
                            doc.Objects.AddBrep(b);
                        }
                    }
                    else
                    {
                        RhinoApp.WriteLine(
                            isChinese
                                ? "未能生成有效曲面"
                                : "Failed to generate valid surfaces"
                        );
                    }
                    // The conduit has to be turned off before returning, or it would keep drawing
                    // the preview after the command ends.
                    conduit.Enabled = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                else
                {
                    // Escape or any other result turns the preview off and cancels without adding
                    // anything.
                    conduit.Enabled = false;
                    doc.Views.Redraw();
                    return Result.Cancel;
                }
            }
        }

        #region 预览导管类

        /// <summary>
        /// Draws the breps in PreviewBreps over the scene without adding them to the document.
        /// </summary>
        public class SweepPreviewConduit : DisplayConduit
        {
            public List<Brep> PreviewBreps { get; set; } = new List<Brep>();

            /// <summary>
            /// Adding each brep's box to the scene bounds keeps the preview from being clipped when
            /// it lies outside the document objects; GetBoundingBox(false) gives a quick box that
            /// may be looser than the exact one.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                if (PreviewBreps != null)
                {
                    foreach (var b in PreviewBreps)
                        e.IncludeBoundingBox(b.GetBoundingBox(false));
                }
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (PreviewBreps != null)
                {
                    System.Drawing.Color drawColor = System.Drawing.Color.DarkOrange;
                    foreach (var brep in PreviewBreps)
                    {
                        // Edges are drawn in dark orange at thickness 2, after the document
                        // objects.
                        e.Display.DrawBrepWires(brep, drawColor, 2);
                    }
                }
            }
        }

        #endregion

        #region 核心计算类

        /// <summary>
        /// Holds the inputs chosen at the start plus the mirror and rotation state, and rebuilds
        /// one brep per rail and section pair each time Calculate is called.
        /// </summary>
        public class SweepCalculator
        {
            // 输入
            private readonly List<Curve> _rails;
            private readonly List<Curve> _sections;
            private readonly Point3d _refPt;
            private readonly int _mode;
            private readonly Brep _refBrep;
            private readonly double _tol;
            private readonly double _unitValue;

            // 状态
            public bool IsMirrored { get; set; } = false;
            /// <summary>
            /// Number of quarter turns applied to each section about the reference point, kept
            /// between 0 and 3 by the command loop.
            /// </summary>
            public int RotationCount { get; set; } = 0;

            // 结果
            private List<Brep> _results = new List<Brep>();

            public SweepCalculator(
                List<Curve> rails,
                List<Curve> sections,
                Point3d refPt,
                int mode,
                Brep refBrep,
                double tol,
                double unitVal
            )
            {
                _rails = rails;
                _sections = sections;
                _refPt = refPt;
                _mode = mode;
                _refBrep = refBrep;
                _tol = tol;
                _unitValue = unitVal;
            }

            /// <summary>
            /// The same list instance is returned every time, so callers see later recalculations;
            /// a pair that fails adds nothing to it.
            /// </summary>
            public List<Brep> GetResults() => _results;

            public void Calculate()
            {
                // Clearing first keeps results from earlier option changes from piling up.
                _results.Clear();
                Plane wp = Plane.WorldXY;
                // The section's local frame is world XY moved to the reference point, and
                // rotation, mirroring and placement are all taken about it.
                wp.Origin = _refPt;

                foreach (Curve rail in _rails)
                {
                    // Each rail is duplicated and reparameterised to 0..1, so the fixed parameter
                    // 0.22 below is a fraction of the domain and the picked curve is left
                    // untouched.
                    Curve crv = rail.DuplicateCurve();
                    crv.Domain = new Interval(0, 1);
                    Plane startPlane;

                    // 开放曲线使用 t=0 获取轨迹起点的平面，闭合曲线使用 t=0.22 并移动接缝
                    if (!crv.IsClosed)
                        crv.PerpendicularFrameAt(0, out startPlane);
                    else
                    {
                        // For closed rails the seam is moved to the same parameter where the start
                        // frame is taken, so the sweep begins where the section is placed.
                        crv.PerpendicularFrameAt(0.22, out startPlane);
                        crv.ChangeClosedCurveSeam(0.22);
                    }

                    foreach (Curve section in _sections)
                    {
                        // Each section is duplicated so the transforms never alter the picked
                        // curve.
                        Curve pxCrv = section.DuplicateCurve();

                        // 变换剖面
                        if (RotationCount > 0)
                        {
                            // Each count adds a quarter turn about the world Z axis through the
                            // reference point; for example, 2 gives π radians.
                            double angle = (Math.PI / 2.0) * RotationCount;
                            pxCrv.Transform(
                                Transform.Rotation(angle, wp.ZAxis, wp.Origin)
                            );
                        }
                        if (IsMirrored)
                        {
                            // The mirror plane through the reference point is spanned by the world
                            // Y and Z axes, so the section is flipped along X after any rotation.
                            Plane mPlane = new Plane(
                                wp.Origin,
                                wp.YAxis,
                                wp.ZAxis
                            );
                            pxCrv.Transform(Transform.Mirror(mPlane));
                        }

                        // Maps the section from its world XY frame at the reference point onto the
                        // rail's start frame.
                        pxCrv.Transform(Transform.PlaneToPlane(wp, startPlane));

                        Brep brep_sweep = null;
                        try
                        {
                            // FreeForm makes a one-rail sweep that is closed when the rail is
                            // closed, keeping only the first returned brep.
                            if (_mode == 1)
                            {
                                bool closed = crv.IsClosed;
                                Brep[] breps = Brep.CreateFromSweep(
                                    crv,
                                    pxCrv,
                                    closed,
                                    _tol
                                );
                                if (breps != null && breps.Length > 0)
                                    brep_sweep = breps[0];
                            }
                            else if (_mode == 2)
                            {
                                // RoadLike keeps world Z as the up direction along the rail.
                                brep_sweep = SweepRoadLike(
                                    crv,
                                    new List<Curve> { pxCrv },
                                    Vector3d.ZAxis
                                );
                            }
                            else if (_mode == 3 && _refBrep != null)
                            {
                                // This gives one section frame per half metre of rail. For
                                // example, a 10 m rail in a millimetre model has length 10000, so
                                // 10000 / 0.5 / 1000 = 20. Values under 2 are raised to 2, and
                                // fractions are cut off by the int cast.
                                double points_count = crv.GetLength() / 0.5 / _unitValue;
                                // With ends included, an open rail divided into 20 segments yields
                                // 21 parameters and so 21 frames.
                                double[] pars = crv.DivideByCount(
                                    (int)Math.Max(points_count, 2),
                                    true
                                );
                                List<Plane> pl_list = new List<Plane>();
                                foreach (double item in pars)
                                {
                                    crv.PerpendicularFrameAt(
                                        item,
                                        out Plane perpendicularPlane
                                    );
                                    pl_list.Add(perpendicularPlane);
                                }

                                for (int i = 0; i < pl_list.Count; i++)
                                {
                                    Plane pl = pl_list[i];
                                    // The returned normal becomes the frame's Y direction, and its
                                    // cross product with the rail tangent becomes the X axis. This
                                    // keeps the new Z close to the rail tangent while the
                                    // section's up side follows the brep.
                                    Vector3d normal = Rs_Functions.Rs_Functions.FindNormalAtClosestBrep(
                                        pl_list[i].Origin,
                                        new List<Brep> { _refBrep }
                                    );
                                    Vector3d newXAxis = Vector3d.CrossProduct(
                                        normal,
                                        pl.ZAxis
                                    );
                                    Plane tmp_pl = new Plane(
                                        pl.Origin,
                                        newXAxis,
                                        normal
                                    );
                                    pl_list[i] = tmp_pl;
                                }

                                // The untransformed section is taken again because pxCrv was
                                // already moved onto the start frame; it receives the same
                                // rotation and mirror before being copied onto every frame.
                                Curve curve = section.DuplicateCurve();
                                if (RotationCount > 0)
                                {
                                    double angle = (Math.PI / 2.0) * RotationCount;
                                    curve.Transform(
                                        Transform.Rotation(angle, wp.ZAxis, wp.Origin)
                                    );
                                }
                                if (IsMirrored)
                                {
                                    Plane mPlane = new Plane(
                                        wp.Origin,
                                        wp.YAxis,
                                        wp.ZAxis
                                    );
                                    curve.Transform(Transform.Mirror(mPlane));
                                }

                                // 必须重新构建列表，因为上面的 curve 被 Transform 移动过了
                                List<Curve> tmp_crvs = new List<Curve>();
                                for (int i = 0; i < pl_list.Count; i++)
                                {
                                    Curve tmp_crv = curve.DuplicateCurve();
                                    tmp_crv.Transform(
                                        Transform.PlaneToPlane(wp, pl_list[i])
                                    );
                                    tmp_crvs.Add(tmp_crv);
                                }

                                // The copies are lofted in frame order, closed when the rail is
                                // closed, and only the first brep is kept.
                                Brep[] breps_loft = Brep.CreateFromLoft(
                                    tmp_crvs,
                                    Point3d.Unset,
                                    Point3d.Unset,
                                    LoftType.Normal,
                                    crv.IsClosed
                                );
                                if (breps_loft != null && breps_loft.Length > 0)
                                    brep_sweep = breps_loft[0];
                            }
                        }
                        catch
                        {
                            // Ignore errors during preview calculation
                        }

                        // An exception in one pair leaves brep_sweep null, so that pair
                        // contributes nothing while the others still appear.
                        if (brep_sweep != null)
                            _results.Add(brep_sweep);
                    }
                }
            }

            // Helper: RoadLike
            private Brep SweepRoadLike(Curve rail, List<Curve> shapes, Vector3d dir)
            {
                // Sets up a one-rail road-like sweep with the given up direction, the document
                // tolerance and a 0.001 radian angle tolerance, then returns the first brep or
                // null.
                SweepOneRail sweep = new SweepOneRail();
                sweep.SetRoadlikeUpDirection(dir);
                sweep.MiterType = 1;
                sweep.GlobalShapeBlending = false;
                sweep.SweepTolerance = _tol;
                sweep.AngleToleranceRadians = 0.001;
                Brep[] rev = sweep.PerformSweep(rail, shapes);
                return (rev == null) ? null : rev.FirstOrDefault();
            }
        }

        #endregion
    }
}
