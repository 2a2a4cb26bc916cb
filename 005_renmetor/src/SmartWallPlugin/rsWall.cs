/*
 * Provides two Rhino commands for drawing walls as Breps. rsWall takes a start point and options,
 * then chains line, arc or spline segments, each turned into a wall by CreateWall; it can instead
 * convert existing curves or absorb solids as cut-outs into a chosen wall. rsWallExtend extends
 * picked walls to one boundary wall. Width, height, offset and draw mode sit in static fields, so
 * they carry over between runs and are written back whenever an option changes in any prompt. The
 * three GetPoint jigs preview the wall under the cursor and share IWallJig, so option changes can
 * be pushed into whichever jig is active.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;


namespace SmartWallPlugin
{
    // ================================================================
    //  rsWall
    // ================================================================
    public class rsWall : Command
    {
        // Persist between runs
        private static double _width = 0.2;  // default for meters (200mm)
        private static double _height = 3.0; // default for meters (3000mm)
        private static double _offset = 0.0;
        private static DrawMode _currentMode = DrawMode.Line;
        /// <summary>
        /// Unlike the settings above, this is instance state. Each Get*Wall method sets it to the
        /// raw picked end just before returning a curve, and RunCommand reads it to chain the next
        /// segment.
        /// </summary>
        private Point3d _pickedEnd = Point3d.Unset;

        /// <summary>
        /// The numeric value of a mode doubles as the selected index of the Mode option list, so
        /// the order Line, Arc, Spline must match the order of every mode label array.
        /// </summary>
        private enum DrawMode { Line, Arc, Spline }

        /// <summary>
        /// Opens the command's help page through the shell.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/48";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Shell execution lets the operating system choose the handler for the address.
                // Any failure is printed to the command line instead of propagating out of the
                // help request.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public override string EnglishName => "rsWall";

        /// <summary>
        /// LanguageIdentifier is a numeric locale id. Comparing only the two-letter language code
        /// makes every Chinese locale variant select the Chinese prompts.
        /// </summary>
        private bool IsChinese()
        {
             return new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
        }

        /// <summary>
        /// Runs in three phases. It rescales the persisted defaults if the document units changed,
        /// then gathers options and a start point or hands off to convert or boolean mode. Finally
        /// it loops over drawing segments, each chained from the previous picked end, until a
        /// segment prompt returns no curve.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // === 0. Auto-detect unit change and reset defaults ===
            Rhino.UnitSystem currentUnits = doc.ModelUnitSystem;
            // Skip reset if units are unset or None
            if (currentUnits != (Rhino.UnitSystem)255 && currentUnits != 0) 
            {
                // Scale from millimeters to document units
                double unitToMm = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, currentUnits);
                
                // Only reset if the current width doesn't fit the current unit scale
                if (unitToMm > 2.3283064365386963e-10)
                {
                    // UnitScale(Millimeters, current) is the factor that turns millimeters into
                    // document units, so 200 mm and 3000 mm become the expected width and height,
                    // each multiplied by RenmeTor.SysKernel.GeomoetryScale. In meters the factor
                    // is 0.001, giving 0.2 and 3.0 times that multiplier.
                    double targetWidth = 200.0 * unitToMm * RenmeTor.SysKernel.GeomoetryScale;
                    double targetHeight = 3000.0 * unitToMm * RenmeTor.SysKernel.GeomoetryScale;
                    
                    // Reset if current value is way off (indicating a unit switch happened)
                    if (Math.Abs(_width) < targetWidth * 0.1 || Math.Abs(_width) > targetWidth * 10.0)
                    {
                        // Example: a width of 0.2 is carried over from a meter document into a
                        // millimeter one, with the multiplier at 1. The target is 200, and 0.2 is
                        // below 20, so width, height and offset are all reset. Only width is
                        // tested, so height changes only together with it.
                        string unitName = currentUnits.ToString();
                        RhinoApp.WriteLine($"[SmartWall] Unit change detected. Resetting defaults for {unitName} (W:{targetWidth:F2}, H:{targetHeight:F2}).");
                        _width = targetWidth;
                        _height = targetHeight;
                        _offset = 0.0;
                    }
                }
            }

            // Labels for the first prompt are chosen once here. The segment prompts build their
            // own labels through AddCommonOptions and IsChinese.
            string prompt, modeLine, modeArc, modeSpline, optionMode, optionConvert, optionBoolean, optionWidth, optionHeight, optionOffset;
            if (new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                prompt = "开始绘制墙体"; modeLine = "直线"; modeArc = "弧线"; modeSpline = "样条曲线";
                optionMode = "模式"; optionConvert = "转换曲线"; optionBoolean = "布尔开洞";
                optionWidth = "墙宽"; optionHeight = "墙高"; optionOffset = "偏移";
            }
            else
            {
                prompt = "Start of wall"; modeLine = "Line"; modeArc = "Arc"; modeSpline = "Spline";
                optionMode = "Mode"; optionConvert = "ConvertCurve"; optionBoolean = "AddBoolean";
                optionWidth = "Width"; optionHeight = "Height"; optionOffset = "Offset";
            }

            // === 1. SHARED OPTIONS ===
            Point3d start = Point3d.Unset;
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(prompt);

            // Each option starts from the persisted value. Rhino updates the OptionDouble when the
            // user edits it, and the loop below copies it back into the static fields.
            OptionDouble w = new OptionDouble(_width);
            gp.AddOptionDouble(optionWidth, ref w);
            OptionDouble h = new OptionDouble(_height);
            gp.AddOptionDouble(optionHeight, ref h);
            OptionDouble off = new OptionDouble(_offset);
            gp.AddOptionDouble(optionOffset, ref off);

            string[] modes = new string[] { modeLine, modeArc, modeSpline };
            // The returned index identifies the Mode list when it is chosen. The list's initial
            // selection is the current mode's enum value.
            int modeIndex = gp.AddOptionList(optionMode, modes, (int)_currentMode);

            // Convert and boolean are plain options. Choosing either leaves this command for that
            // mode's own prompts and returns its result.
            int opIndexConvert = gp.AddOption(optionConvert);
            int opIndexBoolean = gp.AddOption(optionBoolean);

            while (true)
            {
                // Repeats until a start point is picked or the user cancels. Any result other than
                // Cancel, Option or Point simply prompts again.
                GetResult res = gp.Get();
                if (res == GetResult.Cancel) return Result.Cancel;

                if (res == GetResult.Option)
                {
                    if (gp.OptionIndex() == opIndexConvert)
                    {
                        return RunConvertMode(doc);
                    }
                    if (gp.OptionIndex() == opIndexBoolean)
                    {
                        return RunBooleanMode(doc);
                    }

                    // Update common options
                    _width = w.CurrentValue;
                    _height = h.CurrentValue;
                    _offset = off.CurrentValue;
                    if (gp.OptionIndex() == modeIndex)
                    {
                        // CurrentListOptionIndex is cast straight to DrawMode, which relies on the
                        // label order matching the enum.
                        _currentMode = (DrawMode)gp.Option().CurrentListOptionIndex;
                    }
                    continue;
                }

                if (res == GetResult.Point)
                {
                    start = gp.Point();
                    break;
                }
            }

            // === 2. CONTINUOUS DRAWING LOOP ===
            // Loop until the user finishes or cancels
            while (true)
            {
                // The mode is captured before prompting because a segment method returns null both
                // on cancel and after a mode switch. Comparing afterwards tells the two apart.
                // Re-selecting the current mode leaves _currentMode unchanged, so that null ends
                // the command.
                Curve result = null;
                DrawMode currentDrawingMode = _currentMode;

                // === Simple Line ===
                if (_currentMode == DrawMode.Line)
                {
                    result = GetLineWall(doc, start);
                }
                // === Simple Arc (Degree) ===
                else if (_currentMode == DrawMode.Arc)
                {
                    result = GetArcWall(doc, start);
                }
                // === Simple Freehand ===
                else if (_currentMode == DrawMode.Spline)
                {
                    result = GetSplineWall(doc, start);
                }

                // Check if mode changed during drawing
                if (_currentMode != currentDrawingMode) continue;

                // If result is null, it means user cancelled/finished -> Exit Loop
                if (result == null) break;

                // Process Result
                CreateWall(doc, result);
                
                // Update start for Chaining
                start = _pickedEnd;
                // The picked end point is used rather than the end of the result, so a non-zero
                // offset is not applied again to the next segment.
                doc.Views.Redraw();
            }

            // === FINISH ===
            return Result.Success;
        }

        // ==================================================================
        //  BOOLEAN MODE: Add Cut-out
        // ==================================================================
        private Result RunBooleanMode(RhinoDoc doc)
        {
            // 7-1. Get Wall
            GetObject go = new GetObject();
            // Moves chosen solids into a SmartWall's own cutter list. The wall is picked first,
            // then the cutters. Copies of the cutters are stored on the WallInfo and the originals
            // are deleted, and the wall is then regenerated once.
            go.SetCommandPrompt("Select SmartWall");
            go.GeometryFilter = ObjectType.Brep;
            go.SubObjectSelect = false;
            go.Get();
            // A failed or cancelled selection returns Cancel before anything changes.
            if (go.CommandResult() != Result.Success) return Result.Cancel;

            RhinoObject wallObj = go.Object(0).Object();
            // FromObject gives null for a Brep without wall data, which stops this mode with
            // Failure before any cutter is chosen.
            WallInfo wInfo = WallInfo.FromObject(wallObj);
            if (wInfo == null)
            {
                RhinoApp.WriteLine("Not a SmartWall.");
                return Result.Failure;
            }

            // 7-2. Get Cutters
            GetObject go2 = new GetObject();
            go2.SetCommandPrompt("Select objects to subtract (Originals will be deleted)");
            // Allow Box/Cylinder/Brep/Extrusion
            go2.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion; 
            go2.EnablePreSelect(false, true); // Allow enter key to finish selection
            go2.GetMultiple(1, 0); // At least 1, unlimited (0)

            if (go2.CommandResult() != Result.Success) return Result.Cancel;

            int count = 0;
            foreach (ObjRef oref in go2.Objects())
            {
                RhinoObject obj = oref.Object();
                // The wall itself can be picked again here, so it is skipped rather than absorbed
                // and deleted.
                if (obj.Id == wallObj.Id) continue; // Skip self
                
                // The geometry is duplicated so the stored cutter is separate from the document
                // object about to be deleted. Extrusions are converted so every cutter is held as
                // a Brep, and objects that end up as neither are left in place.
                GeometryBase geo = obj.Geometry.Duplicate();
                if (geo is Extrusion ext) geo = ext.ToBrep();
                
                if (geo is Brep brep)
                {
                    wInfo.InternalCutters.Add(brep);
                    count++;
                    
                    // Delete Source (Merge Logic)
                    doc.Objects.Delete(oref, true);
                }
            }

            // When no cutter was absorbed, the wall is left untouched and the mode still reports
            // Success.
            if (count > 0)
            {
                // Regenerate
                WallSolver solver = new WallSolver(doc);
                // Ensure we have curves. If user modified geometry manually without attributes, we might need to reconstruct.
                if (wInfo.LeftCurve == null) 
                {
                     // The side curves are rebuilt as the base curve offset by half the width each
                     // way in the world XY plane; a width of 0.2 gives offsets of +0.1 and -0.1.
                     // If Offset returns null, the side curve stays null.
                     double tol = doc.ModelAbsoluteTolerance;
                     wInfo.LeftCurve = wInfo.BaseCurve.Offset(Plane.WorldXY, wInfo.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
                     wInfo.RightCurve = wInfo.BaseCurve.Offset(Plane.WorldXY, -wInfo.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
                }

                // The wall info now carries the extra cutters, and it goes with its side curves to
                // WallSolver.UpdateNeighborInDoc to regenerate the wall in the document.
                solver.UpdateNeighborInDoc(wInfo, wInfo.LeftCurve, wInfo.RightCurve);

                doc.Views.Redraw();
                RhinoApp.WriteLine($"Absorbed {count} objects.");
            }
            
            return Result.Success;
        }

        // ==================================================================
        //  HELPER: Create Wall & Consume Neighbors
        // ==================================================================
        private void CreateWall(RhinoDoc doc, Curve baseCrv)
        {
            // Builds one wall from a baseline using the current persisted width and height and
            // adds it to the document. No offset is applied here, so callers pass a curve that is
            // already offset. Existing walls whose boxes come near the baseline are handed to the
            // solver as neighbors.
            var solver = new WallSolver(doc);

            // 1. Find Existing Walls (by Attribute)
            RhinoObject[] existingWallsDoc = doc.Objects.FindByUserString("Type", "SmartWall", true);
            List<WallInfo> neighbors = new List<WallInfo>();

            // The neighbor search is a coarse box test in which the baseline's box grows by twice
            // the width in every direction. For a width of 0.2, any wall whose box comes within
            // 0.4 of the baseline's box counts. Walls whose data cannot be read are dropped.
            BoundingBox bbox = baseCrv.GetBoundingBox(true);
            // Expand by twice the new width for safety
            bbox.Inflate(_width * 2.0); 

            foreach (var obj in existingWallsDoc)
            {
                var objBox = obj.Geometry.GetBoundingBox(true);
                // Check intersection (expanded BBox)
                if (BoundingBox.Intersection(objBox, bbox).IsValid)
                {
                    var info = WallInfo.FromObject(obj);
                    if (info != null)
                    {
                        neighbors.Add(info);
                    }
                }
            }

            // 2. Generate New Wall
            Curve leftOut, rightOut;
            // The solver returns the Brep plus the left and right side curves. A null Brep means
            // nothing is added and no message is shown.
            Brep res = solver.SolveAndGenerate(baseCrv, _width, _height, neighbors, out leftOut, out rightOut, false);

            if (res != null)
            {
                // 3. Add New Object with Attribute
                ObjectAttributes atts = doc.CreateDefaultAttributes();
                
                // The baseline, size and side curves are attached to the attributes before
                // AddBrep, so the wall's data travels with the new object.
                var newWallInfo = new WallInfo { BaseCurve = baseCrv, Width = _width, Height = _height, LeftCurve = leftOut, RightCurve = rightOut };
                newWallInfo.AttachToAttributes(atts);
                
                doc.Objects.AddBrep(res, atts);
            }
        }

        // ==================================================================
        //  CONVERT MODE LOGIC
        // ==================================================================
        private Result RunConvertMode(RhinoDoc doc)
        {
            // Turns picked curves into walls batch by batch. Each Get may return several curves,
            // and every one goes through CreateWall unchanged. The selection is then cleared so
            // the next batch starts empty, and Enter ends the mode with Success.
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select curves");
            go.GeometryFilter = ObjectType.Curve;
            // Preselection is accepted, so curves chosen before the option was picked are
            // converted on the first Get.
            go.EnablePreSelect(true, true);

            // Loop internally until valid selection or cancel
            while (true)
            {
                // AcceptNothing makes Enter return Nothing, which ends the loop instead of
                // prompting again.
                go.AcceptNothing(true);
                GetResult res = go.Get();

                if (res == GetResult.Cancel) return Result.Cancel;
                if (res == GetResult.Nothing) return Result.Success;

                if (res == GetResult.Object)
                {
                    // Selection successful
                    foreach (var objRef in go.Objects())
                    {
                        // These curves are used without the offset option, since CreateWall does
                        // not apply it.
                        if (objRef.Curve() != null)
                            CreateWall(doc, objRef.Curve());
                    }
                    doc.Views.Redraw();
                    go.ClearObjects();
                    doc.Objects.UnselectAll();
                }
            }
        }

        // ==============================================================
        //  HELPER: Common Options
        // ==============================================================
        private int AddCommonOptions(GetPoint gp, out OptionDouble w, out OptionDouble h, out OptionDouble off)
        {
            // Registers width, height, offset and mode on a segment prompt and returns the mode
            // list's option index. The labels must stay in DrawMode order because the chosen index
            // is cast straight to DrawMode.
            w = new OptionDouble(_width);
            OptionDouble height = new OptionDouble(_height);
            OptionDouble offset = new OptionDouble(_offset);
            h = height; off = offset;

            bool isZh = IsChinese();
            gp.AddOptionDouble(isZh ? "墙宽" : "Width", ref w);
            gp.AddOptionDouble(isZh ? "墙高" : "Height", ref h);
            gp.AddOptionDouble(isZh ? "偏移" : "Offset", ref off);
            string[] modes = isZh ? 
                new string[] { "直线", "弧线", "样条曲线" } : 
                new string[] { "Line", "Arc", "Spline" };
            return gp.AddOptionList(isZh ? "模式" : "Mode", modes, (int)_currentMode);
        }

        private bool HandleCommonOptions(GetPoint gp, OptionDouble w, OptionDouble h, OptionDouble off, IWallJig jig, int modeIdx)
        {
            // Runs for any option result. It copies all three values into the static fields and
            // into the active jig, so the preview uses them on the next mouse move. It returns
            // true only for the mode option, which tells the caller to return null so RunCommand
            // restarts the segment in the new mode. In the callers, gp and jig are the same
            // object.
            _width = w.CurrentValue;
            _height = h.CurrentValue;
            _offset = off.CurrentValue;
            jig.Update(_width, _height, _offset);

            if (gp.OptionIndex() == modeIdx)
            {
                _currentMode = (DrawMode)gp.Option().CurrentListOptionIndex;
                return true; // Mode changed, break loop
            }
            return false;
        }

        // ==============================================================
        //  MODE IMPLEMENTATIONS
        // ==============================================================
        private Curve OffsetBase(Curve crv, CurveOffsetCornerStyle style)
        {
            // Offsets are made in the world XY plane with a 0.001 tolerance. Magnitudes of 0.001
            // or less count as zero, and a failed offset falls back to the unshifted curve. When
            // Offset returns several curves, only the first is kept.
            if (crv == null || Math.Abs(_offset) <= 0.001) return crv;
            var offs = crv.Offset(Plane.WorldXY, _offset, 0.001, style);
            return (offs != null && offs.Length > 0) ? offs[0] : crv;
        }

        private Curve GetLineWall(RhinoDoc doc, Point3d start)
        {
            // Prompts for the end of a straight segment with a live wall preview. It returns null
            // on cancel, on a mode switch or when the end lies within 0.01 of start. Otherwise it
            // returns the offset centerline.
            LineWallJig jig = new LineWallJig(start, _width, _height, _offset);
            jig.SetCommandPrompt(IsChinese() ? "直线终点" : "End of Line");
            int mode = AddCommonOptions(jig, out var w, out var h, out var off);

            while (true)
            {
                GetResult res = jig.Get();
                if (res == GetResult.Cancel) return null;
                if (res == GetResult.Option)
                {
                    if (!HandleCommonOptions(jig, w, h, off, jig, mode)) continue;
                    return null;
                }
                if (res == GetResult.Point) break;
            }

            // A zero-length pick returns null, which ends the whole drawing loop rather than
            // asking again.
            if (start.DistanceTo(jig.Point()) < 0.01) return null;
            // The raw pick, not the end of the offset curve, becomes the next start.
            _pickedEnd = jig.Point();
            return OffsetBase(new LineCurve(start, jig.Point()), CurveOffsetCornerStyle.Sharp);
        }

        private Curve GetArcWall(RhinoDoc doc, Point3d start)
        {
            Point3d end;
            {
                // There are two picks. The chord end is previewed as a straight wall by
                // LineWallJig with the full options, then a point on the arc is previewed by
                // ArcDegreeJig. The arc passes through start, that point and the chord end.
                LineWallJig jigChord = new LineWallJig(start, _width, _height, _offset);
                jigChord.SetCommandPrompt(IsChinese() ? "圆弧弦终点" : "End of Arc chord");
                int mode = AddCommonOptions(jigChord, out var w, out var h, out var off);

                while (true)
                {
                    GetResult res = jigChord.Get();
                    if (res == GetResult.Cancel) return null;
                    if (res == GetResult.Option)
                    {
                        if (!HandleCommonOptions(jigChord, w, h, off, jigChord, mode)) continue;
                        return null;
                    }
                    if (res == GetResult.Point) break;
                }
                end = jigChord.Point();
                if (start.DistanceTo(end) < 0.01) return null;
            }

            ArcDegreeJig jig = new ArcDegreeJig(start, end, _width, _height, _offset);
            jig.SetCommandPrompt(IsChinese() ? "圆弧上的点" : "Point on Arc curve");
            // The second stage registers no options, so anything other than a point ends the
            // segment with null.
            if (jig.Get() != GetResult.Point) return null;

            _pickedEnd = end;
            Arc arc = new Arc(start, jig.Point(), end);
            // An arc through collinear points is invalid. In that case the jig's last previewed
            // curve is returned, which is already offset, or null if the cursor never produced a
            // valid arc.
            return arc.IsValid ? OffsetBase(new ArcCurve(arc), CurveOffsetCornerStyle.Smooth) : jig.ResultCurve;
        }

        private Curve GetSplineWall(RhinoDoc doc, Point3d start)
        {
            // Collects control points one by one, starting from start, and builds a degree 3
            // control point curve when Enter is pressed. A fresh jig is made for each point, so
            // its preview includes every point so far and picks up options changed in the previous
            // round.
            List<Point3d> pts = new List<Point3d> { start };

            while (true)
            {
                SplineWallJig jig = new SplineWallJig(pts, _width, _height, _offset);
                jig.SetCommandPrompt(IsChinese() ? "下一点 (按回车结束)" : "Next point (Enter to finish)");
                int mode = AddCommonOptions(jig, out var w, out var h, out var off);

                jig.AcceptNothing(true);
                GetResult res = jig.Get();

                if (res == GetResult.Cancel) return null;
                if (res == GetResult.Nothing)
                {
                    // Enter with only the start point makes no spline and returns null, which ends
                    // the drawing loop.
                    if (pts.Count < 2) return null;
                    _pickedEnd = pts[pts.Count - 1];
                    // The last picked point, not the end of the offset curve, becomes the next
                    // start.
                    return OffsetBase(Curve.CreateControlPointCurve(pts, 3), CurveOffsetCornerStyle.Smooth);
                }
                if (res == GetResult.Option)
                {
                    if (!HandleCommonOptions(jig, w, h, off, jig, mode)) continue;
                    // A mode switch discards the points collected so far.
                    return null;
                }
                if (res == GetResult.Point) pts.Add(jig.Point());
            }
        }
    }
    // ================================================================
    //  Interfaces & Jigs
    // ================================================================
    public interface IWallJig
    {
        /// <summary>
        /// Lets HandleCommonOptions push changed width, height and offset into the active jig. The
        /// new values show on the next mouse move.
        /// </summary>
        void Update(double w, double h, double offset);
        /// <summary>
        /// Holds the offset centerline of the latest preview. It keeps its old value when a mouse
        /// move builds no new preview.
        /// </summary>
        Curve ResultCurve { get; }
    }

    /// <summary>
    /// This is a preview for a straight segment from a fixed start to the cursor. ResultCurve is
    /// the offset centerline of the preview.
    /// </summary>
    public class LineWallJig : GetPoint, IWallJig
    {
        private Point3d _start;
        private double _w, _h, _offset;
        /// <summary>
        /// Built in OnMouseMove and drawn in OnDynamicDraw; null hides the shaded preview.
        /// </summary>
        private Brep _preview;

        public Curve ResultCurve { get; private set; }

        public LineWallJig(Point3d start, double w, double h, double offset)
        {
            _start = start; _w = w; _h = h; _offset = offset;
            // The start becomes the getter's base point, and the second argument shows the
            // distance from it in the status bar.
            base.SetBasePoint(_start, true);
        }

        public void Update(double w, double h, double offset) { _w = w; _h = h; _offset = offset; }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // A cursor within 0.001 of start clears the preview and skips the base handler, while
            // ResultCurve keeps its previous value.
            if (_start.DistanceTo(e.Point) < 0.001) 
            {
                _preview = null;
                return;
            }
            Curve crv = new LineCurve(_start, e.Point);
            // Apply Offset
            if (Math.Abs(_offset) > 0.001)
            {
                // Sharp corners match the style that GetLineWall passes to OffsetBase, so the
                // preview and the final wall share the same baseline.
                var offs = crv.Offset(Plane.WorldXY, _offset, 0.001, CurveOffsetCornerStyle.Sharp);
                if (offs != null && offs.Length > 0) ResultCurve = offs[0];
                else ResultCurve = crv;
            }
            else ResultCurve = crv;

            // The preview Brep comes from the offset centerline alone, without the neighbor walls
            // that CreateWall passes to WallSolver.
            _preview = WallBuilder.CreateFromBaseline(ResultCurve, _w, _h);
            base.OnMouseMove(e);
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // The shaded preview is orange with 0.5 transparency. The black line runs from start
            // to the cursor, so it shows the centerline before any offset.
            if (_preview != null) e.Display.DrawBrepShaded(_preview, new DisplayMaterial(Color.Orange, 0.5));
            e.Display.DrawLine(new Line(_start, e.CurrentPoint), Color.Black);
            base.OnDynamicDraw(e);
        }
    }

    public class ArcDegreeJig : GetPoint, IWallJig
    {
        private Point3d _start, _end;
        private double _w, _h, _offset;
        private Brep _preview;

        public Curve ResultCurve { get; private set; }

        public ArcDegreeJig(Point3d start, Point3d end, double w, double h, double offset)
        {
            _start = start; _end = end; _w = w; _h = h; _offset = offset;
        }

        public void Update(double w, double h, double offset) { _w = w; _h = h; _offset = offset; }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // A cursor within 0.01 of either end clears the preview, since the three-point arc
            // would be degenerate there.
            if (e.Point.DistanceTo(_start) < 0.01 || e.Point.DistanceTo(_end) < 0.01) 
            {
                _preview = null;
                return;
            }
            Arc arc = new Arc(_start, e.Point, _end);
            // When the three points are collinear the arc is invalid, and both the preview and
            // ResultCurve keep their last valid values.
            if (arc.IsValid)
            {
                Curve crv = new ArcCurve(arc);
                 // Apply Offset
                if (Math.Abs(_offset) > 0.001)
                {
                    // Smooth corners match the style that GetArcWall passes to OffsetBase.
                    var offs = crv.Offset(Plane.WorldXY, _offset, 0.001, CurveOffsetCornerStyle.Smooth);
                    if (offs != null && offs.Length > 0) ResultCurve = offs[0];
                    else ResultCurve = crv;
                }
                else ResultCurve = crv;

                _preview = WallBuilder.CreateFromBaseline(ResultCurve, _w, _h);
            }
            base.OnMouseMove(e);
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            if (_preview != null) e.Display.DrawBrepShaded(_preview, new DisplayMaterial(Color.Orange, 0.5));
            // The fixed chord is drawn here instead of a line to the cursor.
            e.Display.DrawLine(new Line(_start, _end), Color.Black); // Chord line
            base.OnDynamicDraw(e);
        }
    }

    public class SplineWallJig : GetPoint, IWallJig
    {
        /// <summary>
        /// A copy of the caller's list, so points the caller adds afterwards do not change this
        /// jig.
        /// </summary>
        private List<Point3d> _points;
        private double _w, _h, _offset; // Explicit fields for update
        private Brep _preview;

        public Curve ResultCurve { get; private set; }

        public SplineWallJig(List<Point3d> pts, double w, double h, double offset)
        {
            _points = new List<Point3d>(pts); _w = w; _h = h; _offset = offset;
            // Last() needs at least one point, and the caller always starts the list with the
            // start point. The most recent point becomes the base point for the next pick.
            base.SetBasePoint(_points.Last(), true);
        }

        public void Update(double w, double h, double offset) { _w = w; _h = h; _offset = offset; }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // The cursor is appended as a trailing control point, so the preview shows the spline
            // as it would be if this point were the next pick.
            var tempPts = new List<Point3d>(_points) { e.Point };
            if (tempPts.Count < 2) return;

            Curve crv = Curve.CreateControlPointCurve(tempPts, 3);
            if (crv != null)
            {
                 // Apply Offset
                if (Math.Abs(_offset) > 0.001)
                {
                    var offs = crv.Offset(Plane.WorldXY, _offset, 0.001, CurveOffsetCornerStyle.Smooth);
                    if (offs != null && offs.Length > 0) ResultCurve = offs[0];
                    else ResultCurve = crv;
                }
                else ResultCurve = crv;

                _preview = WallBuilder.CreateFromBaseline(ResultCurve, _w, _h);
            }
            base.OnMouseMove(e);
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            if (_preview != null) e.Display.DrawBrepShaded(_preview, new DisplayMaterial(Color.Orange, 0.5));
            // The guideline joins the picked control points and the cursor, so it shows the
            // control polygon rather than the curve.
            if (_points.Count > 0) e.Display.DrawPolyline(new Polyline(_points) { e.CurrentPoint }, Color.Black); // Guideline
            base.OnDynamicDraw(e);
        }
    }
    /// <summary>
    /// Extends one or more SmartWalls to a single boundary wall. The boundary is chosen once, then
    /// walls are picked one at a time until Cancel or Enter, all inside one undo record.
    /// </summary>
    public class rsWallExtend : Command
    {
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/50";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public override string EnglishName => "rsWallExtend";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The language is read once, and each localized string below is chosen from its
            // two-letter code.
            var culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string promptSelectBound = culture.TwoLetterISOLanguageName == "zh" ? "选择边界墙体" : "Select boundary wall";
            
            // 1. Select Boundary
            GetObject goBound = new GetObject();
            goBound.SetCommandPrompt(promptSelectBound);
            goBound.GeometryFilter = ObjectType.Brep;
            goBound.SubObjectSelect = false;
            goBound.EnablePreSelect(true, true); // Allow noun-verb selection
            goBound.Get();
            if (goBound.CommandResult() != Result.Success) return Result.Cancel;
            
            RhinoObject boundObj = goBound.Object(0).Object();
            // A boundary without wall data stops the command with Failure before any undo record
            // is opened.
            WallInfo boundInfo = WallInfo.FromObject(boundObj);
            string errTarget = culture.TwoLetterISOLanguageName == "zh" ? "必须选择rsWall创建的墙体" : "Boundary must created by rsWall";
            if (boundInfo == null)
            {
                RhinoApp.WriteLine(errTarget);
                return Result.Failure;
            }

            // 2. Define Action
            string undoLabel = culture.TwoLetterISOLanguageName == "zh" ? "延伸多个墙体" : "Extend Multiple SmartWalls";
            // One undo record wraps every extension made in the loop, so a single Undo reverts all
            // of them. The record is closed after the loop however the loop ends.
            uint undo = doc.BeginUndoRecord(undoLabel);
            // This is a flag, not a count: it becomes true once any extension succeeds.
            bool successCount = false;
            string promptSelectWall = culture.TwoLetterISOLanguageName == "zh" ? "选择要延伸的墙体" : "Select wall to extend (Pick near the end you want to move)";
            string textInvalidTarget = culture.TwoLetterISOLanguageName == "zh" ? "目标墙体不是rsWall创建的" : "Target is not a SmartWall.";
            string extendFailedCommon = culture.TwoLetterISOLanguageName == "zh" ? "墙体无法相交" : "Walls cannot intersect or extension failed.";

            while (true)
            {
                // 3. Select Target
                GetObject goWall = new GetObject();
                goWall.SetCommandPrompt(promptSelectWall);
                goWall.GeometryFilter = ObjectType.Brep;
                // Targets cannot come from preselection, so each one comes from a fresh pick whose
                // selection point decides which end moves.
                goWall.EnablePreSelect(false, true); 
                goWall.DeselectAllBeforePostSelect = true;
                // The filter keeps the boundary itself from being picked as a target.
                goWall.SetCustomGeometryFilter((rhObj, geo, ci) => rhObj.Id != boundObj.Id);
                
                GetResult rc = goWall.Get();
                if (rc == GetResult.Cancel) break;
                // Any non-object result, such as Enter, also ends the loop normally.
                if (rc != GetResult.Object) break;

                ObjRef objRef = goWall.Object(0);
                WallInfo targetInfo = WallInfo.FromObject(objRef.Object());
                if (targetInfo == null)
                {
                    RhinoApp.WriteLine(textInvalidTarget);
                    // A target without wall data prints a message and prompts again instead of
                    // ending.
                    continue;
                }

                // Determine which end to extend
                Point3d pick = objRef.SelectionPoint();
                // The selection point tells ExtendWall which end to move. Without one, the
                // baseline's end point is used, so the end side is chosen.
                if (pick == Point3d.Unset) pick = targetInfo.BaseCurve.PointAtEnd; 

                // 4. Execute Extension
                WallSolver solver = new WallSolver(doc);
                // ExtendWall reports success as a bool. A failure prints a message, and the loop
                // continues with the next pick.
                if (!solver.ExtendWall(targetInfo, boundInfo, pick))
                {
                    RhinoApp.WriteLine(extendFailedCommon);
                }
                else
                {
                    successCount = true;
                    doc.Views.Redraw(); // Refresh view for each success
                }
            }

            doc.EndUndoRecord(undo);
            
            // Cancel is returned when no extension succeeded, even though an undo record was
            // opened and closed.
            return successCount ? Result.Success : Result.Cancel;
        }
    }
}
