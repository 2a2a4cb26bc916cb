/*
 * Builds a stair in Rhino from a base surface, a set of step-dividing curves and a guide curve.
 * RunCommand collects the three inputs and then loops on a command-line prompt whose numeric
 * options and flip toggle rebuild a translucent preview mesh on each change. When the user presses
 * Enter, it bakes the real geometry. stairGenerator and stairGeneratorForView run the same
 * pipeline: split the surface into treads, order them along the guide curve, lift them step by
 * step, and turn the boundary edges into sloped rail curves via stairCurveGenerator. The four
 * static last* fields carry option values in meters between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using System.Drawing;
using Rhino.Input;

namespace RenmeTor.Architectrue
{
    /// <summary>
    /// Rhino command that previews the stair while the options are edited and adds the final breps
    /// to the document when the user confirms.
    /// </summary>
    public class rsStairBySteps : Command
    {
        /// <summary>
        /// Help action for the command; it hands a help page address to OpenUrl.
        /// </summary>
        protected override void OnHelp()
        {
            string funcionName = funcionName = "https://www.stairhelp.example/detail/58";
            // 打开外部URL链接
            OpenUrl(funcionName);
        }

        /// <summary>
        /// Shell-executes the address so the system default browser handles it. Any exception is
        /// caught and reported on the command line, so a missing browser never aborts Rhino.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                // 使用 Process.Start 打开默认浏览器中的URL
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 如果打开URL失败，打印错误信息
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        /// <summary>
        /// Rhino constructs the command once and stores that instance here.
        /// </summary>
        public rsStairBySteps()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsStairBySteps Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "rsStairBySteps"; }
        }


        /// <summary>
        /// The flow is fixed: base brep, then step curves, then guide curve, then the option loop,
        /// then baking. Returning early at any selection leaves the document unchanged.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double tor = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            string floor_zone_srf_promt;
            string select_step_cruvs_promt;
            string guide_crv_promt;
            string floorHeight_prompt;
            string handRailHeight_prompt;
            string stepHeight_prompt;
            string bottomStepHeight_prompt;
            string flip_prompt;
            string prompt_enter;



            // The prompt language follows Rhino's UI language: a two-letter code of "zh" selects
            // Chinese prompts, and any other language selects English.
            if (new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {

                floor_zone_srf_promt = "选择楼梯基础面";
                select_step_cruvs_promt = "选取楼梯踏步分割线";
                guide_crv_promt = "选择方向参考线";
                floorHeight_prompt = "层高";
                handRailHeight_prompt = "扶手高度";
                stepHeight_prompt = "踏板厚度";
                bottomStepHeight_prompt = "底部高度";
                flip_prompt = "翻转";
                prompt_enter = "点击回车生成楼梯";
            }
            else
            {
                floor_zone_srf_promt = "Please select base srf for stair";
                select_step_cruvs_promt = "Pleasse select step crvs";
                guide_crv_promt = "Please select guide crv";
                floorHeight_prompt = "FloorHeight";
                handRailHeight_prompt = "HandrailHeight";
                stepHeight_prompt = "StepThickness";
                bottomStepHeight_prompt = "BottomHeight";
                flip_prompt = "Flip";
                prompt_enter = "press enter to continue";
            }




            // This is the factor from meters to model units, so the stored meter values can be
            // shown in model units. For example, a 4 m floor height in a millimeter document
            // becomes 4 × 1000 = 4000.
            double docUnitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);


            // Only a brep can be picked here; its edges and its split pieces drive every later
            // step.
            Result getSurface = RhinoGet.GetOneObject(floor_zone_srf_promt, true, ObjectType.Brep, out ObjRef obj_ref);
            if (getSurface != Result.Success) return getSurface;

            Brep floorZone = obj_ref.Brep();
            if (floorZone == null) return Result.Failure;


            /////////////////

            List<Curve> splitCrvs = new List<Curve> { };
            // Group selection is allowed and at least one curve is required, with no upper limit.
            // These curves cut the base surface into treads, and they also split the boundary
            // edges into rail segments.
            GetObject getObject = new GetObject();
            getObject.SetCommandPrompt(select_step_cruvs_promt);
            getObject.GroupSelect = true;
            getObject.GeometryFilter = ObjectType.Curve;
            // A cancel or any non-object result ends the command with the getter's own result.
            if (getObject.GetMultiple(1, 0) != GetResult.Object) return getObject.CommandResult();
            foreach (ObjRef objref in getObject.Objects())
            {
                splitCrvs.Add(objref.Curve());
            }


            /////////////////

            Result getGuideCurve = RhinoGet.GetOneObject(guide_crv_promt, true, ObjectType.Curve, out ObjRef guideCrvObj);
            if (getGuideCurve != Result.Success) return getGuideCurve;

            Curve guideCrv = guideCrvObj.Curve();
            if (guideCrv == null) return Result.Failure;


            //-----
            double floorHeight = lastFloorHeight * docUnitScale;
            double handRailHeight = lastHandrailHeight * docUnitScale;
            double stepHeight = lastStepHeight * docUnitScale;
            double bottomHeight = lastBottomHeight * docUnitScale;
            // The flip state is not persisted and always starts off. The heights start from the
            // stored meter values scaled to model units.
            bool ifFlip = false;


            using (GetString go = new GetString())
            {
                go.SetCommandPrompt(prompt_enter);
                go.AcceptNothing(true);

                // Each option has a lower limit of 0.01, so no height or thickness can be set to
                // zero or below at the prompt.
                OptionDouble floorHeightDouble = new OptionDouble(floorHeight, true, 0.01);
                OptionDouble handRailHeightDouble = new OptionDouble(handRailHeight, true, 0.01);
                OptionDouble stepHeightDouble = new OptionDouble(stepHeight, true, 0.01);
                OptionDouble bottomHeightDouble = new OptionDouble(bottomHeight, true, 0.01);

                // The toggle shows "N" when false and "Y" when true.
                OptionToggle flipToggle = new OptionToggle(ifFlip, "N", "Y");

                go.AddOptionDouble(floorHeight_prompt, ref floorHeightDouble);
                go.AddOptionDouble(handRailHeight_prompt, ref handRailHeightDouble);
                go.AddOptionDouble(stepHeight_prompt, ref stepHeightDouble);
                go.AddOptionDouble(bottomStepHeight_prompt, ref bottomHeightDouble);
                go.AddOptionToggle(flip_prompt, ref flipToggle);



                // The conduit is declared outside the try, so the finally block can switch off
                // whichever preview is still live when the loop exits or throws.
                DrawOrangeMeshConduit conduit = null;
                try
                {
                    // The stored guide curve is never reversed during preview. Only this duplicate
                    // is reversed when the flip toggle is on.
                    Curve guideCurve_copy = guideCrv.DuplicateCurve();
                    if (flipToggle.CurrentValue)
                    {
                        guideCurve_copy.Reverse();
                    }

                    // The initial preview is built from the current option values before the first
                    // prompt appears, so the user sees the stair straight away.
                    conduit = new DrawOrangeMeshConduit(
                            stairGeneratorForView(floorZone, splitCrvs, guideCrv, floorHeightDouble.CurrentValue, handRailHeightDouble.CurrentValue, bottomHeightDouble.CurrentValue, stepHeightDouble.CurrentValue, false))
                    {
                        Enabled = true
                    };

                    doc.Views.Redraw();
                    // Each pass blocks on the prompt. An option change rebuilds the preview, Enter
                    // ends the loop, and anything that is not a success result leaves the command.
                    while (true)
                    {
                        GetResult res = go.Get();

                        // The old preview is removed before the result is examined, so a cancel
                        // never leaves a stale mesh on screen.
                        if (conduit != null) 
                        {
                            conduit.Enabled = false;
                            conduit.Dispose();
                            conduit = null;
                        }

                        // Esc or any other non-success result returns here, before any geometry is
                        // added or any values are saved.
                        if (go.CommandResult() != Result.Success)
                            return go.CommandResult();

                        // A fresh duplicate is taken on every pass. Reversing the same copy twice
                        // would cancel the flip after two option changes.
                        if (res == GetResult.Option || res == GetResult.Nothing)
                        {

                            guideCurve_copy = guideCrv.DuplicateCurve();
                            if (flipToggle.CurrentValue)
                            {
                                guideCurve_copy.Reverse();
                            }

                            if (res == GetResult.Option)
                            {
                                conduit = new DrawOrangeMeshConduit(
                                stairGeneratorForView(floorZone, splitCrvs, guideCurve_copy, floorHeightDouble.CurrentValue, handRailHeightDouble.CurrentValue, bottomHeightDouble.CurrentValue, stepHeightDouble.CurrentValue, false))
                                {
                                    Enabled = true
                                };
                                doc.Views.Redraw();
                            }

                            else if (res == GetResult.Nothing)
                            {
                                // Enter with no input accepts the current settings. No new preview
                                // is built, because baking follows immediately.
                                break;
                            }
                        }

                    }
                    RhinoApp.WriteLine("成功生成楼梯");

                    // The option values are copied out only after a successful Enter, so a
                    // cancelled run leaves the stored values unchanged.
                    floorHeight = floorHeightDouble.CurrentValue;
                    handRailHeight = handRailHeightDouble.CurrentValue;
                    stepHeight = stepHeightDouble.CurrentValue;
                    bottomHeight = bottomHeightDouble.CurrentValue;
                    ifFlip = flipToggle.CurrentValue;
                } finally
                {
                    if (conduit != null)
                    {
                        try { conduit.Enabled = false; } catch { }
                        conduit.Dispose();
                        conduit = null;
                        doc.Views.Redraw();
                    }
                }


            }

            //-----
            lastFloorHeight = floorHeight / docUnitScale;
            // Values are divided back to meters before they are stored. The next run in a document
            // with different units then shows the same physical size.
            lastHandrailHeight = handRailHeight / docUnitScale;
            lastStepHeight = stepHeight / docUnitScale;
            lastBottomHeight = bottomHeight / docUnitScale;
            // The flip is applied to the selected guide curve itself, just before baking. This
            // reverses which end of the guide the lowest tread sits at.
            if (ifFlip == true)
            {
                guideCrv.Reverse();
            }

            // Each brep returned by the generator is added as a separate document object.
            foreach (Brep brep in stairGenerator(floorZone, splitCrvs, guideCrv, floorHeight, handRailHeight, bottomHeight, stepHeight))
            {
                RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
            }

            return Result.Success;
        }


        /// <summary>
        /// These are defaults in meters, shared by every run in the session and overwritten after
        /// each successful run.
        /// </summary>
        public static double lastFloorHeight = 4;
        public static double lastHandrailHeight = 1.1;
        public static double lastStepHeight = 0.15;
        public static double lastBottomHeight = 0.4;




        /// <summary>
        /// Returns the tread slabs followed by the joined railing breps. fh is the total rise, hh
        /// is the rail height above the stepped line, bh lowers that line, and sh is the tread
        /// thickness.
        /// </summary>
        public static List<Brep> stairGenerator(Brep srf, List<Curve> stepCrvs, Curve gd, double fh, double hh, double bh, double sh)
        {
            //---convert unit scaling factor
            double docUnitScale;
            // This maps the model unit to a factor from meters. For example, Millimeters gives
            // 1000, so 1.1 m later becomes 1100. Any unit not listed falls back to 1, which treats
            // the model as meters.
            switch (RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case UnitSystem.Meters:
                    docUnitScale = 1;
                    break;
                case UnitSystem.Centimeters:
                    docUnitScale = 100;
                    break;
                case UnitSystem.Millimeters:
                    docUnitScale = 1000;
                    break;
                case UnitSystem.Feet:
                    docUnitScale = 3.28084;
                    break;
                case UnitSystem.Inches:
                    docUnitScale = 39.3701;
                    break;
                case UnitSystem.Yards:
                    docUnitScale = 1.09361;
                    break;
                default:
                    docUnitScale = 1;
                    break;
            }
            //---convert unit scaling factor


            Brep[] split_brp = srf.Split(stepCrvs, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // Each split piece is reduced to the guide-curve parameter closest to its area
            // centroid. Sorting those parameters orders the treads along the guide direction.
            List<double> x_values = new List<double> { };
            foreach (Brep brp in split_brp)
            {
                Point3d centroid = AreaMassProperties.Compute(brp).Centroid;
                gd.ClosestPoint(centroid, out double out_par);
                x_values.Add(out_par);
            }

            List<int> sorted_index = new List<int> { };
            // sorted_index lists the indices into split_brp in sorted order. The next loop
            // reorders the pieces with it.
            Rs_Functions.Rs_Functions.SortList(x_values, out sorted_index);

            List<Brep> sorted_brp = new List<Brep> { };
            for (int i = 0; i < sorted_index.Count; i++)
            {
                sorted_brp.Add(split_brp[sorted_index[i]]);
            }


            List<Brep> steps = new List<Brep> { };
            List<Brep> voids = new List<Brep> { };


            // The rise is divided evenly among the pieces. With fh = 4 and 20 pieces, each step is
            // 0.2 higher; piece 0 sits at 0.2 and piece 19 at 4.0, so the top tread reaches the
            // full floor height.
            double step_fh = fh / sorted_brp.Count;
            for (int i = 0; i < sorted_brp.Count; i++)
            {
                Brep good_see_steps = sorted_brp[i].DuplicateBrep();
                // The translation is applied to a duplicate, so the split pieces and the input
                // surface stay where they are.
                good_see_steps.Transform(Transform.Translation(step_fh * (i + 1) * Vector3d.ZAxis));

                // The first face of each lifted tread is extruded down by sh into a capped solid.
                // That solid is the visible tread slab that gets returned.
                Brep bad_see_steps = good_see_steps.DuplicateBrep().Faces[0].CreateExtrusion(new Line(Point3d.Origin, Vector3d.ZAxis * -sh).ToNurbsCurve(), true);

                steps.Add(good_see_steps); voids.Add(bad_see_steps);
            }

            List<Curve> cutterCrvs = new List<Curve> { };
            // Boundary edges decide where the rails go. Each edge is first oriented so it runs the
            // same way as the guide curve.
            foreach (BrepEdge edge in srf.Edges)
            {
                Curve edge_dup = edge.DuplicateCurve();

                Point3d edge_dup_ptStart = edge_dup.PointAtStart, edge_dup_ptEnd = edge_dup.PointAtEnd;
                gd.ClosestPoint(edge_dup_ptStart, out double prm_start); gd.ClosestPoint(edge_dup_ptEnd, out double prm_end);

                // An edge whose start projects further along the guide than its end is reversed.
                // After this, all kept edges point along the guide.
                if (prm_start > prm_end) edge_dup.Reverse();

                edge_dup.ClosestPoints(gd, out Point3d a, out Point3d b);
                // Edges that come within ten times the tolerance of the guide curve are dropped.
                // Only edges clear of the guide become rail paths.
                if (a.DistanceTo(b) > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 10) cutterCrvs.Add(edge_dup);

            }
            // Joining merges touching edges into longer rail paths. A rectangular run, for
            // example, leaves its two long sides as separate curves.
            cutterCrvs = Curve.JoinCurves(cutterCrvs).ToList();



            // This is 1.1 m in model units. It separates long rail segments from short ones after
            // splitting at the step curves.
            double threshhold = 1.1 * docUnitScale;


            List<Curve> stairCrvs = new List<Curve> { };
            foreach (Curve crv in cutterCrvs)
            {

                // Each rail path is cut at the step curves, giving roughly one segment per tread
                // crossing.
                List<Curve> newCrvs = Rs_Functions.Rs_Functions.splitCrvByCrvs(crv, stepCrvs);
                List<Curve> shortCrvs = new List<Curve> { };
                List<Curve> longCrvs = new List<Curve> { };

                foreach (Curve newCrv in newCrvs)
                {
                    // Segments longer than the threshold go into shortCrvs. Those at or below the
                    // threshold go into longCrvs, and only those are rejoined below.
                    if (newCrv.GetLength() > threshhold)
                        shortCrvs.Add(newCrv);
                    else
                        longCrvs.Add(newCrv);
                }

                // The rejoined segments at or under the threshold are each turned into one sloped
                // rail curve, keeping their direction.
                foreach (Curve newCrv in Curve.JoinCurves(longCrvs).ToList())
                {
                    Curve newStair1 = stairCurveGenerator(newCrv, steps, crv.PointAtStart);
                    stairCrvs.Add(newStair1);
                }

                // Each segment over the threshold is reversed before it is turned into a rail
                // curve.
                foreach (Curve newCrv in shortCrvs)
                {
                    newCrv.Reverse();
                    Curve newStair2 = stairCurveGenerator(newCrv, steps, crv.PointAtStart);
                    stairCrvs.Add(newStair2);
                }
            }

            List<Brep> lofts = new List<Brep> { };

            foreach (Curve stair in stairCrvs)
            {
                // The whole rail line is lowered by bh before the handrail height is added.
                stair.Transform(Transform.Translation(Vector3d.ZAxis * -bh));
                Curve stair_dup = stair.DuplicateCurve();

                // The copy is raised by hh, so the loft between the two curves forms a vertical
                // balustrade strip hh tall.
                stair_dup.Transform(Transform.Translation(Vector3d.ZAxis * hh));

                List<Curve> pairs = new List<Curve> { };
                pairs.Add(stair); pairs.Add(stair_dup);

                // Each rail curve and its raised copy are lofted as an open, normal loft. One pair
                // can give more than one brep, so all results are added.
                lofts.AddRange(Brep.CreateFromLoft(pairs, Point3d.Unset, Point3d.Unset, Rhino.Geometry.LoftType.Normal, false).ToList());

            }

            // Joining within tolerance merges adjacent rail strips into fewer breps.
            List<Brep> optimized_lofts = Brep.JoinBreps(lofts, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).ToList();

            // The slabs come first and the rails after. The lifted tread surfaces in steps are
            // used only for height probing and are not returned.
            List<Brep> results = new List<Brep> { };
            results.AddRange(voids);
            results.AddRange(optimized_lofts);

            return results;

        }
        /// <summary>
        /// A display conduit that draws one preview mesh in orange at 0.4 transparency. It also
        /// implements IDisposable, so the command can switch it off in a finally block.
        /// </summary>
        private class DrawOrangeMeshConduit : DisplayConduit, IDisposable
        {
            private readonly Mesh m_mesh;
            private readonly System.Drawing.Color m_color;
            /// <summary>
            /// The display material is built once in the constructor and reused for every shaded
            /// draw.
            /// </summary>
            private readonly DisplayMaterial m_material;
            private readonly BoundingBox m_bbox;
            private readonly bool m_hasBBox;


            /// <summary>
            /// A null or invalid mesh still creates the conduit, but nothing is drawn and no
            /// bounding box is added.
            /// </summary>
            public DrawOrangeMeshConduit(Mesh mesh)
            {
                m_mesh = mesh;
                m_color = Color.Orange;
                m_material = new DisplayMaterial();
                m_material.Diffuse = m_color;
                m_material.Transparency = 0.4;
                // The bounding box is cached once here, instead of being recomputed on every
                // redraw.
                if (m_mesh != null && m_mesh.IsValid)
                {
                    m_bbox = m_mesh.GetBoundingBox(true);
                    m_hasBBox = true;
                }
            }

            // 实现 IDisposable，确保无论如何都能关闭预览
            public void Dispose()
            {
                // Each step is wrapped separately, so a failure to disable the conduit does not
                // stop the redraw that clears it from the viewports.
                try { if (this.Enabled) this.Enabled = false; } catch { }
                try { RhinoDoc.ActiveDoc?.Views?.Redraw(); } catch { }
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Adding the mesh box to the scene bounds stops the preview from being clipped when it
            /// lies outside existing objects.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                if (m_hasBBox) e.IncludeBoundingBox(m_bbox);
            }

            /// <summary>
            /// The mesh is drawn before document objects, in every viewport where the conduit is
            /// enabled.
            /// </summary>
            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);

                if (m_mesh == null || !m_mesh.IsValid)
                    return;

                // Wireframe 视口时只画线框
                if (e.Display.Viewport.DisplayMode.EnglishName.ToLower() == "wireframe")
                {
                    e.Display.DrawMeshWires(m_mesh, m_color);
                    return;
                }
                // 否则绘制半透明橙色网格
                e.Display.DrawMeshShaded(m_mesh, m_material);
            }
        }
        /// <summary>
        /// Runs the same pipeline as stairGenerator but returns one mesh for preview instead of
        /// breps. When ifFlip is true, it reverses the passed guide curve in place.
        /// </summary>
        public static Mesh stairGeneratorForView(Brep srf, List<Curve> stepCrvs, Curve gd, double fh, double hh, double bh, double sh, bool ifFlip)
        {

            if (ifFlip == true)
            {
                gd.Reverse();
            }

            //---convert unit scaling factor
            double docUnitScale;
            switch (RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case UnitSystem.Meters:
                    docUnitScale = 1;
                    break;
                case UnitSystem.Centimeters:
                    docUnitScale = 100;
                    break;
                case UnitSystem.Millimeters:
                    docUnitScale = 1000;
                    break;
                case UnitSystem.Feet:
                    docUnitScale = 3.28084;
                    break;
                case UnitSystem.Inches:
                    docUnitScale = 39.3701;
                    break;
                case UnitSystem.Yards:
                    docUnitScale = 1.09361;
                    break;
                default:
                    docUnitScale = 1;
                    break;
            }
            //---convert unit scaling factor


            Brep[] split_brp = srf.Split(stepCrvs, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // Tread ordering, lifting, slab extrusion and rail construction below repeat
            // stairGenerator step for step, so the preview matches what gets baked.
            List<double> x_values = new List<double> { };
            foreach (Brep brp in split_brp)
            {
                Point3d centroid = AreaMassProperties.Compute(brp).Centroid;
                gd.ClosestPoint(centroid, out double out_par);
                x_values.Add(out_par);
            }

            List<int> sorted_index = new List<int> { };
            Rs_Functions.Rs_Functions.SortList(x_values, out sorted_index);

            List<Brep> sorted_brp = new List<Brep> { };
            for (int i = 0; i < sorted_index.Count; i++)
            {
                sorted_brp.Add(split_brp[sorted_index[i]]);
            }


            List<Brep> steps = new List<Brep> { };
            List<Brep> voids = new List<Brep> { };


            double step_fh = fh / sorted_brp.Count;
            for (int i = 0; i < sorted_brp.Count; i++)
            {
                Brep good_see_steps = sorted_brp[i].DuplicateBrep();
                good_see_steps.Transform(Transform.Translation(step_fh * (i + 1) * Vector3d.ZAxis));

                Brep bad_see_steps = good_see_steps.DuplicateBrep().Faces[0].CreateExtrusion(new Line(Point3d.Origin, Vector3d.ZAxis * -sh).ToNurbsCurve(), true);

                steps.Add(good_see_steps); voids.Add(bad_see_steps);
            }

            List<Curve> cutterCrvs = new List<Curve> { };
            foreach (BrepEdge edge in srf.Edges)
            {
                Curve edge_dup = edge.DuplicateCurve();

                Point3d edge_dup_ptStart = edge_dup.PointAtStart, edge_dup_ptEnd = edge_dup.PointAtEnd;
                gd.ClosestPoint(edge_dup_ptStart, out double prm_start); gd.ClosestPoint(edge_dup_ptEnd, out double prm_end);

                if (prm_start > prm_end) edge_dup.Reverse();

                edge_dup.ClosestPoints(gd, out Point3d a, out Point3d b);
                if (a.DistanceTo(b) > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 10) cutterCrvs.Add(edge_dup);

            }
            cutterCrvs = Curve.JoinCurves(cutterCrvs).ToList();



            double threshhold = 1.1 * docUnitScale;


            List<Curve> stairCrvs = new List<Curve> { };
            foreach (Curve crv in cutterCrvs)
            {

                List<Curve> newCrvs = Rs_Functions.Rs_Functions.splitCrvByCrvs(crv, stepCrvs);
                List<Curve> shortCrvs = new List<Curve> { };
                List<Curve> longCrvs = new List<Curve> { };

                foreach (Curve newCrv in newCrvs)
                {
                    if (newCrv.GetLength() > threshhold)
                        shortCrvs.Add(newCrv);
                    else
                        longCrvs.Add(newCrv);
                }

                foreach (Curve newCrv in Curve.JoinCurves(longCrvs).ToList())
                {
                    Curve newStair1 = stairCurveGenerator(newCrv, steps, crv.PointAtStart);
                    stairCrvs.Add(newStair1);
                }

                foreach (Curve newCrv in shortCrvs)
                {
                    newCrv.Reverse();
                    Curve newStair2 = stairCurveGenerator(newCrv, steps, crv.PointAtStart);
                    stairCrvs.Add(newStair2);
                }
            }

            List<Brep> lofts = new List<Brep> { };

            foreach (Curve stair in stairCrvs)
            {
                stair.Transform(Transform.Translation(Vector3d.ZAxis * -bh));
                Curve stair_dup = stair.DuplicateCurve();

                stair_dup.Transform(Transform.Translation(Vector3d.ZAxis * hh));

                List<Curve> pairs = new List<Curve> { };
                pairs.Add(stair); pairs.Add(stair_dup);

                lofts.AddRange(Brep.CreateFromLoft(pairs, Point3d.Unset, Point3d.Unset, Rhino.Geometry.LoftType.Normal, false).ToList());

            }

            List<Brep> optimized_lofts = Brep.JoinBreps(lofts, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).ToList();

            // The slabs are meshed before the rails, in the same order that stairGenerator returns
            // them.
            List<Brep> brep_results = new List<Brep> { };
            brep_results.AddRange(voids);
            brep_results.AddRange(optimized_lofts);



            // Every brep is meshed with default parameters, and all the pieces are appended into
            // one mesh, so the conduit draws a single object.
            Mesh mesh_results = new Mesh();
            foreach (Brep brep in brep_results)
            {
                mesh_results.Append(Mesh.CreateFromBrep(brep, MeshingParameters.Default));
            }


            return mesh_results;



        }
        /// <summary>
        /// Turns a flat rail segment c into a sloped curve that follows c in plan. It rises or
        /// falls between tread heights found at the segment's two ends. guideCrvStartPt supplies
        /// only the Z of the flow reference line.
        /// </summary>
        public static Curve stairCurveGenerator(Curve c, List<Brep> steps, Point3d guideCrvStartPt)
        {
            double docUnitScale;
            switch (RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case UnitSystem.Meters:
                    docUnitScale = 1;
                    break;
                case UnitSystem.Centimeters:
                    docUnitScale = 100;
                    break;
                case UnitSystem.Millimeters:
                    docUnitScale = 1000;
                    break;
                case UnitSystem.Feet:
                    docUnitScale = 3.28084;
                    break;
                case UnitSystem.Inches:
                    docUnitScale = 39.3701;
                    break;
                case UnitSystem.Yards:
                    docUnitScale = 1.09361;
                    break;
                default:
                    docUnitScale = 1;
                    break;
            }

            // The heights are sampled above the segment's start and end. From each end, a vertical
            // probe 30 m long in model units is fired upward.
            Point3d startPt = c.PointAtStart, endPt = c.PointAtEnd;
            List<Point3d> stPts = new List<Point3d> { };
            List<Point3d> edPts = new List<Point3d> { };


            foreach (Brep brp in steps)
            {
                // The line goes up from startPt by 30 m in model units. It is intersected with
                // every lifted tread, and the hit points are collected.
                Line vert = new Line(startPt, Vector3d.ZAxis * 30 * docUnitScale);
                Intersection.CurveBrep(vert.ToNurbsCurve(), brp, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out Curve[] crvs, out Point3d[] pts);

                // Steps the probe misses contribute nothing. At least one step must be hit above
                // each end, or the indexing below has no point to take.
                if (pts.Length != 0)
                    stPts.AddRange(pts);
            }

            foreach (Brep brp in steps)
            {
                Line vert = new Line(endPt, Vector3d.ZAxis * 30 * docUnitScale);
                Intersection.CurveBrep(vert.ToNurbsCurve(), brp, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out Curve[] crvs, out Point3d[] pts);

                if (pts.Length != 0)
                    edPts.AddRange(pts);
            }

            List<double> zZ_stPt = new List<double> { };

            foreach (Point3d pt in stPts)
            {
                zZ_stPt.Add(pt.Z);
            }

            List<int> zZ_sorted_index_stPt = new List<int> { };
            Rs_Functions.Rs_Functions.SortList(zZ_stPt, out zZ_sorted_index_stPt);

            // top_pt is the start hit at the first sorted index of the Z values.
            Point3d top_pt = stPts[zZ_sorted_index_stPt[0]];


            List<double> zZ_edPt = new List<double> { };

            foreach (Point3d pt in edPts)
            {
                zZ_edPt.Add(pt.Z);
            }

            List<int> zZ_sorted_index_edPt = new List<int> { };
            Rs_Functions.Rs_Functions.SortList(zZ_edPt, out zZ_sorted_index_edPt);

            // bottom_pt is the end hit at the last sorted index of the Z values.
            Point3d bottom_pt = edPts[zZ_sorted_index_edPt[edPts.Count - 1]];





            Line fromLine = new Line(top_pt, bottom_pt);
            // toLine is a straight 10-unit reference along X at the height of guideCrvStartPt. The
            // flow maps its length onto the length of c.
            Line toLine = new Line(new Point3d(0, 0, guideCrvStartPt.Z), new Point3d(10, 0, guideCrvStartPt.Z));



            // The target line spans the same X range, 0 to 10, but slopes from top_pt's height to
            // bottom_pt's height. Once flowed, that slope runs along c.
            Point3d ptMorphTo_start = new Point3d(0, 0, top_pt.Z);
            Point3d ptMorphto_end = new Point3d(10, 0, bottom_pt.Z);

            Line ltMorphTo = new Line(ptMorphTo_start, ptMorphto_end);

            GeometryBase gMorphTarget = ltMorphTo.ToNurbsCurve();




            // The flow is not stretched: geometry along toLine is carried onto c, and the sloped
            // line is modified in place.
            Rhino.Geometry.Morphs.FlowSpaceMorph morphFlow = new Rhino.Geometry.Morphs.FlowSpaceMorph(toLine.ToNurbsCurve(), c, false);
            morphFlow.Morph(gMorphTarget);


            // The morphed line is returned as the rail curve for this segment.
            return gMorphTarget as Curve;
        }
    }
}
