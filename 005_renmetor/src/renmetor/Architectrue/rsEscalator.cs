/*
 * Defines a Rhino command that turns a picked curve into an escalator model. RunCommand takes the
 * curve's endpoints as the base line and reads sizes (in meters, angle in degrees) from a dialog
 * prefilled with the last run's values. It then passes them, scaled to model units, to
 * EscalatorGenarator. The generator builds a pit band, two side panels, two handrail top bands and
 * a stepped body, returning them as breps. It also adds two glass handrail panels to the active
 * document itself. ConvertFromMeters and FilletBrepEdge are helpers the generator uses throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Collections;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Render;
using System.Globalization;
using Rs_Functions;
using static Rs_Functions.Rs_Functions;


namespace RenmeTor.Architectrue
{
    /// <summary>
    /// The command object persists between runs, so the property values below act as the remembered
    /// defaults for the next dialog.
    /// </summary>
    public class rsEscalator : Command
    {
        protected override void OnHelp()
        {
            // 打开浏览器跳转到帮助页面
            string helpUrl = "https://www.helpsite.example/detail/60";

            // 使用默认浏览器打开帮助页面
            OpenUrl(helpUrl);
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute lets the operating system open the address with its default handler;
            // any failure is printed to the command line instead of being thrown.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        //Prifab Section
        public double FloorHeigt { get; set; } = 4.0;//米
        /// <summary>
        /// These sizes are stored in meters and only scaled to model units when RunCommand calls
        /// the generator.
        /// </summary>
        public double PitDepth { get; set; } = 1.1;//米
        public double PlatformLength { get; set; } = 2.0;//米
        public double EscalatorWidth { get; set; } = 1.2;//米
        public double EscalatorAngle { get; set; } = 30.0;//度

        /// <summary>
        /// 构造函数
        /// </summary>
        public rsEscalator()
        {
            // Rhino creates the command once, so the constructor records that single object for
            // static access.
            Instance = this;
        }
        ///<summary>The only instance of the rsEscalator command.</summary>
        public static rsEscalator Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// 写死的命令名，不会改变
        /// </summary>
        public override string EnglishName
        {
            get
            {
                return "rsEscalator";
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A Chinese interface language selects the Chinese prompt; every other language gets
            // the English one.
            int languageID = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            string enStr;
            // Factor from meters to the document's model units, e.g. 1000 when the model is in
            // millimeters.
            double unitConvert = RhinoMath.UnitScale(UnitSystem.Meters,RhinoDoc.ActiveDoc.ModelUnitSystem);
            if (new CultureInfo(languageID).TwoLetterISOLanguageName == "zh")
                enStr = "选择基础线以生成自动扶梯";

            else
                enStr = "Please select base line to generate escalator";
            //get user input
            Result rc = RhinoGet.GetOneObject(enStr, true, ObjectType.Curve, out var objRef);
            // A cancelled or failed pick is passed straight back to Rhino.
            if (rc != Result.Success)
                return rc;
            Curve curve = objRef.Curve();
            if (curve == null)
                return Result.Failure;
            // The NURBS form is only checked for null; the geometry itself comes from the original
            // curve's endpoints.
            NurbsCurve nurbsCurve = curve.ToNurbsCurve();

            if (nurbsCurve == null)
                return Result.Failure;
            //load the previous data to the input form
            rsEscalatorArgs args = new rsEscalatorArgs
            {
                FloorHeigt = this.FloorHeigt,
                PitDepth = this.PitDepth,
                PlatformLength = this.PlatformLength,
                EscalatorWidth = this.EscalatorWidth,
                EscalatorAngle = this.EscalatorAngle
            };
            rsEscalatorDialog dialog = new rsEscalatorDialog(args);
            // The dialog opens with the stored values; nothing is saved or built unless it closes
            // with a positive result.
            if (dialog.ShowModal())
            {
                //get and check values from dialog
                args = dialog.Results;
                // Only validated arguments overwrite the remembered values, so an invalid entry
                // leaves the previous defaults intact.
                if (args.IsValid)
                {
                    this.FloorHeigt = args.FloorHeigt;
                    this.PitDepth = args.PitDepth;
                    this.PlatformLength = args.PlatformLength;
                    this.EscalatorWidth = args.EscalatorWidth;
                    this.EscalatorAngle = args.EscalatorAngle;

                    // Only the two endpoints matter; any curvature of the picked curve is ignored.
                    Line baseLine = new Line(curve.PointAtStart,curve.PointAtEnd);
                    List<Brep> escalatorBrep = new List<Brep>();
                    double d = args.EscalatorAngle;
                    // Lengths are converted to model units here, while the angle stays in degrees
                    // because the generator converts it to radians.
                    escalatorBrep = EscalatorGenarator(baseLine, args.FloorHeigt*unitConvert, args.PitDepth * unitConvert, args.PlatformLength * unitConvert, args.EscalatorWidth * unitConvert, d);

                    if (nurbsCurve != null)
                    {
                        foreach (Brep b in escalatorBrep)
                        {
                            // The returned breps are added without a material; the glass handrail
                            // panels were already added inside the generator.
                            doc.Objects.Add(b);
                        }
                    }
                }
            }

            doc.Views.Redraw();
            // Success is also returned when the dialog is dismissed or the arguments are invalid.
            return Result.Success;

        } //RunCommand

        /// <summary>
        /// 生成扶梯模型
        /// </summary>
        /// <param name="baseLine">顶部边线</param>
        /// <param name="FH">层高</param>
        /// <param name="PD">坑道深度</param>
        /// <param name="PL">支撑平台长度</param>
        /// <param name="EW">扶梯宽度</param>
        /// <param name="degree">扶梯角度</param>
        /// <returns>扶梯模型</returns>
        public static List<Brep> EscalatorGenarator(Line baseLine, double FH, double PD, double PL, double EW, double degree)
        {
            // Reuses a render material named "EscalatorGlass" if one exists, so repeated runs do
            // not create duplicates; otherwise a white material with 0.5 transparency is made and
            // registered.
            RenderMaterial mat = RhinoDoc.ActiveDoc.RenderMaterials.FirstOrDefault(rm => rm.Name == "EscalatorGlass");
            if (mat == null)
            {
                Rhino.DocObjects.Material materialSpec = new Rhino.DocObjects.Material();
                materialSpec.Name = "EscalatorGlass";
                materialSpec.DiffuseColor = System.Drawing.Color.White;
                materialSpec.SpecularColor = System.Drawing.Color.White;
                materialSpec.Transparency = 0.5;
                mat = RenderMaterial.CreateBasicMaterial(materialSpec, RhinoDoc.ActiveDoc);
                RhinoDoc.ActiveDoc.RenderMaterials.Add(mat);
            }
            // Flattening the line onto a horizontal plane through its start keeps the escalator's
            // direction horizontal even if the picked endpoints differ in height.
            Curve topLine = Curve.ProjectToPlane(baseLine.ToNurbsCurve(), new Plane(baseLine.ToNurbsCurve().PointAtStart, Vector3d.ZAxis));

            Point3d point1 = topLine.PointAtStart;
            Point3d point8 = topLine.PointAtEnd;

            // Unit horizontal direction of travel; all profile points are offset along it from the
            // start point.
            Vector3d horizontalD = point8 - point1;
            double absTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            point8.Transform(Transform.Translation(new Vector3d(0, 0, FH)));
            horizontalD.Unitize();
            Point3d point2 = point1;
            point2.Transform(Transform.Translation(horizontalD * PL));
            Point3d point3 = point2;
            // Horizontal run of the slope is FH / tan(angle); with FH = 4 and 30°, tan ≈ 0.577, so
            // point3 lies about 6.93 beyond point2 and 4 higher.
            point3.Transform(Transform.Translation(horizontalD * (FH / Math.Tan(degree * Math.PI / 180))));
            point3.Transform(Transform.Translation(new Vector3d(0d, 0d, FH)));
            Point3d point4 = point3;
            point4.Transform(Transform.Translation(horizontalD * PL));

            Polyline boundingboxExtruBoundry = new Polyline(new List<Point3d>() { point1,point2,point3,point4 });
            // Sweeping the vertical line along the profile point1→point2→point3→point4 gives a
            // ribbon that hangs PD below the profile.
            Brep extruBrep =Brep.CreateFromSweep(boundingboxExtruBoundry.ToNurbsCurve(),new Line(point1,Vector3d.ZAxis * -PD).ToNurbsCurve(),false,RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];
            // The ribbon is thickened to the escalator width by offsetting half the width.
            Brep EscalatorBand = Rs_Functions.Rs_Functions.OffsetBrep(extruBrep, 0.5 * EW, true);

            //创建扶手
            //创建扶手边线
            Vector3d directionToBond = BrepClosestPtNormal(extruBrep, point1);
            // Plane through point2 whose normal is the ribbon's side normal; later curve offsets
            // happen within this plane.
            Plane coe =new Plane(point2, directionToBond);
            double handrailLengthofFlat = ConvertFromMeters(1.2);
            // Side rails start 1.2 m along the lower platform and end PL − 1.2 m past the slope
            // top; with PL = 2 that is 0.8 m onto the upper platform.
            Point3d point5 = point1;
            point5.Transform(Transform.Translation(horizontalD * handrailLengthofFlat));
            Point3d point6 = point3;
            point6.Transform(Transform.Translation(horizontalD * (PL - handrailLengthofFlat)));
            Polyline b = new Polyline(new List<Point3d>() { point5,point2,point3,point6 });
            double thickOffset = ConvertFromMeters(0.2);
            // A 0.2 m tall ribbon along the side-rail path, later thickened by 0.05 m.
            Brep brep = Brep.CreateFromSweep(b.ToNurbsCurve(), new Line(point5,Vector3d.ZAxis * thickOffset).ToNurbsCurve(), false, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];

            //创建扶手厚度
            double offsetValue = ConvertFromMeters(0.05);
            Brep brep1 = Rs_Functions.Rs_Functions.OffsetBrep(brep, offsetValue, true);
            Point3d crvPm1 = point5;
            Point3d crvPm2 = point5;
            // Each short cross line spans the rail thickness at a rail end's top. FilletBrepEdge
            // uses these lines to locate the edges to round.
            crvPm1.Transform(Transform.Translation(directionToBond* offsetValue));
            crvPm2.Transform(Transform.Translation(directionToBond * -offsetValue));
            Line cuttingLine = new Line(crvPm1, crvPm2);
            cuttingLine.Transform(Transform.Translation(Vector3d.ZAxis * thickOffset));

            Point3d crvPm3 = point6;
            Point3d crvPm4 = point6;
            crvPm3.Transform(Transform.Translation(directionToBond * offsetValue));
            crvPm4.Transform(Transform.Translation(directionToBond * -offsetValue));
            Line cuttingLine1 = new Line(crvPm3, crvPm4);
            cuttingLine1.Transform(Transform.Translation(Vector3d.ZAxis * thickOffset));

            // Edge index 5 of the swept ribbon supplies the third cutting location; this depends
            // on the edge order Rhino produces for that sweep.
            Point3d crvPm5 = brep.Edges[5].EdgeCurve.PointAtEnd;
            Point3d crvPm6 = brep.Edges[5].EdgeCurve.PointAtEnd;
            crvPm5.Transform(Transform.Translation(directionToBond * offsetValue));
            crvPm6.Transform(Transform.Translation(directionToBond * -offsetValue));
            Line cuttingLine2 = new Line(crvPm5, crvPm6);

            List<Curve> cuttingCurves = new List<Curve>();
            cuttingCurves.Add(cuttingLine.ToNurbsCurve());
            cuttingCurves.Add(cuttingLine1.ToNurbsCurve());
            cuttingCurves.Add(cuttingLine2.ToNurbsCurve());

            // The radius is kept just under the 0.2 m rail height by ten tolerances, so the
            // rounding does not consume the whole end face.
            Brep brep2 = FilletBrepEdge(brep1, cuttingCurves, thickOffset - absTol * 10);
            Brep brep3 = brep2.DuplicateBrep();

            // Each copy is moved to one side so the two rails sit 0.05 m inside the escalator's
            // half-width.
            brep3.Transform(Transform.Translation(directionToBond * (EW * 0.5 - offsetValue)));

            Brep brep4 = brep2.DuplicateBrep();

            brep4.Transform(Transform.Translation(directionToBond * -(EW * 0.5 - offsetValue)));

            //将扶梯边与平台连接
            Polyline downEdge = b.Duplicate();
            Polyline upEdge = b.Duplicate();
            // The handrail outline is a copy of the rail path raised by 1.1 m times the kernel's
            // geometry scale.
            double featuresPt = ConvertFromMeters(1.1 * SysKernel.GeomoetryScale);
            upEdge.Transform(Transform.Translation(Vector3d.ZAxis * featuresPt));

            // The two arcs close the outline at each end, leaving tangent to the lower path and
            // ending on the raised copy.
            Arc downEdgeA = new Arc(downEdge.ToNurbsCurve().PointAtStart,downEdge.ToNurbsCurve().TangentAtStart * -1,upEdge.ToNurbsCurve().PointAtStart);
            Arc upEdgeA = new Arc(downEdge.ToNurbsCurve().PointAtEnd, downEdge.ToNurbsCurve().TangentAtEnd, upEdge.ToNurbsCurve().PointAtEnd);
            // Both paths plus both arcs are expected to join into one closed loop; only the first
            // joined curve is used.
            Curve upAndDown = Curve.JoinCurves(new List<Curve>() { downEdge.ToNurbsCurve(),upEdge.ToNurbsCurve(),downEdgeA.ToNurbsCurve(),upEdgeA.ToNurbsCurve() })[0];

            //扶手的截面线—圆角
            double filletRedius = ConvertFromMeters(0.05);
            upAndDown.Transform(Transform.Translation(Vector3d.ZAxis * filletRedius));
            //创建扶手的路径
            double handrailOffset = ConvertFromMeters(1.2);
            // Corners of the loop are rounded with a 1.2 m radius, using a single radius for all
            // of them.
            Curve upAndDownTan = Curve.CreateFilletCornersCurve(upAndDown, handrailOffset, absTol, 1);
            double lineLength = ConvertFromMeters(0.02);
            // Offsetting the rounded loop by 0.02 m in the side plane gives the outer boundary of
            // the handrail band.
            Curve linePath = upAndDownTan.Offset(coe, lineLength,absTol, CurveOffsetCornerStyle.Sharp)[0];

            // The region inside the offset loop becomes the glass panel. Its two shifted copies
            // are added to the document here with the glass material, not returned.
            Brep handrail = Brep.CreatePlanarBreps(linePath, absTol)[0];
            Brep handrail1 =handrail.DuplicateBrep();
            Brep handrail2 =handrail.DuplicateBrep();
            handrail1.Transform(Transform.Translation(directionToBond * (EW * 0.5 - offsetValue)));
            handrail2.Transform(Transform.Translation(directionToBond * -(EW * 0.5 - offsetValue)));
            Guid id = RhinoDoc.ActiveDoc.Objects.AddBrep(handrail1);
            RhinoObject ro = RhinoDoc.ActiveDoc.Objects.FindId(id);
            ro.RenderMaterial = mat;
            ro.CommitChanges();
            Guid id1 = RhinoDoc.ActiveDoc.Objects.AddBrep(handrail2);
            RhinoObject ro2 = RhinoDoc.ActiveDoc.Objects.FindId(id1);
            ro2.RenderMaterial = mat;
            ro2.CommitChanges();

            // The 0.02 m strip between the rounded loop and its offset is thickened into the
            // handrail's top band.
            Brep topPlane1 = Rs_Functions.Rs_Functions.OffsetBrep(Brep.CreatePlanarBreps(new List<Curve>() {upAndDownTan,linePath }, absTol)[0], lineLength,true);
            Brep topPlane2 =topPlane1.DuplicateBrep();
            Brep topPlane3 =topPlane1.DuplicateBrep();

            topPlane2.Transform(Transform.Translation(directionToBond * (EW * 0.5 - offsetValue)));
            topPlane3.Transform(Transform.Translation(directionToBond * -(EW * 0.5 - offsetValue)));

            //在顶部生成线条

            double lineOffsetValue = ConvertFromMeters(0.16 * SysKernel.GeomoetryScale);
            Line featureLine = new Line(point2, point3);

            Line featureLine1 = featureLine;
            Line featureLine2 =featureLine;

            // The slope line is shifted to both sides, 0.1 m inside the half-width, to bound the
            // steps.
            featureLine1.Transform(Transform.Translation(directionToBond * (0.5 * EW - offsetValue * 2 )));
            featureLine2.Transform(Transform.Translation(directionToBond * -(0.5 * EW - offsetValue * 2)));

            Line featureLine3 = new Line(featureLine1.ToNurbsCurve().PointAtStart, featureLine2.ToNurbsCurve().PointAtStart);
            Line featureLine4 = new Line(featureLine1.ToNurbsCurve().PointAtEnd, featureLine2.ToNurbsCurve().PointAtEnd);

            // Step count comes from floor height over a 0.16 m spacing; with FH = 4 and scale 1, 4
            // / 0.16 = 25. Both values are in model units, so the count does not depend on units.
            int numberC = (int) Math.Ceiling(FH / lineOffsetValue);

            // numberC tween lines lie between the bottom and top cross lines. Pairing the list
            // with the bottom line first against the list with the top line last gives numberC + 1
            // consecutive pairs.
            Curve[] featureCurves = Curve.CreateTweenCurves(featureLine3.ToNurbsCurve(), featureLine4.ToNurbsCurve(), numberC, absTol);
            List<Curve> featureCurvesLists = new List<Curve>();
            featureCurvesLists.Add(featureLine3.ToNurbsCurve());
            featureCurvesLists.AddRange(featureCurves);

            List<Curve> featureCurves2 = new List<Curve>();
            featureCurves2.AddRange(featureCurves);
            featureCurves2.Add(featureLine4.ToNurbsCurve());

            List<Brep> brepTemp = new List<Brep>();
            // Each pair of neighbouring cross lines yields one step, so 25 tweens give 26 steps of
            // about 0.154 each for FH = 4.
            for (int i = 0;i< featureCurvesLists.Count;i++)
            {
                Curve crvD = featureCurvesLists[i];
                Curve crvU = featureCurves2[i];

                Curve newT = crvD.DuplicateCurve();
                // The lower line raised to the upper line's height marks the corner between the
                // riser and tread.
                newT.Transform(Transform.Translation(Vector3d.ZAxis * (crvU.PointAtStart.Z - crvD.PointAtStart.Z)));

                // The first loft forms the horizontal tread from that corner to the upper line,
                // the second the vertical riser from the lower line up to the corner.
                Brep brepL = Brep.CreateFromLoft(new List<Curve>() { newT, crvU }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                Brep brepU = Brep.CreateFromLoft(new List<Curve>() { crvD, newT }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                brepTemp.Add(brepL);
                brepTemp.Add(brepU);
            }
            // Treads and risers are joined into one stepped brep, taking the first join result.
            Brep brocket = Brep.JoinBreps(brepTemp, absTol)[0];
            // The returned list holds the pit band, the two side rails, the two handrail top bands
            // and the steps.
            return new List<Brep>() { EscalatorBand,brep3,brep4,topPlane2,topPlane3,brocket};
        }

        public static double ConvertFromMeters(double meters)
        {
            // Reads the active document's units each call, e.g. 1.2 m becomes 1200 in a millimeter
            // model.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            // 执行单位转换
            double convertedValue = meters * unitScale;

            return convertedValue;
        }
        /// <summary>
        /// Finds the edges of b whose midpoints lie within tolerance of any guide curve and fillets
        /// them. The last matched edge gets a 1.2 m radius and the others get the given radius; the
        /// first fillet result is returned after coplanar faces are merged.
        /// </summary>
        public static Brep FilletBrepEdge(Brep b, List<Curve> edgeCrvlist, double radius)
        {
            // 获取所有边线
            BrepEdgeList brepEdgeCrvs = b.Edges;
            List<int> hs = new List<int>();

            for (int i = 0; i < edgeCrvlist.Count; i++)
            {
                Curve edgeCrv = edgeCrvlist[i];
                // Reparameterising both curves to [0, 1] lets PointAt(0.5) give each edge's
                // parametric midpoint; the caller's guide curves are changed in place.
                edgeCrv.Domain = new Interval(0, 1);

                foreach (BrepEdge brepEdgeCrv in brepEdgeCrvs)
                {
                    Curve curCrv = brepEdgeCrv.EdgeCurve;
                    curCrv.Domain = new Interval(0, 1);
                    Point3d midpoint = curCrv.PointAt(0.5);

                    edgeCrv.ClosestPoint(midpoint, out double parms);

                    // An edge matching more than one guide curve is recorded once per match.
                    if (edgeCrv.PointAt(parms).DistanceTo(midpoint) <= RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                    {
                        hs.Add(brepEdgeCrv.EdgeIndex);
                        RhinoApp.WriteLine(brepEdgeCrv.EdgeIndex.ToString());
                    }
                }
            }

            List <double> fs = new List<double>();
            // The radius list pairs one-to-one with the edge indices; the last entry is always
            // replaced by the 1.2 m value.
            for (int i = 0; i < hs.Count - 1; i++)
            {
                fs.Add(radius);
            }

            double doubleChecked = ConvertFromMeters(1.2);

            fs.Add(doubleChecked);

            // Passing the same list as start and end radii gives each edge a constant radius along
            // its length.
            Brep c = Brep.CreateFilletEdges(b, hs, fs, fs,BlendType.Fillet, RailType.RollingBall, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];
            c.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            return c;
        }
    }
}
