/*
 * Implements a Rhino command that turns closed planar outline curves into window frames, mullions
 * and transparent glazing, then cuts the matching openings into selected wall objects. RunCommand
 * collects the curves, the frame options and the walls; it calls windowGenerator once per curve,
 * and then ApplyDoorOpenings once per wall object. windowGenerator adds the frame and glazing
 * objects to the active document itself and returns only a cutter solid, which is empty when no
 * wall is hit. FrameGenaretor, ExtractDistributedIsoCurves and GetBrepFacesInsidePipe build the
 * division bars for planar and curved walls. The static last* fields carry the option values from
 * one run to the next.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rs_Functions;
using System.Drawing;
using Rhino.UI.Gumball;
using System.IO;
using Rhino.Geometry.Collections;
using Rhino.Render;
using System.Linq;
using System;
using Rhino.Display;
using Rhino.Geometry.Intersect;
using SmartWallPlugin;

namespace RenmeTor.Architectrue
{
    /// <summary>
    /// Rhino command class; Rhino creates it, and the constructor publishes that object through the
    /// static Instance property.
    /// </summary>
    public class rsWindow : Command
    {
        /// <summary>
        /// Help requests open the command's online page in the default browser through OpenUrl.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://www.helpdocs.example/detail/53";
            OpenUrl(url);
        }

        /// <summary>
        /// Any exception from launching the shell is caught and written to the command line, so a
        /// failed help launch never aborts Rhino.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true // 必须为 true 才能调用系统默认图器打开 HTTPS 链接
                });
            }
            catch (Exception ex)
            {
                // Error text goes to the Rhino command line.
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }
        /// <summary>
        /// Stores the object being constructed so other code can reach the command through
        /// rsWindow.Instance.
        /// </summary>
        public rsWindow()
        {
            Instance = this;
        }

        ///<summary>The only instance of the rsWindow command.</summary>
        public static rsWindow Instance { get; private set; }

        /// <summary>
        /// The frame sizes are kept in meters and converted to model units on each run. For
        /// example, 0.05 becomes 50 in a millimeter model, and the entered value is divided by the
        /// same factor when it is stored back.
        /// </summary>
        public static double lastWindowFrameWidth = 0.05;
        public static double lastWindowFrameThick = 0.05;
        /// <summary>
        /// Index into the WindowType option list, which has a single entry, so 0 is its only valid
        /// position.
        /// </summary>
        public static int lastWindowType = 0;
        /// <summary>
        /// Division counts are stored as entered, with no unit conversion.
        /// </summary>
        public static int lastVerticalDivNum = 1;
        public static int lastHorizontalDivNum = 1;

        public override string EnglishName => "rsWindow";

        /// <summary>
        /// Runs three steps in order: pick curves with options, pick optional wall breps, then
        /// build each window and cut the walls. It returns Cancel if the curve pick ends in
        /// anything other than objects, and returns the wall prompt's result if that prompt is
        /// cancelled.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //base tol
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Number of model units per meter, for example 1000 in millimeters; it scales the
            // stored defaults and the wall-probe line length.
            double unitValue = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            // Determine language and set default messages
            string defaultMessages;
            string widthDefault,thickDefault,typeDefault,defaultMessages2,defaultMessages3,defaultMessages4,openningMessage;
            // Prompts and option labels switch to Chinese when Rhino's interface language code is
            // zh; every other language gets the English strings.
            if (new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                defaultMessages = "请选择建立窗户的基础线";
                widthDefault = "窗框宽";
                thickDefault = "窗框厚";
                typeDefault = "类型";
                defaultMessages2 = "请选择平面曲线";
                defaultMessages3 = "选择参照墙体";
                defaultMessages4 = "所选曲线不是平面封闭曲线";
                openningMessage = "均分窗格";
            }
            else
            {
                defaultMessages = "Please select base crv to genarate window";
                widthDefault = "FrameWidth";
                thickDefault = "FrameThick";
                typeDefault = "WindowType";
                defaultMessages2 = "Please select plannar crv";
                defaultMessages3 = "Please select wall obj";
                defaultMessages4 = "Crvs are not plannar";
                openningMessage = "Openning";
            }

            List<Curve> crvList = new List<Curve>();

            // Set up OptionDouble
            double frameWidth = lastWindowFrameWidth * unitValue;
            double frameThick = lastWindowFrameThick * unitValue;
            int verticalDivNum = lastVerticalDivNum;
            int horizontalDivNum = lastHorizontalDivNum;

            // The lower bound equals the model's absolute tolerance, so the frame width and
            // thickness cannot be entered below it.
            OptionDouble frameWidthOption = new OptionDouble(frameWidth, tol, double.MaxValue);
            OptionDouble frameThickOption = new OptionDouble(frameThick, tol, double.MaxValue);
            // Division counts have a lower limit of 0; with 0, windowGenerator's planar-wall
            // branch adds no bars in that direction.
            OptionInteger vertDivNumOption = new OptionInteger(verticalDivNum, true, 0);
            OptionInteger horDivNumOption = new OptionInteger(horizontalDivNum, true, 0);
            var options = new string[] { openningMessage };
            int switchValue = lastWindowType;

            // Set up GetObject
            GetObject go = new GetObject();
            go.SetCommandPrompt(defaultMessages);
            go.GeometryFilter = ObjectType.Curve;
            go.AddOptionDouble(widthDefault, ref frameWidthOption);
            go.AddOptionDouble(thickDefault, ref frameThickOption);
            go.AddOptionInteger("竖向划分", ref vertDivNumOption);
            go.AddOptionInteger("横向划分", ref horDivNumOption);
            // The returned index lets the loop below tell a type-list click apart from the numeric
            // options.
            int optionListIndex = go.AddOptionList(typeDefault, options, switchValue);
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // These three settings keep objects already picked while the prompt restarts after an
            // option change.
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;

            // Get curves from user
            bool bHavePreselectedObjects = false;
            // Each option click reruns the prompt. Preselected objects also rerun it with
            // preselection turned off, so more curves can be added, and only a post-selection pick
            // ends the loop.
            while (true)
            {
                // At least one curve must be picked; there is no upper limit.
                GetResult rc = go.GetMultiple(1, 0);
                if (rc == GetResult.Option)
                {
                    go.EnablePreSelect(false, true);
                    // 检查开关是否被选中
                    if (go.OptionIndex() == optionListIndex)
                    {
                        switchValue = go.Option().CurrentListOptionIndex; // 更新选中的类型
                    }
                    continue;
                }
                if (rc != GetResult.Object)
                    return Result.Cancel;
                if (go.ObjectsWerePreselected)
                {
                    bHavePreselectedObjects = true;
                    go.EnablePreSelect(false, true);
                    continue;
                }
                break;
            }

            lastWindowType = switchValue;

            // Objects that were preselected are unselected so the highlight does not stay after
            // the command.
            if (bHavePreselectedObjects)
            {
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    RhinoObject rhinoObject = go.Object(i).Object();
                    if (rhinoObject != null)
                        rhinoObject.Select(false);
                }
                doc.Views.Redraw();
            }

            // Non-planar picks are reported and skipped. Closedness is checked later, in the
            // generation loop.
            for (int index = 0; index < go.ObjectCount; ++index)
            {
                var curve = go.Object(index).Curve();
                // 检查选中的对象是否为平面曲线
                if (curve.IsPlanar(tol))
                {
                    crvList.Add(curve);
                }
                else
                {
                    RhinoApp.WriteLine(defaultMessages2);
                }
            }

            //frame width
            frameWidth = frameWidthOption.CurrentValue;
            lastWindowFrameWidth = frameWidth / unitValue;
            frameThick = frameThickOption.CurrentValue;
            lastWindowFrameThick = frameThick / unitValue;
            verticalDivNum = vertDivNumOption.CurrentValue;
            lastVerticalDivNum = verticalDivNum;
            horizontalDivNum = horDivNumOption.CurrentValue;
            lastHorizontalDivNum = horizontalDivNum;

            // get cutter brep list
            var getW = new GetObject();
            getW.SetCommandPrompt(defaultMessages3);
            getW.GeometryFilter = ObjectType.Brep;
            getW.SubObjectSelect = false;
            getW.EnablePreSelect(true, true);
            getW.AcceptNothing(true);
            getW.GetMultiple(1, 0);

            // Continues when the user picked objects or pressed Enter; any other outcome ends the
            // command with that prompt's result.
            if (getW.Result() != GetResult.Nothing && getW.CommandResult() != Result.Success)
                return getW.CommandResult();

            var rhObjRefs = new List<ObjRef>(); // 保存对象引用
            var wallBreps = new List<Brep>();      // 保存几何体
            var wallAttributes = new List<ObjectAttributes>();

            // Every picked object's reference is kept for cutting, but only solid breps are used
            // to locate the wall faces around each window.
            for (var i = 0; i < getW.ObjectCount; i++)
            {
                var objRef = getW.Object(i);
                rhObjRefs.Add(objRef); // 保存Ref以供后续Replace使用
                var b = objRef.Brep(); // 获取副本
                var attr = objRef.Object().Attributes; // 获取原始属性（引用）
                
                if (b != null && b.IsSolid)
                {
                    wallBreps.Add(b);
                    wallAttributes.Add(attr);
                }
            }

            List<Brep> outputBreps = new List<Brep>();

            // Each closed planar curve produces one window. Only a returned brep with faces
            // becomes a cutter, which excludes the empty brep returned when no wall was hit.
            foreach (var crv in crvList)
            {
                if (crv != null)
                {
                    if (crv.IsClosed && crv.IsPlanar(tol))
                    {
                        // 生成当前的窗户Brep
                        Brep tempBrep = windowGenerator(crv, frameWidth, frameThick, verticalDivNum, horizontalDivNum, wallBreps, tol, unitValue, switchValue);
                        if (tempBrep != null && tempBrep.Faces.Count > 0)
                            outputBreps.Add(tempBrep);
                    }
                    else
                    {
                        RhinoApp.WriteLine(defaultMessages4);
                    }
                }
            }
            
            // Each picked wall, including non-solid ones, receives the full cutter list.
            foreach (var rhObjRef in rhObjRefs)
            {
                ApplyDoorOpenings(doc, rhObjRef.Object(), outputBreps);
            }

            return Result.Success;
        }
        /// <summary>
        /// Builds one window from a closed planar outline and adds its frame, bars and glazing to
        /// the active document. A probe line along the outline's normal, through its centroid,
        /// selects the nearby wall faces. With fewer than two hits the frame stands alone.
        /// Otherwise it is centred in the wall gap, using a planar or a curved-face path, and a
        /// cutter solid is returned. windowType is not read here.
        /// </summary>
        public Brep windowGenerator(Curve windowBaseCrv, double windowFrameWidth,double windowFrameThick, int vDiv, int hDiv, List<Brep> wallBreps, double tol,double unitValue, int windowType)
        {
            // --- 材质定义 ---
            RenderMaterial mat = RhinoDoc.ActiveDoc.RenderMaterials.FirstOrDefault(m => m.Name == "RailingGlass");
            // The glass material is looked up by name and created only if the document lacks it,
            // so repeated runs share one material.
            if (mat == null)
            {
                Material matA = new Material();
                matA.Name = "RailingGlass";
                matA.DiffuseColor = Color.White;
                matA.SpecularColor = Color.White;
                matA.Transparency = 0.75;
                // 从这个 Material 创建 RenderMaterial
                mat = RenderMaterial.CreateBasicMaterial(matA, RhinoDoc.ActiveDoc);
                RhinoDoc.ActiveDoc.RenderMaterials.Add(mat);
            }
            
            List<Brep> tempBreps = new List<Brep>();
            // The outline's planar surface gives the centroid and normal used to aim the wall
            // probe.
            Brep WindowLeafBaseSrf = Brep.CreatePlanarBreps(windowBaseCrv,tol).FirstOrDefault();
            Point3d srfCt = AreaMassProperties.Compute(WindowLeafBaseSrf).Centroid;
            Surface sfs = WindowLeafBaseSrf.Faces[0];
            sfs.ClosestPoint(srfCt,out double u,out double v);
            Vector3d sfsNormal = sfs.NormalAt(u,v);
            // The line starts at the centroid and runs 2 meters along the normal; Extend then adds
            // 2 meters before the start. In a millimeter model this gives a 4000-unit segment
            // centred on the window.
            Line intersectLine = new Line(srfCt,sfsNormal,unitValue*2);
            intersectLine.Extend(2 * unitValue,0);
            List<BrepFace> allWallFaces = new List<BrepFace>();
            foreach (var wallBrep in wallBreps)
            {
                allWallFaces.AddRange(wallBrep.Faces);
            }
            List<Brep> intersectWallBrep = new List<Brep>();
            foreach (var wallFace in allWallFaces)
            {
                // Only the intersection points (y) are checked; any face with at least one point
                // is kept as a separate single-face brep.
                var intersectResult = Rhino.Geometry.Intersect.Intersection.CurveBrepFace(intersectLine.ToNurbsCurve(), wallFace, tol, out var x, out var y);
                var tempPoints = y;

                if (tempPoints.Length != 0)
                {
                    intersectWallBrep.Add(wallFace.DuplicateFace(false));
                }
            }
            
            //plane
            Plane plnNew;
            // Falls back to the world XY plane if the outline does not report a plane.
            Plane WindowLeafBasePlane = windowBaseCrv.TryGetPlane(out Plane plnOut) ? plnOut : Plane.WorldXY;
            Brep breps = new Brep();
            // The outline is offset by the negative frame width. borderSrf is the planar region
            // bounded by both curves, and openingSrf is the region inside the offset curve.
            Curve offsetCrv = windowBaseCrv.Offset(WindowLeafBasePlane, -windowFrameWidth, tol, CurveOffsetCornerStyle.Sharp).FirstOrDefault(); ;
            Brep borderSrf = Brep.CreatePlanarBreps(new List<Curve> { windowBaseCrv, offsetCrv }, tol).FirstOrDefault();
            Brep openingSrf = Brep.CreatePlanarBreps(new List<Curve> { offsetCrv }, tol).FirstOrDefault();
            // Reparameterizing to 0–1 makes FrameAt(0.5, 0.5) sample the middle of the face's
            // domain, whose Z axis is the face normal.
            borderSrf.Faces[0].SetDomain(0, new Interval(0.0, 1.0));
            borderSrf.Faces[0].SetDomain(1, new Interval(0.0, 1.0));
            borderSrf.Faces[0].FrameAt(0.5, 0.5, out plnNew);
            
            // With no wall hit (fewer than two faces), the frame is extruded by its thickness along
            // the normal and then moved back half a thickness, so it is centred on the outline plane.
            if (intersectWallBrep.Count < 2)
            {
                BrepFace face_Win = borderSrf.Faces[0];
                Line lineNormal = new Line(plnNew.Origin, plnNew.ZAxis * windowFrameThick);
                Brep windowLeafTemp = face_Win.CreateExtrusion(lineNormal.ToNurbsCurve(), true);
                windowLeafTemp.Transform(Rhino.Geometry.Transform.Translation(plnNew.ZAxis * -0.5 * windowFrameThick));
                List<Brep> outwardsFrame = new List<Brep>();
                List<Brep> hDividedFrame = new List<Brep>();
                // Direction 1 with vDiv and direction 0 with hDiv pick different bounding-box
                // edges to divide, which gives bars in the two directions.
                outwardsFrame = FrameGenaretor(1, windowLeafTemp, openingSrf, vDiv, plnNew, windowFrameWidth, windowFrameThick, tol);
                hDividedFrame = FrameGenaretor(0, windowLeafTemp, openingSrf, hDiv, plnNew, windowFrameWidth, windowFrameThick, tol);
                List<Brep> alltempFrames = new List<Brep>();
                alltempFrames.AddRange(outwardsFrame);
                alltempFrames.AddRange(hDividedFrame);
                // A failed union returns null; the null-coalescing fallback then adds no bars, but
                // the frame and glazing are still added.
                Brep[] unionFrame = Brep.CreateBooleanUnion(alltempFrames, tol);
                foreach (var frame in unionFrame ?? Array.Empty<Brep>())
                {
                    RhinoDoc.ActiveDoc.Objects.AddBrep(frame);
                }
                
                RhinoDoc.ActiveDoc.Objects.AddBrep(windowLeafTemp);

                Guid opening = RhinoDoc.ActiveDoc.Objects.AddBrep(openingSrf);
                RhinoObject openningObj = RhinoDoc.ActiveDoc.Objects.FindId(opening);
                openningObj.RenderMaterial = mat;
                openningObj.CommitChanges();

            }
            else
            {
                // Takes the first two faces in the order closetsTwoBrep returns them; the branch
                // requires at least two hits.
                List<Brep> outBreps = closetsTwoBrep(srfCt, intersectWallBrep);
                Plane outPlane;
                // Distance between the two faces' closest points to the centroid, used as the wall
                // thickness below. For example, 0.24 for a 240 mm wall in meters.
                double dist = outBreps[0].ClosestPoint(srfCt).DistanceTo(outBreps[1].ClosestPoint(srfCt));
                // A planar first face allows a straight extrusion; a curved face uses the
                // split-and-offset path further down.
                if (outBreps[0].Faces[0].IsPlanar(tol))
                {
                    BrepFace face01 = outBreps[0].Faces[0];
                    face01.SetDomain(0, new Interval(0.0, 1.0));
                    face01.SetDomain(1, new Interval(0.0, 1.0));
                    face01.FrameAt(0.5, 0.5, out outPlane);
                    // The glazing is moved half the wall thickness into the wall along the face
                    // normal.
                    openingSrf.Transform(Rhino.Geometry.Transform.Translation(outPlane.ZAxis * -0.5 * dist));
                    BrepFace face02 = borderSrf.Faces[0];
                    Line lineNormal = new Line(outPlane.Origin, outPlane.ZAxis * -windowFrameThick);
                    Brep windowLeafTemp = face02.CreateExtrusion(lineNormal.ToNurbsCurve(), true);
                    // If the outline lies on the face, the extrusion spans 0 to -thick and is then
                    // shifted by -(dist-thick)/2. With dist 0.24 and thick 0.05 it spans -0.095 to
                    // -0.145, centred at -0.12, which is the wall's middle.
                    windowLeafTemp.Transform(Rhino.Geometry.Transform.Translation(outPlane.ZAxis * -0.5 * (dist - windowFrameThick)));
                    // The cutter is the outline extruded through dist×1.1 multiplied by
                    // SysKernel.GeomoetryScale, along the face normal and capped.
                    breps = Extrusion.Create(windowBaseCrv, outPlane, -dist * 1.1 * SysKernel.GeomoetryScale, true).ToBrep();
                    List<Brep> moresideFrame = new List<Brep>();
                    // Zero division counts skip the bar generation in this branch, unlike the
                    // no-wall branch.
                    if (vDiv != 0)
                    {
                        List<Brep> outwardsFrame = FrameGenaretor(1, windowLeafTemp, openingSrf, vDiv, outPlane, windowFrameWidth, windowFrameThick, tol);
                        moresideFrame.AddRange(outwardsFrame);
                    }
                    if (hDiv != 0)
                    {    
                        List<Brep> hDividedFrame = FrameGenaretor(0, windowLeafTemp, openingSrf, hDiv, outPlane, windowFrameWidth, windowFrameThick, tol);
                        moresideFrame.AddRange(hDividedFrame);
                    }

                    var tempTF = Brep.CreateBooleanUnion(moresideFrame, tol);
                    if (tempTF != null && tempTF.Length != 0)
                    {
                        foreach (var frame in tempTF)
                        {
                            RhinoDoc.ActiveDoc.Objects.AddBrep(frame);
                        }
                    }
                    RhinoDoc.ActiveDoc.Objects.AddBrep(windowLeafTemp);
                    Guid opening = RhinoDoc.ActiveDoc.Objects.AddBrep(openingSrf);
                    RhinoObject openningObj = RhinoDoc.ActiveDoc.Objects.FindId(opening);
                    openningObj.RenderMaterial = mat;
                    openningObj.CommitChanges();

                }
                else
                {
                    Brep outerBrep = outBreps[0];
                    // The outline is pulled onto the curved wall face, and the face is split along
                    // the pulled curve so the window's own patch can be picked.
                    Curve intersecCrv = windowBaseCrv.PullToBrepFace(outerBrep.Faces[0],tol).FirstOrDefault();
                    List<Brep> intersectBrep = outerBrep.Split(new List<Curve>{intersecCrv},tol).ToList();
                    Brep leafBrep = new Brep();
                    Rs_Functions.Rs_Functions.FindNormalAtClosestBrep(srfCt, intersectBrep, out leafBrep);
                    // The patch chosen by FindNormalAtClosestBrep is passed to OffsetBrep with
                    // minus half the wall distance. The result is then thickened by 2.1×dist to
                    // make the returned cutter.
                    Brep normalBrep = Rs_Functions.Rs_Functions.OffsetBrep(leafBrep, dist * -0.5);
                    Curve extraCrv = Curve.JoinCurves(normalBrep.Edges).FirstOrDefault();
                    breps = Rs_Functions.Rs_Functions.OffsetBrep(normalBrep, dist * 2.1, true);
                    // The patch's joined border is offset on its own surface by the frame width;
                    // this curve is also added to the document before the patch is split along it.
                    Curve offCrv = extraCrv.OffsetOnSurface(normalBrep.Faces[0], windowFrameWidth, tol).FirstOrDefault();
                    RhinoDoc.ActiveDoc.Objects.AddCurve(offCrv);
                    List<Brep> offBrepSrfs = (normalBrep.Split(new List<Curve> { offCrv }, tol).ToList());
                    List<double> brepsEdgCount = new List<double>();
                    foreach (var brep in offBrepSrfs)
                    {
                        brepsEdgCount.Add(brep.Edges.Count);
                    }
                    List<int> layersIndex = new List<int>();
                    // The split pieces are ordered by edge count through SortList. The piece at
                    // the first index is used as glazing, and the piece at the second is thickened
                    // by half the frame thickness into the frame.
                    Rs_Functions.Rs_Functions.SortList(brepsEdgCount, out layersIndex);
                    // With fewer than two pieces, no frame, glazing or bars are added, but the
                    // cutter is still returned.
                    if (!(layersIndex.Count < 2)) {
                        Brep openingBrep;
                        Brep WindowFrame;
                        
                        openingBrep = offBrepSrfs[layersIndex[0]];
                        WindowFrame = Rs_Functions.Rs_Functions.OffsetBrep(offBrepSrfs[layersIndex[1]], windowFrameThick * 0.5, true);
                        BrepFace openingFace = openingBrep.Faces[0];
                        // The face is shrunk to its trimmed edges so the evenly spaced iso curves
                        // fall across the visible opening rather than an oversized untrimmed
                        // surface.
                        openingFace.ShrinkSurfaceToEdge();
                        //create windows by isoCurve
                        List<Curve> allGuildCrvs = ExtractDistributedIsoCurves(openingFace, vDiv, hDiv, false);
                        List<Brep> divBrepPipes = new List<Brep>();
                        foreach (var railCrv in allGuildCrvs)
                        {
                            // Each guide curve is lengthened by one frame width at both ends, so
                            // its pipe reaches past the opening's edge. The pipe radius is half
                            // the frame width, which gives bars one frame width wide.
                            var insidePieces = GetBrepFacesInsidePipe(railCrv.Extend(CurveEnd.Both,windowFrameWidth,CurveExtensionStyle.Line), windowFrameWidth * 0.5, openingBrep, tol);
                            if (insidePieces.Count == 0)
                                continue;
                            // Only the first piece found inside the pipe becomes a bar, thickened
                            // by half the frame thickness.
                            var signlePipe = Rs_Functions.Rs_Functions.OffsetBrep(
                                insidePieces[0],
                        windowFrameThick * 0.5,
                        true
                        );
                            divBrepPipes.Add(signlePipe);
                        }

                        var booleanTempB = Brep.CreateBooleanUnion(divBrepPipes,tol);
                        foreach (var frame in booleanTempB ?? Array.Empty<Brep>())
                        {
                            RhinoDoc.ActiveDoc.Objects.AddBrep(frame);
                        }
                        RhinoDoc.ActiveDoc.Objects.AddBrep(WindowFrame);
                        Guid opening = RhinoDoc.ActiveDoc.Objects.AddBrep(openingBrep);
                        RhinoObject openningObj = RhinoDoc.ActiveDoc.Objects.FindId(opening);
                        openningObj.RenderMaterial = mat;
                        openningObj.CommitChanges();
                    };
                }
            }

            // Returns the cutter solid in both wall branches, or the empty Brep from the
            // declaration when no wall was hit.
            return breps;
        }
        /// <summary>
        /// Measures each brep's distance to pt and returns the breps at the first two positions of
        /// the order SortList gives for those distances. The list must hold at least two breps.
        /// </summary>
        public List<Brep> closetsTwoBrep(Point3d pt, List<Brep> breps)
        {
            List<double> distance = new List<double>();
            foreach (var brep in breps)
            {
                var distanceSigle = pt.DistanceTo(brep.ClosestPoint(pt));
                distance.Add(distanceSigle);
            }

            List<Brep> outBrep = new List<Brep>();
            List<int> outIndex = new List<int>();
            Rs_Functions.Rs_Functions.SortList(distance, out outIndex);
            outBrep.Add(breps[outIndex[0]]);
            outBrep.Add(breps[outIndex[1]]);
            return outBrep;
        }
        /// <summary>
        /// Sets the guide curve's domain to 0–1, which changes the caller's curve, so t acts as a
        /// fraction of its length in parameter space. The brep is then split by its section with
        /// the perpendicular plane at t, and the section curves are also added to the document.
        /// </summary>
        public void splitBrep(Curve guildCrv, double t, Brep b, double tol, out List<Brep> sb)
        {
            List<Brep> sbTemp = new List<Brep>();
            guildCrv.Domain = new Interval(0.0, 1.0);
            Plane perFramePlane;
            guildCrv.PerpendicularFrameAt(t, out perFramePlane);
            Intersection.BrepPlane(b, perFramePlane, tol, out Curve[] c, out Point3d[] p);
            foreach (var curve in c)
            {
                RhinoDoc.ActiveDoc.Objects.AddCurve(curve);
            }
            sbTemp = b.Split(c, tol).ToList();
            RhinoApp.WriteLine("split {0} breps", sbTemp.Count);
            sb = sbTemp;
        }
        /// <summary>
        /// Builds straight bars across the opening surface. An edge of the plane-aligned bounding
        /// box is divided evenly, the surface is contoured on either side of each division, and
        /// each strip is clipped to the surface outline and thickened. direction selects the box
        /// edge by index, 0 or 1.
        /// </summary>
        public List<Brep> FrameGenaretor(int direction, Brep windowFrame, Brep windowLeafBaseSrf, int divNum, Plane windowBasePlane, double frameWidth, double frameThick, double tol)
        {
            // find point
            List<Brep> newFrame = new List<Brep>();
            Box b;
            Plane pln = Rs_Functions.Rs_Functions.AlignPlaneToVector(windowBasePlane, Vector3d.ZAxis);
            windowFrame.GetBoundingBox(pln, out b);
            NurbsCurve crv = b.ToBrep().Edges[direction].ToNurbsCurve();
            // divNum + 1 segments give divNum + 2 parameters, ends included. For example, divNum 2
            // on a 1.2-long edge gives points at 0, 0.4, 0.8 and 1.2.
            double[] tFrame = crv.DivideByCount(divNum + 1, true);
            List<Point3d> ptFrame = new List<Point3d>();
            foreach (var t in tFrame)
            {
                Point3d ptFrameTemp = crv.PointAt(t);
                ptFrame.Add(ptFrameTemp);
            }
            // dividePipe
            Point3d pt1A = ptFrame[0];
            Point3d pt1B = ptFrame[ptFrame.Count - 1]; //center Curve
            // Unit vector along the divided edge, used to shift the contour start points half a
            // bar width either way.
            Vector3d frameVec = new Vector3d(pt1A - pt1B);
            frameVec.Unitize();
            Point3d pt2A = pt1A;
            pt2A.Transform(Rhino.Geometry.Transform.Translation(frameVec * 0.5 * frameWidth));
            Point3d pt2B = pt1B;
            pt2B.Transform(Rhino.Geometry.Transform.Translation(frameVec * 0.5 * frameWidth));
            // Contour planes run perpendicular to the shifted edge, spaced by one division step,
            // so each division position gets a cut half a width to one side. crv3 below gets the
            // matching cut on the other side.
            Curve[] crv2 = Brep.CreateContourCurves(windowLeafBaseSrf, pt2A, pt2B, ptFrame[0].DistanceTo(ptFrame[1]));
            Point3d pt3A = pt1A;
            pt3A.Transform(Rhino.Geometry.Transform.Translation(frameVec * -0.5 * frameWidth));
            Point3d pt3B = pt1B;
            pt3B.Transform(Rhino.Geometry.Transform.Translation(frameVec * -0.5 * frameWidth));
            Curve[] crv3 = Brep.CreateContourCurves(windowLeafBaseSrf, pt3A, pt3B, ptFrame[0].DistanceTo(ptFrame[1]));
            List<Curve> curveBigSrf = new List<Curve>();
            // Pairs the two contour sets by index, so both arrays must hold matching curves. Each
            // pair, lengthened by five frame widths and closed by two end lines, forms a band
            // wider than the surface.
            for (int i = 0; i < crv2.Length; i++)
            {

                Curve tempCrv1 = crv2[i];
                Curve tempCrv2 = crv3[i];
                Curve srfExtend1 = tempCrv1.Extend(CurveEnd.Both, frameWidth * 5, CurveExtensionStyle.Line);
                Curve srfExtend2 = tempCrv2.Extend(CurveEnd.Both, frameWidth * 5, CurveExtensionStyle.Line);
                Line line1 = new Line(srfExtend1.PointAtStart, srfExtend2.PointAtStart);
                Line line2 = new Line(srfExtend1.PointAtEnd, srfExtend2.PointAtEnd);
                Curve mergedCrv = Curve.JoinCurves(new List<Curve> { srfExtend1, srfExtend2, line1.ToNurbsCurve(), line2.ToNurbsCurve() })[0];
                curveBigSrf.Add(mergedCrv);
            }

            Curve crvSerf = Curve.JoinCurves(windowLeafBaseSrf.DuplicateEdgeCurves())[0];
            foreach (var bigCrv in curveBigSrf)
            {
                // Intersecting each band with the joined outline of windowLeafBaseSrf trims it to
                // the opening; the first resulting region becomes one bar, thickened by half the
                // frame thickness.
                Curve crvIntersection = Curve.CreateBooleanIntersection(bigCrv, crvSerf, tol)[0];
                Brep BPlanar = Brep.CreatePlanarBreps(crvIntersection, tol)[0];
                Brep tempFrame = Rs_Functions.Rs_Functions.OffsetBrep(BPlanar, frameThick * 0.5, true);
                newFrame.Add(tempFrame);
            }

            return newFrame;
        }

        /// <summary>
        /// Returns interior or border iso curves spread evenly over the surface's parameter domain.
        /// Spacing is even in parameter, not in length.
        /// </summary>
        public static List<Curve> ExtractDistributedIsoCurves(
    Surface srf,
    int uCount,  // U方向划分数量
    int vCount,  // V方向划分数量
    bool includeBorders // 是否包含边缘曲线
)
        {
            List<Curve> isoCurves = new List<Curve>();
            if (srf == null) return isoCurves;

            // 1. 获取曲面的参数定义域
            Interval uInterval = srf.Domain(0);
            Interval vInterval = srf.Domain(1);

            // 2. 计算 V 方向的等分 (生成水平方向的曲线，沿着 U 走向)
            int vSegments = vCount + 1;

            // 如果不包含边框，我们通常从第 1 线开始，到第 vSegments - 1 结束
            // 如果包含边框，则从第 0 线到第 vSegments 结束
            int startLoop = includeBorders ? 0 : 1;
            int endLoop = includeBorders ? vSegments : vCount;

            // Example: vCount 2 without borders gives vSegments 3 and i = 1..2, so t = 1/3 and
            // 2/3. A count of 0 gives an empty loop (1..0) and no curves in that direction.
            for (int i = startLoop; i <= endLoop; i++)
            {
                // 算法：均分参数比例
                double t = (double)i / vSegments;

                // 将比例映射回曲面实际的 V 参数值
                double paramV = vInterval.ParameterAt(t);

                // 提取 ISO 曲线 (Direction 0 = U Iso-curve, 即沿 U 变化，V 固定)
                Curve c = srf.IsoCurve(0, paramV);
                if (c != null)
                    isoCurves.Add(c);
            }

            // 3. 计算 U 方向的等分 (生成垂直方向的曲线，沿着 V 走向)
            int uSegments = uCount + 1;

            startLoop = includeBorders ? 0 : 1;
            endLoop = includeBorders ? uSegments : uCount;

            for (int i = startLoop; i <= endLoop; i++)
            {
                double t = (double)i / uSegments;

                // 将比例映射回曲面实际的 U 参数值
                double paramU = uInterval.ParameterAt(t);

                // 提取 ISO 曲线 (Direction 1 = V Iso-curve, 即沿 V 变化，U 固定)
                Curve c = srf.IsoCurve(1, paramU);
                if (c != null)
                    isoCurves.Add(c);
            }

            return isoCurves;
        }

        /// <summary>
        /// Returns the split pieces of targetBrep whose first face's midpoint lies strictly inside
        /// a pipe of the given radius around railCrv. Every failure returns an empty list after a
        /// message, except an uncapped pipe, which returns all pieces.
        /// </summary>
        public static List<Brep> GetBrepFacesInsidePipe(
            Curve railCrv,
            double radius,
            Brep targetBrep,
            double tol)
        {
            List<Brep> resultFaces = new List<Brep>();

            // 1. 基础检查
            if (railCrv == null || !railCrv.IsValid || targetBrep == null || !targetBrep.IsValid || radius <= tol)
            {
                RhinoApp.WriteLine("GetBrepFacesInsidePipe: 输入几何无效或半径太小。");
                return resultFaces;
            }

            // 2. 生成圆管 Brep
            // PipeCapMode.Flat 说明: 如果曲线闭合则生成 Genus 1 圆环；
            // 如果曲线不闭合，两端会被封闭生成一个实体圆柱。
            Brep[] pipes = Brep.CreatePipe(
                railCrv,
                radius,
                true,  // localBlending
                PipeCapMode.Flat,
                false, // fitRail
                tol,
                0.1);  // angleTolerance

            if (pipes == null || pipes.Length == 0)
            {
                RhinoApp.WriteLine("GetBrepFacesInsidePipe: 圆管生成失败。");
                return resultFaces;
            }

            // Only the first pipe is used if CreatePipe returns several.
            Brep pipeBrep = pipes[0];

            // 3. 确保圆管是实体，方便后续判断内外
            if (!pipeBrep.IsSolid)
            {
                pipeBrep.CapPlanarHoles(tol);
            }

            // 4. 计算目标 Brep 与 圆管 的交集 (BrepBrep Intersection)
            // 得到一组交线，这些交线将目标曲面切割开
            Curve[] intersectionCurves;
            Point3d[] intersectionPoints;

            var intersectResult = Intersection.BrepBrep(targetBrep, pipeBrep, tol, out intersectionCurves, out intersectionPoints);

            if (intersectionCurves == null || intersectionCurves.Length == 0)
            {
                RhinoApp.WriteLine("GetBrepFacesInsidePipe: 圆管与目标 Brep 没有交集。");
                return resultFaces;
            }

            // 5. 使用交线分割目标 Brep
            // Split 方法会将 Brep 沿着这些曲线切开，产生新的面和新的 Trim 曲线
            Brep[] splitResult = targetBrep.Split(intersectionCurves, tol);

            if (splitResult == null || splitResult.Length == 0)
            {
                RhinoApp.WriteLine("GetBrepFacesInsidePipe: Split 操作未能分割曲面。");
                return resultFaces;
            }

            // 6. 遍历分割后的碎片，判断是否位于圆管内部
            // 如果圆管未能成功封闭 (非 Solid)，则无法使用 IsPointInside，此时只能全部返回
            if (!pipeBrep.IsSolid)
            {
                RhinoApp.WriteLine("GetBrepFacesInsidePipe: 警告 - 生成的圆管未能封闭，无法准确判断内外，返回所有分割碎片。");
                resultFaces.AddRange(splitResult);
                return resultFaces;
            }

            foreach (Brep piece in splitResult)
            {
                // 取碎片的第一个面进行判断
                if (piece.Faces.Count != 0)
                {
                    BrepFace face = piece.Faces[0];
                    // 为了避免取值坐落在边缘导致判断不准，先 ShrinkFace 再取 PointAt(u,v)
                    face.ShrinkFace(BrepFace.ShrinkDisableSide.None);

                    Interval uDomain = face.Domain(0);
                    Interval vDomain = face.Domain(1);


                    Point3d testPoint = face.PointAt(uDomain.Mid, vDomain.Mid);

                    // 判断点是否在圆管内部
                    if (pipeBrep.IsPointInside(testPoint, tol, strictlyIn: true))
                    {
                        resultFaces.Add(piece);
                    }
                }
            }

            return resultFaces;
        }

        /// <summary>
        /// Cuts the window openings into one wall object. Objects that WallInfo.FromObject
        /// recognizes receive copies of the cutters and are rebuilt by WallSolver. Other breps or
        /// extrusions are boolean-subtracted in place, and anything else is left unchanged.
        /// </summary>
        private void ApplyDoorOpenings(RhinoDoc doc, RhinoObject targetObj, List<Brep> cutters)
        {
            if (cutters == null || cutters.Count == 0) return;

            // 1. 尝试识别智能墙
            WallInfo info = WallInfo.FromObject(targetObj);

            if (info != null)
            {
                // === 逻辑 A: 智能墙更新 (内部合并) ===
                RhinoApp.WriteLine($"SmartWall detected. Absorbing {cutters.Count} cutters...");

                // 1. 将门窗刀具吸收进墙的列表 (深拷贝以防引用丢失)
                foreach (var c in cutters)
                {
                    // Each cutter is duplicated, so the stored list does not share the objects
                    // held by outputBreps.
                    info.InternalCutters.Add(c.DuplicateBrep());
                }

                // 2. 让 SmartWallSolver 负责生成正确的 Brep
                WallSolver solver = new WallSolver(doc);

                // 确保轮廓存在，否则用基线重建
                if (info.LeftCurve == null || info.RightCurve == null)
                {
                    double tol = doc.ModelAbsoluteTolerance;
                    // Missing side curves are rebuilt by offsetting the base curve half the wall
                    // width each way in world XY. The first offset result is used, or null if the
                    // offset fails.
                    Curve[] l = info.BaseCurve.Offset(Plane.WorldXY, info.Width / 2, tol, CurveOffsetCornerStyle.Sharp);
                    Curve[] r = info.BaseCurve.Offset(Plane.WorldXY, -info.Width / 2, tol, CurveOffsetCornerStyle.Sharp);
                    info.LeftCurve = l != null ? l[0] : null;
                    info.RightCurve = r != null ? r[0] : null;
                }

                // 直接调用更新，由 solver 替换对象
                solver.UpdateNeighborInDoc(info, info.LeftCurve, info.RightCurve);
            }
            else
            {
                // === 逻辑 B: 普通墙体外部挖洞 ===
                RhinoApp.WriteLine("Standard Brep detected. Performing boolean difference...");

                // 获取 Brep
                Brep targetBrep = targetObj.Geometry as Brep;
                // Extrusion objects are converted so they can also take the boolean difference.
                if (targetBrep == null)
                {
                    Extrusion e = targetObj.Geometry as Extrusion;
                    if (e != null) targetBrep = e.ToBrep();
                }

                if (targetBrep != null)
                {
                    double tol = doc.ModelAbsoluteTolerance;

                    // 执行差集: 墙 - 所有门窗
                    // Brep.CreateBooleanDifference 支持传入列表进行多刀切割
                    Brep[] results = Brep.CreateBooleanDifference(new[] { targetBrep }, cutters, tol);

                    if (results != null && results.Length > 0)
                    {
                        // 替换原物体
                        doc.Objects.Replace(targetObj.Id, results[0]);

                        // 如果布尔运算产生了多个结果体，添加剩余的
                        for (int i = 1; i < results.Length; i++)
                        {
                            doc.Objects.AddBrep(results[i], targetObj.Attributes);
                        }
                    }
                    else
                    {
                        // On failure the wall stays unchanged, while the window objects already
                        // added remain in the document.
                        RhinoApp.WriteLine("Boolean operation failed.");
                    }
                }
            }
        }
    }
}
