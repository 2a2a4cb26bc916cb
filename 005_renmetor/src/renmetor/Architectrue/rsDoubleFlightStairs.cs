/*
 * Builds a two-flight stair with a half-landing and optional vertical guard panels. RunCommand
 * asks for a base point and a direction point, then loops on a GetString whose numeric options
 * rebuild an orange preview mesh on every change. GenerateStair builds all the geometry in a local
 * frame, with x along the first flight, y across and z up, using CreateFlightBrep,
 * CreateHandrailBrep and CreatePanel. It then rotates and moves the valid pieces to the picked
 * point. The last accepted values are kept in static fields in meters and scaled to model units on
 * each run, and Enter rebuilds the final Breps and adds them to the document.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace RenmeTor.Architectrue
{
    public class rsDoubleFlightStairs : Command
    {
        public rsDoubleFlightStairs()
        {
            // The constructor stores itself in Instance, so Instance refers to the most recently
            // constructed command object.
            Instance = this;
        }

        ///<summary>The only instance of the rsDoubleFlightStairs command.</summary>
        public static rsDoubleFlightStairs Instance { get; private set; }

        public override string EnglishName
        {
            get { return "rsDoubleFlightStairs"; }
        }



        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Chinese prompts are used when Rhino's interface language has the two-letter code zh,
            // and English otherwise; only the displayed text changes, because the English option
            // names passed below stay fixed.
            bool CN = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";

            string get_point_msg = CN ? "选择双跑楼梯基准点" : "Select base point";
            string get_dir_msg = CN ? "选择引导方向终点(决定楼梯朝向)" : "Select direction point";
            string get_options_msg = CN ? "调整参数或按回车生成楼梯" : "Adjust parameters or press Enter to generate";
            string success_msg = CN ? "双跑楼梯生成成功。" : "Double flight stairs generated successfully.";

            // 选项名称
            string opt_floor_height = CN ? "层高" : "FloorHeight";
            string opt_step_height = CN ? "步高" : "StepHeight";
            string opt_step_depth = CN ? "步深" : "StepDepth";
            string opt_flight_width = CN ? "梯段宽度" : "FlightWidth";
            string opt_landing_length = CN ? "休息平台深度" : "LandingLength";
            string opt_gap_width = CN ? "梯井宽度" : "GapWidth";
            string opt_bottom_height = CN ? "梯板底厚" : "BottomHeight";
            string opt_handrail_height = CN ? "扶手高度" : "HandrailHeight";

            // Factor from meters to model units: the static defaults are in meters, so in a
            // millimeter model it is 1000 and lastFloorHeight 3.0 becomes 3000; the same factor
            // divides the values back before they are stored.
            double documentUnitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            // 获取用户输入的定位点和引导方向
            Point3d base_pt;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(get_point_msg);
                gp.Get();
                // Escape or any other non-point result ends the command here with that result,
                // before any preview exists.
                if (gp.CommandResult() != Result.Success)
                    return gp.CommandResult();
                base_pt = gp.Point();
            }

            double rotationAngle = 0;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(get_dir_msg);
                gp.SetBasePoint(base_pt, true);
                gp.DrawLineFromPoint(base_pt, true);
                gp.Get();
                // Only the horizontal part of the direction counts; if this pick returns neither
                // Success nor Cancel, or lands on the base point in plan, rotationAngle stays 0
                // and the stair runs along world +X.
                if (gp.CommandResult() == Result.Success)
                {
                    Vector3d dir = gp.Point() - base_pt;
                    dir.Z = 0;
                    if (!dir.IsTiny(1e-06))
                    {
                        // VectorAngle measured in the WorldXY plane gives the counterclockwise
                        // turn from +X, so a direction point on −Y yields 3π/2 rather than π/2.
                        rotationAngle = Vector3d.VectorAngle(Vector3d.XAxis, dir, Plane.WorldXY);
                    }
                }
                else if (gp.CommandResult() == Result.Cancel)
                    return Result.Cancel;
            }

            double floorHeight = lastFloorHeight * documentUnitScale;
            double stepHeight = lastStepHeight * documentUnitScale;
            double stepDepth = lastStepDepth * documentUnitScale;
            double flightWidth = lastFlightWidth * documentUnitScale;
            double landingLength = lastLandingLength * documentUnitScale;
            double gapWidth = lastGapWidth * documentUnitScale;
            double bottomHeight = lastBottomHeight * documentUnitScale;
            double handrailHeight = lastHandrailHeight * documentUnitScale;

            var stairBreps = new List<Brep>();

            using (GetString gs = new GetString())
            {
                gs.SetCommandPrompt(get_options_msg);
                gs.AcceptNothing(true);

                // Each option starts from the remembered value in model units and has a lower
                // limit of 0.01 model units, so no dimension reaches zero or goes negative; there
                // is no upper limit.
                OptionDouble o_floorHeight = new OptionDouble(floorHeight, true, 0.01);
                OptionDouble o_stepHeight = new OptionDouble(stepHeight, true, 0.01);
                OptionDouble o_stepDepth = new OptionDouble(stepDepth, true, 0.01);
                OptionDouble o_flightWidth = new OptionDouble(flightWidth, true, 0.01);
                OptionDouble o_landingLength = new OptionDouble(landingLength, true, 0.01);
                OptionDouble o_gapWidth = new OptionDouble(gapWidth, true, 0.01);
                OptionDouble o_bottomHeight = new OptionDouble(bottomHeight, true, 0.01);
                OptionDouble o_handrailHeight = new OptionDouble(handrailHeight, true, 0.01);

                // The first string of each pair is the fixed English option name and the second is
                // the display name chosen above.
                gs.AddOptionDouble(new LocalizeStringPair("FloorHeight", opt_floor_height), ref o_floorHeight);
                gs.AddOptionDouble(new LocalizeStringPair("StepHeight", opt_step_height), ref o_stepHeight);
                gs.AddOptionDouble(new LocalizeStringPair("StepDepth", opt_step_depth), ref o_stepDepth);
                gs.AddOptionDouble(new LocalizeStringPair("FlightWidth", opt_flight_width), ref o_flightWidth);
                gs.AddOptionDouble(new LocalizeStringPair("LandingLength", opt_landing_length), ref o_landingLength);
                gs.AddOptionDouble(new LocalizeStringPair("GapWidth", opt_gap_width), ref o_gapWidth);
                gs.AddOptionDouble(new LocalizeStringPair("BottomHeight", opt_bottom_height), ref o_bottomHeight);
                gs.AddOptionDouble(new LocalizeStringPair("HandrailHeight", opt_handrail_height), ref o_handrailHeight);

                DrawOrangeMeshConduit tempConduit = null;
                try
                {
                    // The first preview is built before the first prompt so the stair is visible
                    // while the options are read; only the mesh is used here, and stairBreps is
                    // filled again by the final call after the loop.
                    tempConduit = new DrawOrangeMeshConduit(GenerateStair(base_pt, rotationAngle,
                        o_floorHeight.CurrentValue, o_stepHeight.CurrentValue, o_stepDepth.CurrentValue,
                        o_flightWidth.CurrentValue, o_landingLength.CurrentValue, o_gapWidth.CurrentValue,
                        o_bottomHeight.CurrentValue, o_handrailHeight.CurrentValue, out stairBreps))
                    { Enabled = true };
                    doc.Views.Redraw();

                    GetResult res;
                    // Each option change comes back through this loop: the old conduit is switched
                    // off and disposed before a new one is built from the current option values,
                    // so only one preview is drawn at a time.
                    while (true)
                    {
                        res = gs.Get();
                        // Escape or another failed get removes the preview and leaves the command
                        // with that result; nothing is added and the stored values stay as they
                        // were.
                        if (gs.CommandResult() != Result.Success)
                        {
                            if (tempConduit != null)
                            {
                                try { tempConduit.Enabled = false; } catch { }
                                tempConduit.Dispose();
                                tempConduit = null;
                                doc.Views.Redraw();
                            }
                            return gs.CommandResult();
                        }

                        // Any result other than Option, such as Enter (Nothing) or typed text,
                        // ends the loop, and the branch below decides what it means.
                        if (res != GetResult.Option)
                            break;

                        if (tempConduit != null)
                        {
                            try { tempConduit.Enabled = false; } catch { }
                            tempConduit.Dispose();
                            tempConduit = null;
                            doc.Views.Redraw();
                        }

                        tempConduit = new DrawOrangeMeshConduit(GenerateStair(base_pt, rotationAngle,
                            o_floorHeight.CurrentValue, o_stepHeight.CurrentValue, o_stepDepth.CurrentValue,
                            o_flightWidth.CurrentValue, o_landingLength.CurrentValue, o_gapWidth.CurrentValue,
                            o_bottomHeight.CurrentValue, o_handrailHeight.CurrentValue, out stairBreps))
                        { Enabled = true };
                        doc.Views.Redraw();
                    }

                    // Only Enter counts as accepting; any other non-option result disposes the
                    // preview and returns the getter's result without adding geometry or storing
                    // values.
                    if (res == GetResult.Nothing)
                    {
                        if (tempConduit != null)
                        {
                            try { tempConduit.Enabled = false; } catch { }
                            tempConduit.Dispose();
                            tempConduit = null;
                            doc.Views.Redraw();
                        }
                        RhinoApp.WriteLine(success_msg);
                    }
                    else
                    {
                        if (tempConduit != null)
                        {
                            try { tempConduit.Enabled = false; } catch { }
                            tempConduit.Dispose();
                            tempConduit = null;
                            doc.Views.Redraw();
                        }
                        return gs.CommandResult();
                    }

                    // Reads the accepted option values back; they stay in model units until
                    // divided below.
                    floorHeight = o_floorHeight.CurrentValue;
                    stepHeight = o_stepHeight.CurrentValue;
                    stepDepth = o_stepDepth.CurrentValue;
                    flightWidth = o_flightWidth.CurrentValue;
                    landingLength = o_landingLength.CurrentValue;
                    gapWidth = o_gapWidth.CurrentValue;
                    bottomHeight = o_bottomHeight.CurrentValue;
                    handrailHeight = o_handrailHeight.CurrentValue;
                }
                finally
                {
                    // Runs on every exit from the try, including an exception thrown by
                    // GenerateStair, so a preview left enabled is switched off and disposed; on
                    // the normal paths tempConduit is already null here.
                    if (tempConduit != null)
                    {
                        try { tempConduit.Enabled = false; } catch { }
                        tempConduit.Dispose();
                        tempConduit = null;
                        doc.Views.Redraw();
                    }
                }
            }

            // Stores the accepted values in meters so that the next run, even in a document with
            // other units, starts from the same physical sizes.
            lastFloorHeight = floorHeight / documentUnitScale;
            lastStepHeight = stepHeight / documentUnitScale;
            lastStepDepth = stepDepth / documentUnitScale;
            lastFlightWidth = flightWidth / documentUnitScale;
            lastLandingLength = landingLength / documentUnitScale;
            lastGapWidth = gapWidth / documentUnitScale;
            lastBottomHeight = bottomHeight / documentUnitScale;
            lastHandrailHeight = handrailHeight / documentUnitScale;

            // Rebuilds the stair from the accepted values to get fresh Breps; the returned mesh is
            // not used here.
            GenerateStair(base_pt, rotationAngle, floorHeight, stepHeight, stepDepth, flightWidth, landingLength, gapWidth, bottomHeight, handrailHeight, out stairBreps);
            foreach (var brep in stairBreps)
            {
                // Pieces that failed IsValid were neither moved nor meshed in GenerateStair, so
                // skipping them here keeps untransformed geometry out of the document.
                if (brep != null && brep.IsValid)
                {
                    doc.Objects.AddBrep(brep);
                }
            }

            return Result.Success;
        }
        /// <summary>
        /// Remembered inputs in meters, shared by all runs because they are static; RunCommand
        /// reads them at the start and writes them only after Enter.
        /// </summary>
        public static double lastFloorHeight = 3.0;
        public static double lastStepHeight = 0.15;
        public static double lastStepDepth = 0.28;
        public static double lastFlightWidth = 1.2;
        public static double lastLandingLength = 1.2;
        public static double lastGapWidth = 0.1;
        public static double lastBottomHeight = 0.2;
        public static double lastHandrailHeight = 0.9;

        /// <summary>
        /// Preview conduit that draws one mesh in orange at 0.4 transparency; RunCommand creates
        /// one per preview state and disposes it before building the next.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class DrawOrangeMeshConduit : DisplayConduit , IDisposable
        {
            private readonly Mesh m_mesh;
            private readonly Color m_color;
            private readonly DisplayMaterial m_material;
            private readonly BoundingBox m_bbox;
            private readonly bool m_hasBBox;
            /// <summary>
            /// The bounding box is computed once here and only for a valid mesh; a null or invalid
            /// mesh gives a conduit that draws nothing and adds nothing to the view extents.
            /// </summary>
            public DrawOrangeMeshConduit(Mesh mesh)
            {
                m_mesh = mesh;
                m_color = Color.Orange;
                m_material = new DisplayMaterial();
                m_material.Diffuse = m_color;
                m_material.Transparency = 0.4;
                if (m_mesh != null && m_mesh.IsValid)
                {
                    m_bbox = m_mesh.GetBoundingBox(false);
                    m_hasBBox = true;
                }
            }

            /// <summary>
            /// Turns the conduit off and asks the active document to redraw, each step in its own
            /// try so a failure in one still lets the rest run.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (this.Enabled)
                        this.Enabled = false;
                }
                catch 
                {
                }

                try
                {
                    RhinoDoc.ActiveDoc?.Views?.Redraw();
                }
                catch 
                {
                }
                GC.SuppressFinalize(this);
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                // Adding the stair's box to the view extents keeps preview parts that lie beyond
                // the existing objects from being clipped away.
                if (m_hasBBox)
                    e.IncludeBoundingBox(m_bbox);
            }

            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);
                if (m_mesh == null || !m_mesh.IsValid)
                    return;
                // Compares the display mode's English name, lowercased, with wireframe; that mode
                // gets orange mesh edges and every other mode gets a shaded, semi-transparent
                // mesh.
                if (e.Display.Viewport.DisplayMode.EnglishName.ToLower() == "wireframe")
                    e.Display.DrawMeshWires(m_mesh, m_color);
                else
                    e.Display.DrawMeshShaded(m_mesh, m_material);
            }
        }

        /// <summary>
        /// Builds every piece in a local frame whose origin is the foot of the first flight,
        /// appends their meshes into one preview mesh and returns it, and hands the Breps back
        /// through stairBreps already placed at basePt. Example with floorHeight 3.0, stepHeight
        /// 0.15 and stepDepth 0.28: 20 risers, 10 per flight, each 0.15 high, and the first flight
        /// runs 2.52 before the landing.
        /// </summary>
        public static Mesh GenerateStair(
            Point3d basePt, double rotationAngle,
            double floorHeight, double stepHeight, double stepDepth,
            double flightWidth, double landingLength, double gapWidth,
            double bottomThickness, double handrailHeight,
            out List<Brep> stairBreps)
        {
            stairBreps = new List<Brep>();
            Mesh generatedMesh = new Mesh();
            // All tolerances come from the active document, not from a document passed in.
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // === 1. 逻辑计算 ===
            int totalSteps = (int)Math.Round(floorHeight / stepHeight);
            // The riser count is rounded to the nearest whole number, kept at least 2 and made
            // even so both flights get the same count; stepHeight 0.16 with floorHeight 3.0 gives
            // 18.75, which rounds to 19 and is raised to 20.
            if (totalSteps < 2) totalSteps = 2;
            if (totalSteps % 2 != 0) totalSteps += 1;

            int steps1 = totalSteps / 2;
            int steps2 = totalSteps / 2;
            // The real riser height is recomputed so the risers add up to floorHeight exactly;
            // with 20 risers over 3.0 it is 0.15, so a typed 0.16 ends up as 0.15.
            double actualStepH = floorHeight / totalSteps; // 确切的踏步高度

            // 梯段1的水平跨度 (最后一步不计入水平投影)
            double totalHorizRun1 = (steps1 - 1) * stepDepth;

            // === 2. 创建梯段体量 (Extrusion 方式) ===

            // --- 梯段 1 (上行) ---
            Brep brep1 = CreateFlightBrep(steps1, stepDepth, actualStepH, flightWidth, bottomThickness);
            // The first flight stays where CreateFlightBrep built it, with its foot at the local
            // origin.
            if (brep1 != null) stairBreps.Add(brep1);

            // --- 梯段 2 (下行，绕转180度并平移) ---
            Brep brep2 = CreateFlightBrep(steps2, stepDepth, actualStepH, flightWidth, bottomThickness);
            // Rotating about the origin turns the second flight around so it climbs toward −x. The
            // move then puts its foot at x = totalHorizRun1, lifts it by half the floor height and
            // shifts it across by 2 * flightWidth + gapWidth, the full landing width. In the
            // example its first tread is at z 1.65 and its top tread is at 2.85 over x 0 to 0.28,
            // one riser below floorHeight.
            if (brep2 != null)
            {
                // 绕 Z 轴旋转 180 度
                brep2.Transform(Transform.Rotation(Math.PI, Vector3d.ZAxis, Point3d.Origin));
                // 平移到梯井位置
                brep2.Transform(Transform.Translation(new Vector3d(totalHorizRun1, 2 * flightWidth + gapWidth, steps1 * actualStepH)));
                stairBreps.Add(brep2);
            }

            // --- 休息平台 (Box) ---
            double platformZ = steps1 * actualStepH;
            // 平台的 X 范围直接衔接到第一跑最后平面的下一格
            Brep platformBrep = Brep.CreateFromBox(new Box(
                Plane.WorldXY,
                new Interval(totalHorizRun1, totalHorizRun1 + landingLength),
                new Interval(0, 2 * flightWidth + gapWidth),
                new Interval(platformZ - bottomThickness, platformZ)
            ));

            // The landing slab's top is at half the floor height (1.5 in the example) and it is
            // bottomThickness thick; it spans x from totalHorizRun1 to totalHorizRun1 +
            // landingLength and y across both flights and the gap, so the first flight's last
            // riser steps straight onto it.
            stairBreps.Add(platformBrep);

            // === 3. 扶手 ===
            if (handrailHeight > tol)
            {
                // A. 梯板侧扶手
                // 1. 梯段1外侧垂直扶手
                Brep rail1 = CreateHandrailBrep(totalHorizRun1, platformZ, handrailHeight, actualStepH);
                // Guard panels are built only when handrailHeight exceeds the model tolerance.
                // Each sloped panel from CreateHandrailBrep starts in the plane y = 0; rail1,
                // rail2, railTop1 and railTop2 end up at y = flightWidth, flightWidth + gapWidth,
                // 0 and 2 * flightWidth + gapWidth.
                if (rail1 != null)
                {
                    rail1.Transform(Transform.Translation(new Vector3d(0, flightWidth, 0)));
                    stairBreps.Add(rail1);
                }

                // 2. 梯段2外侧垂直扶手
                double totalHorizRun2 = (steps2 - 1) * stepDepth;
                // Both flights have the same step count, so totalHorizRun2 and platformZ2 equal
                // totalHorizRun1 and platformZ.
                double platformZ2 = steps2 * actualStepH;
                Brep rail2 = CreateHandrailBrep(totalHorizRun2, platformZ2, handrailHeight, actualStepH);
                if (rail2 != null)
                {
                    rail2.Transform(Transform.Rotation(Math.PI, Vector3d.ZAxis, Point3d.Origin));
                    // rail2 gets the second flight's rotation and lift but a y shift of
                    // flightWidth + gapWidth, so it lies on the far face of the gap.
                    rail2.Transform(Transform.Translation(new Vector3d(totalHorizRun1, flightWidth + gapWidth, steps1 * actualStepH)));
                    stairBreps.Add(rail2);
                }

                // B. 休息平台侧扶手 (面板 + U型)
                // 梯井端面板
                Point3d pA = new Point3d(totalHorizRun1, flightWidth, platformZ);
                // panel1 closes the end of the gap at the landing edge: a vertical panel from y =
                // flightWidth to flightWidth + gapWidth, standing on the landing top.
                Point3d pB = new Point3d(totalHorizRun1, flightWidth + gapWidth, platformZ);
                Brep panel1 = CreatePanel(pA, pB, handrailHeight);
                if (panel1 != null) stairBreps.Add(panel1);

                // 第一跑终点与平台顶端衔接 (两个面)
                Brep railTop1 = CreateHandrailBrep(totalHorizRun1, platformZ, handrailHeight, actualStepH);
                // railTop1 is not moved, so it stays at y = 0.
                if (railTop1 != null) stairBreps.Add(railTop1);
                Brep railTop2 = CreateHandrailBrep(totalHorizRun2, platformZ2, handrailHeight, actualStepH);
                if (railTop2 != null)
                {
                    railTop2.Transform(Transform.Rotation(Math.PI, Vector3d.ZAxis, Point3d.Origin));
                    // Same placement as the second flight itself, so railTop2 lies at y = 2 *
                    // flightWidth + gapWidth.
                    railTop2.Transform(Transform.Translation(new Vector3d(totalHorizRun1, 2 * flightWidth + gapWidth, steps1 * actualStepH)));
                    stairBreps.Add(railTop2);
                }

                // U型扶手 (三个面)
                Point3d u1 = new Point3d(totalHorizRun1, 0, platformZ);
                Point3d u2 = new Point3d(totalHorizRun1 + landingLength, 0, platformZ);
                Point3d u3 = new Point3d(totalHorizRun1 + landingLength, 2 * flightWidth + gapWidth, platformZ);
                Point3d u4 = new Point3d(totalHorizRun1, 2 * flightWidth + gapWidth, platformZ);

                // Three vertical panels stand along y = 0, along x = totalHorizRun1 +
                // landingLength and along y = 2 * flightWidth + gapWidth; the side at x =
                // totalHorizRun1 is left open where the flights meet the landing.
                Brep p1 = CreatePanel(u1, u2, handrailHeight);
                if (p1 != null) stairBreps.Add(p1);
                Brep p2 = CreatePanel(u2, u3, handrailHeight);
                if (p2 != null) stairBreps.Add(p2);
                Brep p3 = CreatePanel(u3, u4, handrailHeight);
                if (p3 != null) stairBreps.Add(p3);
            }

            // === 4. 整体变换到输入点 ===
            Transform rotZ = Transform.Rotation(rotationAngle, Vector3d.ZAxis, Point3d.Origin);
            // The right-hand transform is applied first, so each piece is rotated about the world
            // origin and then moved, carrying the local origin to basePt and local +x toward the
            // direction point.
            Transform moveToInput = Transform.Translation(basePt - Point3d.Origin) * rotZ;

            for (int i = 0; i < stairBreps.Count; i++)
            {
                // Pieces that fail IsValid stay in the list but are neither moved nor meshed.
                if (stairBreps[i] != null && stairBreps[i].IsValid)
                {
                    stairBreps[i].Transform(moveToInput);

                    // 转为网格
                    Mesh[] meshes = Mesh.CreateFromBrep(stairBreps[i], MeshingParameters.QualityRenderMesh);
                    // Each valid piece is meshed with render-quality settings and appended into
                    // one mesh, which only the preview uses.
                    if (meshes != null)
                    {
                        foreach (var m in meshes) generatedMesh.Append(m);
                    }
                }
            }

            return generatedMesh;
        }

        /// <summary>
        /// Draws the flight's side profile in the XZ plane and extrudes it by width with caps. With
        /// 10 steps of 0.28 by 0.15 the profile climbs 9 treads to (2.52, 1.35), runs to (2.52,
        /// topHeight − bottomThickness) = (2.52, 1.3) with bottomThickness 0.2, then slopes to (0,
        /// −0.2) and closes at the origin; the tenth riser is left to the landing.
        /// </summary>
        private static Brep CreateFlightBrep(int steps, double stepDepth, double stepH, double width, double bottomThickness)
        {
            // 梯段体量沿着 X 的水平跨度为 (steps - 1) * stepDepth
            int runSteps = steps - 1;
            double baseHorizRun = runSteps * stepDepth;
            double topHeight = steps * stepH;

            List<Point3d> profilePts = new List<Point3d>();

            // 1. 起点：左下角
            profilePts.Add(new Point3d(0, 0, 0));

            // 2. 阶梯踏面
            for (int i = 0; i < runSteps; i++)
            {
                // Each pass adds the top of a riser and the end of its tread, so tread i runs from
                // x = i * stepDepth to (i + 1) * stepDepth at height (i + 1) * stepH.
                profilePts.Add(new Point3d(i * stepDepth, 0, (i + 1) * stepH));
                profilePts.Add(new Point3d((i + 1) * stepDepth, 0, (i + 1) * stepH));
            }

            // 3. 顶部封闭：从最后一级踏步顶端向右延伸到水平跨度，然后切断厚度
            profilePts.Add(new Point3d(baseHorizRun, 0, topHeight - bottomThickness));

            // 4. 底部返回：从底部切断处向左延伸到原点
            profilePts.Add(new Point3d(0, 0, -bottomThickness));

            // 5. 回到起点
            profilePts.Add(new Point3d(0, 0, 0));

            // The point list ends on its start point, so the polyline is closed and the extrusion
            // can be capped.
            PolylineCurve pline = new PolylineCurve(profilePts);

            // 沿着 Y 轴拉伸
            Extrusion ext = Extrusion.Create(pline, width, true);
            // Extrusion.Create can return null, and in that case this method returns null; callers
            // skip null pieces.
            Brep brep = ext?.ToBrep();

            // 拉伸后阶梯面的细分无缺失，无需再重建 NURBS 表面
            if (brep != null)
            {
                // Splits faces along their kinks so each tread and riser becomes its own face.
                brep.Faces.SplitKinkyFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            }

            return brep;
        }

        /// <summary>
        /// Makes a flat four-sided panel in the plane y = 0 whose bottom edge runs from (0, startZ)
        /// to (length, topZ) and whose top edge is handrailH higher. With startZ 0.15, topZ 1.5,
        /// length 2.52 and height 0.9 the corners are (0, 0.15), (0, 1.05), (2.52, 2.4) and (2.52,
        /// 1.5). Returns null when no planar Brep can be made.
        /// </summary>
        private static Brep CreateHandrailBrep(double length, double topZ, double handrailH, double startZ)
        {
            Brep[] breps = Brep.CreatePlanarBreps(new PolylineCurve(new List<Point3d>
            {
                new Point3d(0, 0, startZ),
                new Point3d(0, 0, startZ + handrailH),
                new Point3d(length, 0, topZ + handrailH),
                new Point3d(length, 0, topZ),
                new Point3d(0, 0, startZ)
            }), RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            if (breps != null && breps.Length > 0) return breps[0];
            return null;
        }

        /// <summary>
        /// Raises the segment from p1 to p2 by height into a vertical quad; CreateFromCornerPoints
        /// may return null, which callers skip.
        /// </summary>
        private static Brep CreatePanel(Point3d p1, Point3d p2, double height)
        {
            Point3d p3 = new Point3d(p2.X, p2.Y, p2.Z + height);
            Point3d p4 = new Point3d(p1.X, p1.Y, p1.Z + height);
            return Brep.CreateFromCornerPoints(p1, p2, p3, p4, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
        }
    }
}
