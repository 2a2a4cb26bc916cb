/*
 * Adds a spiral stair to the Rhino document from a picked base point and a set of command-line
 * options, with a live translucent preview. After the point is picked, a GetString loop lets the
 * user edit turn count, floor height, step thickness, handrail height, radius, step width, bottom
 * height, flip and stair type. Each edit rebuilds the preview from SpiralStairGeneratorForView,
 * and Enter commits the Breps it returns. That generator builds the stair straight along the X
 * axis and bends it onto a flattened spiral with FlowSpaceMorph. Last-used values persist in
 * static fields stored in meters and are rescaled to model units on each run. Only one
 * DrawOrangeMeshConduit is meant to be live at a time, so every exit path disables and disposes
 * it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Morphs;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;
using Rs_Functions;
using static Rs_Functions.Rs_Functions;
using System.Reflection;
using Rhino.Render;
using Brep = Rhino.Geometry.Brep;
using Point3d = Rhino.Geometry.Point3d;
using Line = Rhino.Geometry.Line;
using Curve = Rhino.Geometry.Curve;
using Rhino.Render.ChangeQueue;
using System.Globalization;
using Rhino.ApplicationSettings;
using System.Diagnostics;

namespace RenmeTor.Architectrue
{
    /// <summary>
    /// Rhino creates this command once and finds it by EnglishName. The constructor records that
    /// object in the static Instance property.
    /// </summary>
    public class rsSpiralStair : Command
    {
         // 添加帮助链接重写
        protected override void OnHelp()
        {
            // Help opens an external page in the system browser instead of Rhino's own help panel.
            string url = @"https://docs.example/detail/59";

            // 使用系统默认浏览器打开
            OpenUrl(url);
        }

        // 添加辅助方法
        private void OpenUrl(string url)
        {
            // If no browser can be launched, the error is only written to the command line, so the
            // help request cannot abort anything.
            try
            {
                // UseShellExecute = true lets the shell hand the URL to the registered browser.
                // With it false, .NET would try to run the URL as an executable file.
                System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }

        public rsSpiralStair()
        {
            Instance = this;
        }

        ///<summary>The only instance of the rsSpiralStair command.</summary>
        public static rsSpiralStair Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "rsSpiralStair"; }
        }

                
        // 静态字段保存上次的参数值
        public static double lastTurnCount = 1.0;
        /// <summary>
        /// Lengths are kept in meters here. RunCommand multiplies them by the meter-to-model factor
        /// on entry and divides on exit, so they stay correct if the model units change between
        /// runs. Turn count, flip and type index are unitless.
        /// </summary>
        public static double lastFloorHeight = 4.0;
        public static double lastStepHeight = 0.15;
        public static double lastHandrailHeight = 1.1;
        public static double lastInnerRadius = 1.5;
        public static double lastStepWidth = 1.5;
        public static double lastBottomHeight = 0.1;
        public static bool lastIsFlip = false;
        /// <summary>
        /// Index into the stair type list: 0 gives the standard stair with a solid body, 1 gives
        /// open slab steps.
        /// </summary>
        public static int lastIndex = 0;
        /// <summary>
        /// The flow is: pick a point, then loop on options while a preview conduit shows the
        /// current stair. On Enter, the parameters are stored and the Breps are added. A cancel or
        /// a non-option result returns without adding geometry.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //提示命令行提示相关
            //当前语言
            string currentLanguage = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName;
            // Prompt and option names follow the Rhino UI language: Chinese when the two-letter
            // code is "zh", English otherwise. The English option names contain no spaces because
            // they become clickable command-line options.
            string str_SpStLocation;
            string str_continue;
            string str_TurnCount;
            string str_FloorHeight;
            string str_StepThickness;
            string str_HandrailHeight;
            string str_innerRadius;
            string str_SpStStepWidth;
            string str_BottomHeight;
            string str_isFlip;
            string str_Standard;
            string str_Space;
            string str_SpStType;
            //如果是中文
            if (currentLanguage == "zh")
            {
                //初始提示：请选择旋转楼梯位置
                str_SpStLocation = "选择旋转楼梯基准点";
                //选择后提示：点击回车生成楼梯
                str_continue = "点击回车生成楼梯";
                //圈数
                str_TurnCount = "圈数";
                //地面高度
                str_FloorHeight = "层高";
                //踏板厚度
                str_StepThickness = "踏板厚度";
                //扶手高度
                str_HandrailHeight = "扶手高度";
                //内圈半径
                str_innerRadius = "内圈半径";
                //踏板宽度
                str_SpStStepWidth = "踏板宽度";
                //底部厚度
                str_BottomHeight = "底部高度";
                //是否翻转
                str_isFlip = "是否翻转";
                //标准
                str_Standard = "标准";
                //空踏板
                str_Space = "空踏板";
                //类型选择
                str_SpStType = "楼梯类型";
            }
            //否则
            else
            {
                //初始提示：请选择旋转楼梯位置
                str_SpStLocation = "Please select base point for spiral stair";
                //选择后提示：点击回车生成楼梯
                str_continue = "press enter to continue";
                //圈数
                str_TurnCount = "TurnCount";
                //地面高度
                str_FloorHeight = "FloorHeight";
                //踏板厚度
                str_StepThickness = "StepThickness";
                //扶手高度
                str_HandrailHeight = "HandrailHeight";
                //内圈半径
                str_innerRadius = "radius";
                //踏板宽度
                str_SpStStepWidth = "StepWidth";
                //底部厚度
                str_BottomHeight = "BottomHeight";
                //是否翻转
                str_isFlip = "Flip";
                //标准
                str_Standard = "Standard";
                //空踏板
                str_Space = "Step";
                //类型选择
                str_SpStType = "Type";
            }

            // Factor from meters to model units, e.g. 1000 in a millimeter model, so a stored 4.0
            // m floor height becomes 4000.
            double per = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            Point3d loc = new Point3d();
            using (GetPoint gp = new GetPoint())
            {
                // 开启提示
                gp.SetCommandPrompt(str_SpStLocation);

                // 获取输入
                gp.Get();
                // Cancelling the point pick ends the command with that same result, before any
                // option prompt or preview exists.
                if (gp.CommandResult() != Result.Success)
                    return gp.CommandResult();

                // Obtain a Point location
                loc = gp.Point();
            }

            // Start from the last used values converted into model units.
            double turnCount = lastTurnCount;
            double floorHeight = lastFloorHeight * per;
            double stepHeight = lastStepHeight * per;
            double handrailHeight = lastHandrailHeight * per;
            double innerRadius = lastInnerRadius * per;
            double stepWidth = lastStepWidth * per;
            double bottomHeight = lastBottomHeight * per;
            bool isFlip = lastIsFlip;
            int spiralStairTypeIndex = lastIndex;

            // 在开始GUI之前初始化空列表
            List<Brep> tempStairBreps = new List<Brep>();

            // 使用 "using" 确保会话结束后对象能被正确释放
            using (GetString gs = new GetString())
            {
                // AcceptNothing makes a bare Enter return GetResult.Nothing, which the loop below
                // treats as confirmation.
                gs.AcceptNothing(true);
                gs.SetCommandPrompt(str_continue);

                //初始的设定值
                OptionDouble option_turnCount = new OptionDouble(turnCount, true, 0.01);
                // Each double option has a lower limit of 0.01 in model units, so zero or negative
                // sizes cannot be entered. This matters because stepHeight later divides
                // floorHeight.
                OptionDouble option_floorHeight = new OptionDouble(floorHeight, true, 0.01);
                OptionDouble option_stepHeight = new OptionDouble(stepHeight, true, 0.01);
                OptionDouble option_handrailHeight = new OptionDouble(handrailHeight, true, 0.01);
                OptionDouble option_innerRadius = new OptionDouble(innerRadius, true, 0.01);
                OptionDouble option_stepWidth = new OptionDouble(stepWidth, true, 0.01);
                OptionDouble option_bottomHeight = new OptionDouble(bottomHeight, true, 0.01);
                // Toggle whose CurrentValue feeds isFlip. The two strings are its off and on
                // labels.
                OptionToggle option_isFlip = new OptionToggle(false, "否", "是");

                // The order of this array fixes what typeIndex means in the generator: 0 is the
                // standard stair and 1 is the open-step stair.
                string[] spiralStairTypeArr = new string[] { str_Standard, str_Space };
                gs.AddOptionDouble(str_TurnCount, ref option_turnCount);
                gs.AddOptionDouble(str_FloorHeight, ref option_floorHeight);
                gs.AddOptionDouble(str_StepThickness, ref option_stepHeight);
                gs.AddOptionDouble(str_HandrailHeight, ref option_handrailHeight);
                gs.AddOptionDouble(str_innerRadius, ref option_innerRadius);
                gs.AddOptionDouble(str_SpStStepWidth, ref option_stepWidth);
                gs.AddOptionDouble(str_BottomHeight, ref option_bottomHeight);
                gs.AddOptionToggle(str_isFlip, ref option_isFlip);
                // AddOptionList returns the option's index, which is later compared with
                // gs.OptionIndex(). A list choice is not written back into a variable the way
                // OptionDouble values are, so it must be read by hand.
                var spiralStairTypeOption = gs.AddOptionList(str_SpStType, spiralStairTypeArr, spiralStairTypeIndex);
                // Declared outside the try block so the finally block can tear down whichever
                // preview is alive on any exit, including an exception from the generator.
                DrawOrangeMeshConduit conduit = null;
                try
                {
                    // 启动预览（确保任何时候都能关闭）
                    conduit = new DrawOrangeMeshConduit(SpiralStairGeneratorForView(loc, option_turnCount.CurrentValue, option_floorHeight.CurrentValue, option_stepHeight.CurrentValue, option_handrailHeight.CurrentValue, option_innerRadius.CurrentValue, option_stepWidth.CurrentValue, option_bottomHeight.CurrentValue, option_isFlip.CurrentValue, spiralStairTypeIndex, out tempStairBreps))
                    {
                        Enabled = true
                    };
                    // Redraw so the first preview is visible before the prompt starts waiting.
                    doc.Views.Redraw();
                    // 启动迭代输入，注意会话终止操作（选择选项会终止会话）
                    GetResult res;
                    // Each Get returns after a single option edit, so the loop keeps re-prompting
                    // until Enter, cancel or some other result.
                    while (true)
                    {
                        res = gs.Get();
                        // A cancelled prompt removes the preview and returns the non-success
                        // result; nothing is stored or added.
                        if (gs.CommandResult() != Result.Success)
                        {
                            if (conduit != null)
                            {
                                try { conduit.Enabled = false; } catch { }
                                conduit.Dispose();
                                conduit = null;
                                doc.Views.Redraw();
                            }
                            return gs.CommandResult();
                        }
                        // Clicking or editing any option rebuilds the whole stair preview with the
                        // current values of every option.
                        if (res == GetResult.Option)
                        {
                            if (gs.OptionIndex() == spiralStairTypeOption)
                                spiralStairTypeIndex = gs.Option().CurrentListOptionIndex;
                            // The old conduit is switched off and disposed before the new one is
                            // made, so two previews never draw together.
                            if (conduit != null)
                            {
                                try { conduit.Enabled = false; } catch { }
                                conduit.Dispose();
                                conduit = null;
                                doc.Views.Redraw();
                            }
                            // 3. 重新生成对应的参数对应的Mesh
                            conduit = new DrawOrangeMeshConduit(SpiralStairGeneratorForView(loc, option_turnCount.CurrentValue, option_floorHeight.CurrentValue, option_stepHeight.CurrentValue, option_handrailHeight.CurrentValue, option_innerRadius.CurrentValue, option_stepWidth.CurrentValue, option_bottomHeight.CurrentValue, option_isFlip.CurrentValue, spiralStairTypeIndex, out tempStairBreps))
                            {
                                Enabled = true
                            };
                            doc.Views.Redraw();
                            // Go back to prompting with the rebuilt preview on screen.
                            continue;
                        }
                        else if (res == GetResult.Nothing)
                        {
                            // Enter confirms: the preview is removed, then the loop exits to store
                            // the values and add the solid geometry.
                            if (conduit != null)
                            {
                                try { conduit.Enabled = false; } catch { }
                                conduit.Dispose();
                                conduit = null;
                                doc.Views.Redraw();
                            }
                            RhinoApp.WriteLine("成功生成楼梯");
                            break;
                        }
                        else
                        {
                            // Any other result, such as typed text, ends the command with
                            // gs.CommandResult() and adds no geometry.
                            if (conduit != null)
                            {
                                try { conduit.Enabled = false; } catch { }
                                conduit.Dispose();
                                conduit = null;
                                doc.Views.Redraw();
                            }
                            return gs.CommandResult();
                        }
                    }

                    // Copy the confirmed option values; these are in model units.
                    turnCount = option_turnCount.CurrentValue;
                    floorHeight = option_floorHeight.CurrentValue;
                    stepHeight = option_stepHeight.CurrentValue;
                    handrailHeight = option_handrailHeight.CurrentValue;
                    innerRadius = option_innerRadius.CurrentValue;
                    stepWidth = option_stepWidth.CurrentValue;
                    bottomHeight = option_bottomHeight.CurrentValue;
                    isFlip = option_isFlip.CurrentValue;
                    lastIndex = spiralStairTypeIndex;
                }
                finally
                {
                    // 确保无论怎样退出都关闭预览
                    if (conduit != null)
                    {
                        // Same teardown as in the loop; conduit is already null on paths that
                        // disposed it, so this runs only if the preview is still alive.
                        try { conduit.Enabled = false; } catch { }
                        conduit.Dispose();
                        conduit = null;
                        doc.Views.Redraw();
                    }
                }
            }
            // 保存当前参数到静态字段
            lastTurnCount = turnCount;
            // Convert back to meters before storing, e.g. 4000 / 1000 = 4.0 in a millimeter model.
            lastFloorHeight = floorHeight / per;
            lastStepHeight = stepHeight / per;
            lastHandrailHeight = handrailHeight / per;
            lastInnerRadius = innerRadius / per;
            lastStepWidth = stepWidth / per;
            lastBottomHeight = bottomHeight / per;
            lastIsFlip = isFlip;

            // Basic Parameter
            SpiralStairGeneratorForView(loc, turnCount, floorHeight, stepHeight, handrailHeight, innerRadius, stepWidth, bottomHeight, isFlip, spiralStairTypeIndex, out tempStairBreps);
            
            // The generator was just called again with the confirmed values. Only the Breps from
            // that call are added to the document; its preview mesh is discarded.
            foreach (Brep brep in tempStairBreps)
            {
                // Each Brep is added as its own document object and is not grouped.
                doc.Objects.AddBrep(brep);
            }

            // Success is returned even if the generator produced no Breps.
            return Result.Success;
        }

        /// <summary>
        /// Display conduit that draws one fixed preview mesh in orange. A parameter change builds a
        /// new instance rather than updating the mesh.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
        class DrawOrangeMeshConduit : DisplayConduit, IDisposable
        {
            readonly Mesh m_mesh;
            readonly Color m_color;
            readonly DisplayMaterial m_material;
            /// <summary>
            /// m_bbox is only meaningful when m_hasBBox is true. That flag stays false for a null
            /// or invalid mesh, which adds nothing to the view bounds.
            /// </summary>
            readonly BoundingBox m_bbox;
            readonly bool m_hasBBox;

            public DrawOrangeMeshConduit(Mesh mesh)
            {
                m_mesh = mesh;
                m_color = Color.Orange;
                m_material = new DisplayMaterial();
                m_material.Diffuse = m_color;
                // 0.4 transparency lets the existing model show through the shaded preview.
                m_material.Transparency = 0.4;
                if (m_mesh != null && m_mesh.IsValid)
                {
                    m_bbox = m_mesh.GetBoundingBox(false);
                    m_hasBBox = true;
                }
            }

            /// <summary>
            /// Dispose turns drawing off and refreshes the active document's views. The mesh itself
            /// is not released; failures in either step are swallowed.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (this.Enabled)
                    {
                        this.Enabled = false;
                    }
                }
                catch { }
                try { Rhino.RhinoDoc.ActiveDoc?.Views?.Redraw(); } catch { }
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Adding the mesh box to the view bounds keeps the preview from being clipped by the
            /// viewport's near and far planes.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                if (m_hasBBox)
                    e.IncludeBoundingBox(m_bbox);
            }

            /// <summary>
            /// Drawing in PreDrawObjects puts the preview in before the document's objects are
            /// drawn. An invalid mesh draws nothing.
            /// </summary>
            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);
                if (m_mesh == null || !m_mesh.IsValid) return;

                // Display modes are told apart by their English name: Wireframe gets mesh edges
                // only, every other mode gets shaded faces.
                if (e.Display.Viewport.DisplayMode.EnglishName.ToLower() == "wireframe")
                {
                    e.Display.DrawMeshWires(m_mesh, m_color);
                }
                else
                {
                    e.Display.DrawMeshShaded(m_mesh, m_material);
                }
            }
        }

        /// <summary>
        /// Builds the stair straight along +X, with height in Z and width in Y, then flows it onto
        /// a flat spiral of the same length. It returns a combined preview mesh and fills
        /// stairBreps with the solids to add. A typeIndex other than 0 or 1 returns an empty mesh
        /// and an empty list.
        /// </summary>
        public static Mesh SpiralStairGeneratorForView(Point3d locationPt, double turnCount, double floorHeight, double stepHeight, double handrailHeight, double radius, double StepWidth, double bottomHeight, bool isFlip, int typeIndex, out List<Brep> stairBreps)
        {
            // 创建全局的存储容器
            stairBreps = new List<Brep>();

            // By default the stair width extends toward -Y; flipping sends it toward +Y, and the
            // morph's target curve is reversed to match.
            double flipnum = -1;
            if (isFlip)
                flipnum = 1;

            // Half the step thickness serves both as the side-board offset distance and as the
            // extra radius of the spiral.
            double t = stepHeight * 0.5;

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            Mesh meshes = new Mesh();
            Plane plane = new Plane(locationPt, Vector3d.ZAxis);

            Circle circle = new Circle(plane, radius);

            // CreateSpiral makes turnCount turns at radius + t, starting at the circle's start
            // point, and the planar projection then flattens it onto the base plane. For radius
            // 1.5, t 0.075 and one turn, the length is about 2π·1.575 ≈ 9.90.
            Curve curve3 = NurbsCurve.CreateSpiral(locationPt, Vector3d.ZAxis, circle.ToNurbsCurve().PointAtStart, floorHeight, turnCount, radius + t, radius + t);
            curve3.Transform(Transform.PlanarProjection(plane));
            var length = curve3.GetLength();
            // Straight source path of the same length as the flattened spiral, so a distance along
            // X maps to the same distance along the spiral.
            Line path = new Line(Point3d.Origin, Vector3d.XAxis * length);

            // 圈数*层数 各自划分
            int layersCount = Math.Max(1, (int)(floorHeight / stepHeight));
            // Number of steps is floor height over step height, truncated but at least 1. For
            // example, 4.0 / 0.15 = 26.67 gives 26 steps, each 4.0 / 26 ≈ 0.154 high before the
            // SysKernel.GeomoetryScale factor.
            double realStepHeight = floorHeight / layersCount * SysKernel.GeomoetryScale;

            // Including both ends gives layersCount + 1 evenly spaced points, e.g. 27 points for
            // 26 steps.
            path.ToNurbsCurve().DivideByCount(layersCount, true, out Point3d[] path_pts);

            // 创建实体 

            // 1.标准楼梯
            if (typeIndex == 0)
            {
                // Each division point contributes a lower and an upper point, forming a saw-tooth
                // profile in the XZ plane: i = 0 gives (0,0,0) and (0,0,h), and i = 1 gives
                // (x1,0,h) and (x1,0,2h).
                List<Point3d> tempPts = new List<Point3d>();
                for (int i = 0; i < path_pts.Length; i++)
                {
                    Point3d p3 = path_pts[i];
                    p3.Z = realStepHeight * i;
                    Point3d p4 = path_pts[i];
                    p4.Z = realStepHeight * (i + 1);
                    tempPts.Add(p3);
                    tempPts.Add(p4);
                }

                double verticalOutdis = bottomHeight;
                double outDis = t;

                // Dropping the last point makes the profile end on the top tread at height
                // layersCount·h instead of one riser above it.
                tempPts.RemoveAt(tempPts.Count - 1);

                var polyline4 = new Polyline(tempPts);
                // The underside runs straight from the first to the last profile point, lowered by
                // bottomHeight, giving the sloping soffit.
                Line botXZLine = new Line(tempPts[0], tempPts.Last());
                botXZLine.Transform(Transform.Translation(Vector3d.ZAxis * (verticalOutdis * -1)));

                var line7 = new Line(polyline4.ToNurbsCurve().PointAtStart, botXZLine.ToNurbsCurve().PointAtStart);
                var line8 = new Line(polyline4.ToNurbsCurve().PointAtEnd, botXZLine.ToNurbsCurve().PointAtEnd);
                // The two vertical closing lines join the steps and underside into one closed
                // outline; only the first joined curve is used.
                var curve9 = Curve.JoinCurves(new List<Curve>
                {
                    polyline4.ToNurbsCurve(),
                    botXZLine.ToNurbsCurve(),
                    line7.ToNurbsCurve(),
                    line8.ToNurbsCurve(),
                })[0];
                var curve10 = curve9.DuplicateCurve();
                // A copy moved across by StepWidth is lofted with the original and then capped,
                // giving a closed stair body.
                curve10.Transform(Transform.Translation(flipnum * Vector3d.YAxis * StepWidth));

                var surface = Brep.CreateFromLoft(new List<Curve>() { curve9, curve10 }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                surface = surface.CapPlanarHoles(tol);
                // Splitting at kinks makes each tread, riser and underside its own face, so each
                // can be morphed separately below.
                surface.Faces.SplitKinkyFaces(tol);

                // Side board base line follows the same diagonal. Its height covers handrail,
                // bottom thickness and one step, and it is shifted down by bottomHeight so it
                // starts at the soffit.
                Line handrailLine = new Line(tempPts[0], tempPts.Last());
                var surface2 = Surface.CreateExtrusion(handrailLine.ToNurbsCurve(), Vector3d.ZAxis * (handrailHeight + verticalOutdis + realStepHeight));
                surface2.Transform(Transform.Translation(Vector3d.ZAxis * (verticalOutdis * -1)));
                // OffsetBrep is called with a distance of -flipnum·outDis to make one side board.
                // brep5 is a copy moved by StepWidth + outDis to the opposite side of the stair.
                var brep4 = OffsetBrep(surface2.ToBrep(), -flipnum * outDis, false);

                var brep5 = brep4.DuplicateBrep();
                brep5.Transform(Transform.Translation(flipnum * Vector3d.YAxis * (StepWidth + outDis)));

                // 将对象变形
                var morph = new FlowSpaceMorph(path.ToNurbsCurve(), curve3, false, isFlip, false);
                morph.PreserveStructure = false;

                List<Brep> surface2Morph = new List<Brep>();
                // Faces are morphed one at a time. A face whose morph fails is left out of both
                // the preview mesh and the returned Breps.
                foreach (BrepFace f in surface.Faces)
                {
                    Brep s = f.DuplicateFace(false);

                    var success = morph.Morph(s);
                    if (success)
                    {
                        surface2Morph.Add(s);
                        meshes.Append(Mesh.CreateFromBrep(s, MeshingParameters.QualityRenderMesh)[0]);
                    }
                }

                // JoinBreps may return several pieces if morphed faces no longer meet within
                // tolerance; every piece is kept.
                Brep[] faces = Brep.JoinBreps(surface2Morph, tol);

                morph.Morph(brep4);
                morph.Morph(brep5);

                // 存储实体到容器
                stairBreps.AddRange(faces);
                stairBreps.Add(brep4);
                stairBreps.Add(brep5);

                // The side-board meshes are fully flipped, turning normals and face orientation,
                // before joining the preview.
                Mesh brep4Mesh = Mesh.CreateFromBrep(brep4, MeshingParameters.Default)[0];
                brep4Mesh.Flip(true, true, true);
                Mesh brep5Mesh = Mesh.CreateFromBrep(brep5, MeshingParameters.Default)[0];
                brep5Mesh.Flip(true, true, true);

                brep4Mesh.Compact();
                brep4Mesh.Normals.ComputeNormals();
                meshes.Append(brep4Mesh);
                meshes.Append(brep5Mesh);
                // Unweld splits vertices wherever adjacent faces differ by more than 0.1 radians,
                // so the preview shades with crisp edges.
                meshes.Unweld(0.1, true);
            }
            // 2.空踏步楼梯
            else if (typeIndex == 1)
            {
                // Open-step variant uses the same straight-to-spiral mapping.
                var morph = new FlowSpaceMorph(path.ToNurbsCurve(), curve3, false, isFlip, false);
                morph.PreserveStructure = false;

                // Step i runs from path_pts[i] to path_pts[i + 1] at height (i + 1)·h, so the
                // first tread already sits one step above the base.
                for (int i = 0; i < layersCount; i++)
                {
                    // Each tread rectangle spans StepWidth across Y and is extruded upward by 0.2
                    // of a step height into a capped slab, e.g. 0.031 thick for h ≈ 0.154.
                    Line line2 = new Line(path_pts[i], path_pts[i + 1]);
                    line2.Transform(Transform.Translation(Vector3d.ZAxis * (realStepHeight * (i + 1))));

                    // 生成踏板
                    Brep brep3 = Extrusion.Create(Surface.CreateExtrusion(line2.ToNurbsCurve(), flipnum * Vector3d.YAxis * StepWidth).ToBrep().Faces[0].OuterLoop.To3dCurve(), flipnum * realStepHeight * 0.2, true).ToBrep();
                    brep3.Faces.SplitKinkyFaces(2.3283064365386963E-10);
                    brep3.Compact();
                    morph.Morph(brep3);

                    // 将生成的踏板（实体）添加到容器中
                    stairBreps.Add(brep3);

                    // 生成mesh
                    Mesh[] meshes2 = Mesh.CreateFromBrep(brep3, MeshingParameters.QualityRenderMesh);
                    meshes.Append(meshes2);
                }

                // 支撑板子实心云
                var outDis = t;
                var verticalOutdis = bottomHeight;
                var height = handrailHeight;
                // pA sits one step above the start, and pB sits at floor height plus one step
                // above the end. This gives the diagonal line that the supporting boards follow.
                Point3d pA = path_pts[0];
                Point3d pB = path_pts[path_pts.Length - 1];
                pB.Transform(Transform.Translation(Vector3d.ZAxis * floorHeight));
                pA.Transform(Transform.Translation(Vector3d.ZAxis * realStepHeight));
                pB.Transform(Transform.Translation(Vector3d.ZAxis * realStepHeight));
                var line3 = new Line(pA, pB);
                // The support board hangs down from that diagonal by bottomHeight plus one step.
                // It is offset by flipnum·outDis, and a copy is moved across by StepWidth + outDis
                // for the other side.
                var Surface2 = Surface.CreateExtrusion(line3.ToNurbsCurve(), Vector3d.ZAxis * (verticalOutdis + realStepHeight) * -1);
                var brep5 = OffsetBrep(Surface2.ToBrep(), flipnum * outDis, false);
                var brep6 = brep5.DuplicateBrep();
                brep6.Transform(Transform.Translation(flipnum * Vector3d.YAxis * (StepWidth + outDis)));

                morph.Morph(brep5);
                morph.Morph(brep6);

                // 将生成的楼梯（实体）添加到容器中
                stairBreps.Add(brep5);
                stairBreps.Add(brep6);

                // 生成mesh
                meshes.Append(Mesh.CreateFromBrep(brep5, MeshingParameters.QualityRenderMesh));
                meshes.Append(Mesh.CreateFromBrep(brep6, MeshingParameters.QualityRenderMesh));

                // 支撑板栏杆实心云
                Curve curve4 = line3.ToNurbsCurve().DuplicateCurve(); ;
                Curve curve5 = line3.ToNurbsCurve().DuplicateCurve(); ;
                curve5.Transform(Transform.Translation(flipnum * Vector3d.YAxis * StepWidth));
                Brep brep7 = Surface.CreateExtrusion(curve4, Vector3d.ZAxis * height).ToBrep();
                Brep brep8 = Surface.CreateExtrusion(curve5, Vector3d.ZAxis * height).ToBrep();
                brep7.Transform(Transform.Translation(Vector3d.YAxis * -outDis * 0.5 * flipnum));
                brep8.Transform(Transform.Translation(Vector3d.YAxis * outDis * 0.5 * flipnum));

                morph.Morph(brep7);
                morph.Morph(brep8);

                // 将生成的扶手（实体）添加到容器中
                stairBreps.Add(brep7);
                stairBreps.Add(brep8);

                meshes.Append(Mesh.CreateFromBrep(brep7, MeshingParameters.QualityRenderMesh));
                meshes.Append(Mesh.CreateFromBrep(brep8, MeshingParameters.QualityRenderMesh));
            }

            // Holds every preview mesh appended above; the matching solids were returned through
            // stairBreps.
            return meshes;
        }
    }
}
