/*
 * Turns picked open polylines into a zigzag ramp: one joined brep of level corner pads and sloped
 * strips, plus vertical handrail walls. RunCommand gathers the curves and the style, width and
 * handrail height options. It converts the remembered metre values into model units and back, then
 * calls ZigZagGenerator once per curve and adds its breps to the document. The style decides which
 * curve and width reach the generator: the curve as picked, the curve reversed so the offset lands
 * on the other side, or a half-width offset copy with a negated width so the ramp straddles the
 * original.
 */
using System;
using System.Collections.Generic;
using ls = Rhino.UnitSystem;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace RenmeTor.Architectrue
{
    public class rsZigZagRamp : Command
    {
        // 重写帮助方法
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/61";
            OpenUrl(url);  // 打开定义的链接
        }

        // 打开URL的通用方法
        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the address to the shell, so it opens in the system's
                // default handler. Any failure is only written to the command line.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true  // 使用默认浏览器打开链接
                });
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsZigZagRamp()
        {
           
            // Rhino constructs the command itself, so the static Instance is set here rather than
            // by callers.
            Instance = this;
        }

        ///<summary>The only instance of the rsZigZagRamp command.</summary>
        public static rsZigZagRamp Instance
        {
            get; private set;
        }

        public override string EnglishName => "rsZigZagRamp";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double tol = doc.ModelAbsoluteTolerance;
            string getObjectPrompt;
            string disOptionPrompt;
            string heightOptionPrompt;
            string selectObjectPrompt;
            string[] optionValues;
            // LanguageIdentifier is a culture id, and only its two-letter code is checked: any
            // "zh" culture gets the Chinese prompts, and every other culture gets the English
            // ones.
            var language = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);

            if (language.TwoLetterISOLanguageName == "zh")
            {
                getObjectPrompt = "选择多重直线以生成折线坡道：";
                disOptionPrompt = "坡道宽度";
                heightOptionPrompt = "栏杆高度";
                selectObjectPrompt = "成功选取目标多重直线";
                optionValues = new string[] { "左侧", "右侧", "中心" };
            }
            else
            {
                getObjectPrompt = "Please select polylin to genarate zigzag ramp：";
                disOptionPrompt = "RampWidth";
                heightOptionPrompt = "HandrailHeight";
                selectObjectPrompt = "Successful select target polyline";
                optionValues = new string[] { "Left", "Right", "Center" };
            }

            // lastDis and lastHeight are kept in metres. Scaling by this factor shows them in
            // model units; for example, in a millimetre model the factor is 1000, so the 2.0
            // default appears as 2000.
            double modelUnitScale = RhinoMath.UnitScale(ls.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            double dis = lastDis * modelUnitScale;
            double height = lastHeight * modelUnitScale;
            int styleIndex = lastStyle;

            
            List<ObjRef> inputCurves = new List<ObjRef>();
            using (GetObject getObject = new GetObject())
            {
                getObject.SetCommandPrompt(getObjectPrompt);
                getObject.GeometryFilter = ObjectType.Curve;
                // Both options have a lower limit of 0.01 in model units, so neither a zero nor a
                // negative width or height can be entered.
                OptionDouble dis1 = new OptionDouble(dis, true, 0.01);
                OptionDouble height1 = new OptionDouble(height, true, 0.01);
                // The returned index identifies the style option when it is picked in the loop
                // below.
                int currStyleIndex = getObject.AddOptionList(language.TwoLetterISOLanguageName=="zh"?"样式":"Style", optionValues, styleIndex);
                getObject.AddOptionDouble(disOptionPrompt, ref dis1);
                getObject.AddOptionDouble(heightOptionPrompt, ref height1);
              
                while (true)
                {
                    // A minimum of 1 and a maximum of 0 means at least one curve with no upper
                    // limit.
                    GetResult result = getObject.GetMultiple(1,0);
                    // On cancel or any other non-success state, the command ends here with that
                    // result and keeps the previous remembered values.
                    if(getObject.CommandResult() != Result.Success)
                        return getObject.CommandResult();
                    if (result == GetResult.Object)
                    {
                        for (int i = 0; i < getObject.ObjectCount; i++)
                        {
                            inputCurves.Add(getObject.Object(i));
                        }
                        RhinoApp.WriteLine(selectObjectPrompt);
                        break;
                    }
                    else if (result == GetResult.Option)
                    {
                        // Only the list option needs reading by hand. The two double options write
                        // their new values into dis1 and height1 through the ref registration.
                        if (getObject.OptionIndex() == currStyleIndex)
                        {
                            styleIndex=getObject.Option().CurrentListOptionIndex;
                        }
                    }
                    else
                        break;
                }
                dis = dis1.CurrentValue;
                height = height1.CurrentValue;
            }
            // Dividing by the same factor stores the values back in metres, so they carry over to
            // the next run even if the model units change.
            lastDis = dis / modelUnitScale;
            lastHeight = height / modelUnitScale;
            lastStyle = styleIndex;

            foreach (ObjRef objRef in inputCurves)
            {
                Curve originPolyline = objRef.Curve();

                if (styleIndex == 0)
                {
                    List<Brep> rails1 = new List<Brep>();
                    Brep railing1 = ZigZagGenerator(originPolyline, dis, height, out rails1);
                    if (railing1 == null)
                        continue;
                    doc.Objects.AddBrep(railing1);

                    foreach (Brep rail in rails1)
                    {
                        doc.Objects.AddBrep(rail);
                    }

                }
                else if (styleIndex == 1)
                {
                    // Reversing the direction flips the side on which ZigZagGenerator's positive
                    // offset falls, which gives the opposite-side style.
                    originPolyline.Reverse();

                    List<Brep> rails2 = new List<Brep>();
                    Brep railing2 = ZigZagGenerator(originPolyline, dis, height, out rails2);
                    if (railing2 == null)
                        continue;
                    doc.Objects.AddBrep(railing2);

                    foreach (Brep rail in rails2)
                    {
                        doc.Objects.AddBrep(rail);
                    }
                }
                else if (styleIndex == 2)
                {
                    Curve ExCrv = originPolyline.DuplicateCurve();
                    // The copy is flattened before offsetting; the original curve keeps its
                    // heights for the Z values restored below.
                    ExCrv.Transform(Transform.PlanarProjection(Plane.WorldXY));
                    // This is a half-width offset with sharp corners, and only the first resulting
                    // curve is used.
                    Curve exOffset = ExCrv.Offset(Plane.WorldXY, dis *0.5, tol, CurveOffsetCornerStyle.Sharp)[0];

                    Polyline originPoly = new Polyline();
                    if (!originPolyline.TryGetPolyline(out originPoly))
                        continue;

                    Polyline exOffsetPoly = new Polyline();
                    exOffset.TryGetPolyline(out exOffsetPoly);

                    List<Point3d> ptForCalculation = new List<Point3d>();

                    // Offset and original vertices are paired by index. Each offset point takes
                    // the Z of its matching original vertex, so the shifted polyline climbs the
                    // same way as the picked one.
                    for (int i = 0; i < originPoly.Count; i++)
                    {
                        Point3d exPt = exOffsetPoly[i];
                        exPt.Z = originPoly[i].Z;
                        ptForCalculation.Add(exPt);
                    }

                    Polyline ptForRamp = new Polyline(ptForCalculation);

                    List<Brep> rails2 = new List<Brep>();
                    // The full width is negated, so the ramp is offset back across the original
                    // line. With dis = 2, the edge lies 1 unit to one side and the ramp reaches 1
                    // unit past the original on the other side.
                    Brep railing2 = ZigZagGenerator(ptForRamp.ToNurbsCurve(), dis*-1.0, height, out rails2);
                    if (railing2 == null)
                        continue;
                    doc.Objects.AddBrep(railing2);

                    foreach (Brep rail in rails2)
                    {
                        doc.Objects.AddBrep(rail);
                    }
                }

  
            }

            return Result.Success;
        }

        /// <summary>
        /// These are session-wide defaults in metres that persist between runs of the command: ramp
        /// width, handrail height and the style index (0 left, 1 right, 2 center).
        /// </summary>
        public static double lastDis = 2.0;
        public static double lastHeight = 1.1;
        public static int lastStyle = 0;


        /// <summary>
        /// Builds the ramp as one joined brep of corner triangles and wall quads, and returns the
        /// handrail walls of height h through outRails. A closed polyline, or a curve that is no
        /// polyline, gives null for both.
        /// </summary>
        public Brep ZigZagGenerator(Curve inputCrv,double dis,double h,out List<Brep> outRails)
        {
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Polyline inputPolyline = new Polyline();
            bool isPolyline = inputCrv.TryGetPolyline(out inputPolyline);

            if (!isPolyline || inputPolyline.IsClosed)
            {
                outRails = null;
                return null;
            }


            // For a polyline with n points there are n-1 segments and n-2 interior vertices. Index
            // i of nextLines, preLines and vertexPts all refer to the same corner. For example,
            // with points P0..P3, corner 0 is P1, with pre segment P0-P1 and next segment P1-P2.
            Line[] lineSegments = inputPolyline.GetSegments();
            List<Line> nextLines = new List<Line>(lineSegments);
            nextLines.RemoveAt(0);
            List<Line> preLines = new List<Line>(lineSegments);
            preLines.RemoveAt(lineSegments.Length - 1);
            List<Point3d> vertexPts = new List<Point3d> ();
            vertexPts.AddRange(inputPolyline);
            vertexPts.RemoveAt(0);
            // After the first point is removed, the list holds Count-1 points, so index Count-2 is
            // the last one. Only the interior vertices remain.
            vertexPts.RemoveAt(inputPolyline.Count - 2);

            List<Curve> offsetLines = new List<Curve>();
            //生成偏移线
            for (int i = 0; i < lineSegments.Length; i++)
            {
                // Each segment is offset on its own in the XY plane by dis. The sign of dis picks
                // the side, and the offsets keep their segments' heights.
                Curve offsetSingleLinesCrv = lineSegments[i].ToNurbsCurve().Offset(Plane.WorldXY, dis, tol, CurveOffsetCornerStyle.None)[0];
                offsetLines.Add(offsetSingleLinesCrv);
            }
            List<Curve> nextOffsetLines = new List<Curve>(offsetLines);
            nextOffsetLines.RemoveAt(0);
            List<Curve> preOffsetLines = new List<Curve>(offsetLines);
            preOffsetLines.RemoveAt(offsetLines.Count - 1);
            //定义点集和面集
            List<Point3d> ptList = new List<Point3d> ();
            List<Brep> brepList = new List<Brep> ();
            List<Curve> railsCurves = new List<Curve>();
            List<Curve> convexCurves = new List<Curve>();


            for (int i = 0; i < vertexPts.Count; i++)
            {
                Plane plane = Plane.WorldXY;
                plane.Origin = vertexPts[i];
                // Both neighbouring offsets are projected onto a horizontal plane at the corner's
                // height, so every corner pad is level at its vertex's Z.
                Curve nextCrv = Curve.ProjectToPlane(nextOffsetLines[i], plane);
                Curve preCrv = Curve.ProjectToPlane(preOffsetLines[i], plane);

                CurveIntersections crvPt = Intersection.CurveCurve(nextCrv, preCrv, tol, tol);

                // If the two projected offsets cross, this corner is on the inside of the turn and
                // they overlap. If they do not cross, the corner is on the outside and they leave
                // a gap.
                if (crvPt.Count != 0)
                {
                    //生成三角面1
                    Point3d intersectionPt = crvPt[0].PointA;
                    Curve line4Test = Curve.ProjectToPlane(nextLines[i].ToNurbsCurve(), plane);
                    Curve line4Test2 = Curve.ProjectToPlane(preLines[i].ToNurbsCurve(), plane);
                    // The crossing point is dropped onto each original segment. The two feet and
                    // the vertex bound the pad on the path side.
                    line4Test.ClosestPoint(intersectionPt, out double t);
                    Point3d pt4Test = line4Test.PointAt(t);

                    line4Test2.ClosestPoint(intersectionPt, out double t2);
                    Point3d pt4Test2 = line4Test2.PointAt(t2);
                    Polyline line4CutRails = new Polyline();
                    line4CutRails.Add(intersectionPt);
                    line4CutRails.Add(pt4Test2);
                    line4CutRails.Add(vertexPts[i]);
                    line4CutRails.Add(pt4Test);
                    line4CutRails.Add(intersectionPt);

                    // If the two feet coincide within tolerance, the loop has no area, so no pad
                    // face is made.
                    if (pt4Test.DistanceTo(pt4Test2) > tol)
                    {
                        Brep[] tri1 = Brep.CreatePlanarBreps(line4CutRails.ToNurbsCurve(), tol);
                        brepList.Add(tri1[0]);
                    }

                    //计算duanLine和zhongLine

                    Line duanLine = new Line(intersectionPt, pt4Test);
                    Line zhongLine = new Line(intersectionPt, pt4Test2);
                    // Per corner, exactly two cross-lines are added, in the order zhong (on the
                    // previous segment) then duan (on the next segment). The pairing loop below
                    // depends on this order.
                    railsCurves.Add(zhongLine.ToNurbsCurve());
                    railsCurves.Add(duanLine.ToNurbsCurve());
                    // The vertex-to-foot lines become part of the outline that is extruded into
                    // handrails.
                    Line convexLine0 = new Line(vertexPts[i], pt4Test);
                    Line convexLine1 = new Line(vertexPts[i], pt4Test2);
                    convexCurves.Add(convexLine0.ToNurbsCurve());
                    convexCurves.Add(convexLine1.ToNurbsCurve());
                }
                else
                {
                    //生成三角面2
                    Curve preProj = Curve.ProjectToPlane(nextOffsetLines[i].ToNurbsCurve(), plane);
                    Curve nextProj = Curve.ProjectToPlane(preOffsetLines[i].ToNurbsCurve(), plane);

                    Line preProjLine = new Line(preProj.PointAtStart, preProj.PointAtEnd); 
                    Line nextProjLine = new Line(nextProj.PointAtStart, nextProj.PointAtEnd);

                    // finiteSegments is false, so the offsets are extended until they meet. That
                    // gives the sharp outer corner point between the two offset ends.
                    Intersection.LineLine(preProjLine, nextProjLine, out double a, out double b, tol, false);

                    Point3d intersectionPt = preProjLine.PointAt(a);
                    Polyline line4CutRails = new Polyline();
                    line4CutRails.Add(intersectionPt);
                    line4CutRails.Add(preProjLine.ToNurbsCurve().PointAtStart);
                    line4CutRails.Add(vertexPts[i]) ;
                    line4CutRails.Add(nextProjLine.ToNurbsCurve().PointAtEnd);
                    line4CutRails.Add(intersectionPt);

                    ptList.AddRange(line4CutRails);

                    if (preProjLine.ToNurbsCurve().PointAtStart.DistanceTo(nextProjLine.ToNurbsCurve().PointAtEnd) > tol)
                    {
                        Brep[] tri1 = Brep.CreatePlanarBreps(line4CutRails.ToNurbsCurve(), tol);
                        brepList.Add(tri1[0]);
                    }

                    //计算duanLine和zhongLine
                    Line duanLine = new Line(preProjLine.ToNurbsCurve().PointAtStart,vertexPts[i]);
                    Line zhongLine = new Line(nextProjLine.ToNurbsCurve().PointAtEnd, vertexPts[i]);
                    railsCurves.Add(zhongLine.ToNurbsCurve());
                    railsCurves.Add(duanLine.ToNurbsCurve());

                    Line convexLine2 = new Line(preProjLine.ToNurbsCurve().PointAtStart, intersectionPt);
                    Line convexLine3 = new Line(nextProjLine.ToNurbsCurve().PointAtEnd, intersectionPt);
                    convexCurves.Add(convexLine2.ToNurbsCurve());
                    convexCurves.Add(convexLine3.ToNurbsCurve());
                }

            }
            //首尾直线
            Line header = new Line(offsetLines[0].PointAtStart, lineSegments[0].ToNurbsCurve().PointAtStart);
            Line tailer = new Line(offsetLines[offsetLines.Count-1].PointAtEnd, lineSegments[lineSegments.Length-1].ToNurbsCurve().PointAtEnd);
            railsCurves.Insert(0,header.ToNurbsCurve());
            railsCurves.Add(tailer.ToNurbsCurve());
            //生成内壁四边面

            List<Brep> innerWall = new List<Brep>();
            // After the insert and add, the list reads header, zhong, duan, zhong, duan, ...,
            // tailer, which is 2(n-1) curves. Taking them in pairs gives one loft per segment,
            // bounded by the cross-lines at its two ends. With three points this is (header,
            // zhong) and (duan, tailer), two sloped strips.
            for (int i = 0; i < railsCurves.Count; i = i + 2)
            {
                Brep quadBrep = Brep.CreateFromLoft(new List<Curve> { railsCurves[i], railsCurves[i + 1] }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                innerWall.Add(quadBrep);

                // Edges 0 and 2 of each strip join the corner lines in the set of outline curves
                // that is merged below.
                convexCurves.Add(quadBrep.Edges[0]);
                convexCurves.Add(quadBrep.Edges[2]);
            }
            //组合才封闭
            List<Brep> allBreps = new List<Brep>();
            allBreps.AddRange(brepList);
            allBreps.AddRange(innerWall);

            // Only the first brep that JoinBreps returns is kept as the ramp.
            Brep railingBrep = Brep.JoinBreps(allBreps, tol)[0];

            // Touching outline pieces merge, so each joined curve runs along a whole side of the
            // ramp.
            Curve[] innerLines = Curve.JoinCurves(convexCurves);

            List<Brep> outerRails = new List<Brep>();
            for (int i = 0; i < innerLines.Length; i++)
            {
                // Each outline is extruded straight up by h. SplitKinkyFaces breaks the extrusion
                // at the polyline's corners into separate faces, and these are rejoined into a
                // single handrail brep per outline.
                BrepFaceList extrusion = Surface.CreateExtrusion(innerLines[i], Vector3d.ZAxis * h).ToBrep().Faces;
                extrusion.SplitKinkyFaces();
                List<Brep> outRailParts = new List<Brep>();
                for (int j = 0; j < extrusion.Count; j++)
                {
                    outRailParts.Add(extrusion[j].ToBrep());
                }
                Brep outRail = Brep.JoinBreps(outRailParts, tol)[0];
                outerRails.Add(outRail);
            }
            outRails = outerRails;
            return railingBrep;

        }
    }
}
