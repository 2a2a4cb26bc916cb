/*
 * Builds road-marking surfaces in the Rhino document from pairs of selected road edge curves.
 * RunCommand asks for a lane width and a centre type: a plain centre line, a centre planter, or a
 * planter plus bicycle lanes. For each consecutive pair of curves it trims both to their shared
 * stretch with subCrvPairByClosetPt, tweens a centre curve, offsets lane lines from it, and lofts
 * each line into a thin ribbon that it adds to the document with one of three named render
 * materials. directionalArrowGenerator, bicyclePatternGenarator and dashCrvFake only return curves
 * or breps; RunCommand adds them, sets their materials and groups them. Most lengths are metre
 * values multiplied by a model-unit scale, and the chosen centre type is kept in a static field
 * between runs.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.DocObjects;
using Rs_Functions;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenmeTor.Architectrue
{
    [CommandStyle(Style.ScriptRunner)]
    public class rsRoadLine : Command

    {
        /// <summary>
        /// Called when help is requested for this command; it passes a fixed help address to
        /// OpenUrl.
        /// </summary>
        protected override void OnHelp()
        {
            // 在这里添加打开帮助文档的逻辑
            string helpUrl = "https://help.example/detail/46"; // 设置帮助文档的URL
            OpenUrl(helpUrl);
        }
        private void OpenUrl(string url)
        {
            // UseShellExecute hands the address to the operating system shell, which opens it with
            // the default handler. Any exception from Process.Start is caught and printed on the
            // command line, so a failed launch does not end the command with an error.
            try
            {
                // 打开指定的URL
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // 如果打开URL失败，输出调试信息
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        /// <summary>
        /// Rhino creates the command object once when it loads it, and the constructor stores that
        /// object in Instance.
        /// </summary>
        public rsRoadLine()
        {
            Instance = this;

        }

        ///<summary>The only instance of the rsRoadLine command.</summary>
        public static rsRoadLine Instance
        {
            get; private set;
        }

        /// <summary>
        /// Index of the centre type picked in the last run, used as an index into the dropdown in
        /// RunCommand (0, 1 or 2). It is static, so it lasts for the session and becomes the
        /// default shown by the next prompt.
        /// </summary>
        public static int lastIndex = 0;


        /// <summary>
        /// The name the user types to run the command. It is the same in every UI language.
        /// </summary>
        public override string EnglishName
        {
            get { return "rsRoadLine"; }
        }
        /// <summary>
        /// Steps in order: prompt and collect curves, require an even count, lift the curves, make
        /// sure the materials exist, then run one of three branches chosen by middleType. Each
        /// branch takes the curves in consecutive pairs (0,1), (2,3) and so on, so selection order
        /// decides which two edges form one road. Failure is returned only for an odd count; a
        /// cancelled prompt returns the prompt's own result.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Every offset, loft, tween, shell and fillet below uses this tolerance.
            double modelTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // Only the two-letter code of this culture is used, to pick Chinese or English prompt
            // text.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            UnitSystem unit_system = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
            double unitScale;
            // unitScale is the number of model units in one metre, so each metre constant below
            // can be multiplied by it. With Centimeters, for example, a 3.5 m width becomes 350.
            // Unit systems not listed here use 1, so their values are taken as if the model were
            // in metres.
            switch (unit_system)
            {
                case UnitSystem.Meters:
                    unitScale = 1;
                    break;
                case UnitSystem.Centimeters:
                    unitScale = 100;
                    break;
                case UnitSystem.Millimeters:
                    unitScale = 1000;
                    break;
                case UnitSystem.Feet:
                    unitScale = 3.280840;
                    break;
                case UnitSystem.Inches:
                    unitScale = 39.3701;
                    break;
                case UnitSystem.Yards:
                    unitScale = 1.09361;
                    break;
                default:
                    unitScale = 1;
                    break;
            }
            string getObjectsMessage;
            string roadWidth;
            string setNameName;
            // Only these three strings change with the language. The dropdown labels and the list
            // option's name are always Chinese.
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                getObjectsMessage = "选择道路边缘线以生成道路线:";
                roadWidth = "道路宽度";
                setNameName = "成功选取道路边缘线";
            }
            else
            {
                getObjectsMessage = "Please select road side edge cvrs to genarate road lines";
                roadWidth = "RoadWidth";
                setNameName = "Successful select road side crvs";

            }
            // 获取用户选择的曲线
            List<ObjRef> curveRefs = new List<ObjRef>();
            // Starts from the previous run's choice so the dropdown shows it as current.
            var middleType = lastIndex;
            double roadWidthOption;
            // Dropdown index picks the branch below: 0 road lines with a centre line, 1 a centre
            // planter, 2 a centre planter with bicycle lanes.
            var dropdown = new string[] { "道路线", "道路中心花池", "中心花池和自行车道" };
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(getObjectsMessage);
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;

                // Default lane width is 3.5 m in model units. The second and third arguments set a
                // lower limit of 0.01, so the user cannot enter zero or a negative width.
                var opDouble = new Rhino.Input.Custom.OptionDouble(3.5 * unitScale, true, 0.01);

                // opDouble is passed by ref, so Rhino updates its CurrentValue whenever the user
                // edits the option, and the loop below has nothing to do for it.
                go.AddOptionDouble(roadWidth, ref opDouble);
                var listIndex = go.AddOptionList("道路中心类型", dropdown, middleType);
                // GetMultiple returns Option each time the user clicks an option, so the prompt is
                // repeated until curves are picked or some other result ends it.
                while (true)
                {
                    // At least two curves must be picked; a maximum of 0 means there is no upper
                    // limit.
                    var result = go.GetMultiple(2, 0);
                    // A cancel shows up here, and the command returns that result at once without
                    // saving the dropdown choice.
                    if (go.CommandResult() != Result.Success)
                    {
                        return go.CommandResult();

                    }
                    if (result == GetResult.Object)
                    {
                        // Prints the label of the centre type in effect when the curves were
                        // picked.
                        RhinoApp.WriteLine("list={0}", dropdown[middleType]); // 动态显示当前下拉值
                        for (int i = 0; i < go.ObjectCount; i++)
                        {
                            curveRefs.Add(go.Object(i));
                        }
                        RhinoApp.WriteLine(setNameName);
                        break;
                    }
                    // Any other result, such as Nothing, leaves the loop with curveRefs empty. An
                    // empty list then passes the even-count check below, so the materials are
                    // still set up, no geometry is made, and Success is returned.
                    if (result != GetResult.Option)
                    {
                        break;
                    }
                    // Only the list option needs explicit handling. The new index is kept locally
                    // and saved to lastIndex after the loop.
                    if (go.OptionIndex() == listIndex)
                    {
                        middleType = go.Option().CurrentListOptionIndex;
                    }
                }
                // Reached by both break paths, so a changed choice is remembered even when the
                // loop ends without curves.
                lastIndex = middleType;
                roadWidthOption = opDouble.CurrentValue;
            }
            // Prints the numeric index, in contrast to the label printed inside the loop.
            RhinoApp.WriteLine("list={0}", middleType);
            // 获取曲线
            List<Curve> laneCrvs = new List<Curve>();
            // Curves are gathered in selection order; this order alone decides how edges are
            // paired below.
            foreach (var curveRef in curveRefs)
            {
                Curve crv = curveRef.Curve();
                laneCrvs.Add(crv);
            }
            // Edges are paired by consecutive position, so an odd count would leave the last curve
            // without a partner. The command stops with Failure before any material or geometry is
            // added.
            if (laneCrvs.Count % 2 != 0)
            {
                RhinoApp.WriteLine("道路线不是双数，请重新选择");
                return Result.Failure;
            }
            // Each edge is raised by 0.005 m (0.5 in a centimetre model), so every surface built
            // from it lies slightly above the edges' original height.
            foreach (Curve crv in laneCrvs)
            {
                crv.Transform(Transform.Translation(Vector3d.ZAxis * 0.005 * unitScale));
            }
            // Spacing between the parallel stripes in each end hatch: stripe j is offset by j
            // times this value from the central stripe.
            double lineWidth = 0.8 * unitScale;
            //虚线中的实线长度
            double dashLenth = 0.4 * unitScale;
            //黄线宽度
            double yellowCurveWidth = 0.15 * unitScale;
            //虚线长度
            double dashLong = 2 * unitScale;
            // A 2 m dash plus a 4 m gap gives a 6 m period. Lane lines are split into their length
            // divided by 6 parts.
            double dashGap = 4 * unitScale;
            // 公交车道宽度
            double masTransitLaneWidth = 2.5 * unitScale;
            //公交车道侧边线宽度
            double brickWidth = 0.5 * unitScale;
            // Width of the planters beside the bicycle lanes in branch 2. The
            // directionalArrowGenerator parameter with the same name receives the 2.5 m centre
            // planter width instead.
            double flowerPoolWidth = 1.5 * unitScale;
            // Height of the bicycle-side planters in branch 2, used as their extrusion length.
            double shellThickness = 0.5 * unitScale;
            // Subtracted twice in branch 2, once per side, when working out how many lane lines
            // fit.
            double bicycleLaneWidth = 3.5 * unitScale;
            // 检查材质是否已存在
            RenderMaterial roadMiddleMat = doc.RenderMaterials.FirstOrDefault(mat => mat.Name == "RoadYellow");
            // Materials are looked up by name, so repeated runs reuse the same render material
            // instead of adding copies. A missing one is built from a plain Material and added to
            // the document's render material table.
            if (roadMiddleMat == null)
            {
                // 材质不存在，创建一个新材质并设置属性
                Material roadMiddleLineMat = new Material();
                roadMiddleLineMat.Name = "RoadYellow";
                //设置材质属性
                roadMiddleLineMat.DiffuseColor = System.Drawing.Color.Yellow;
                roadMiddleLineMat.SpecularColor = System.Drawing.Color.White;

                // 创建基本的 Rhino 材质
                roadMiddleMat = RenderMaterial.CreateBasicMaterial(roadMiddleLineMat, doc);
                doc.RenderMaterials.Add(roadMiddleMat);

            }

            // 检查材质是否已存在
            RenderMaterial roadPartMat = doc.RenderMaterials.FirstOrDefault(mat => mat.Name == "RoadWhite");
            // Used for every white marking and for the planter bodies.
            if (roadPartMat == null)
            {
                // 材质不存在，创建一个新材质并设置属性
                Material roadPartLineMat = new Material();
                roadPartLineMat.Name = "RoadWhite";
                //设置材质属性
                roadPartLineMat.DiffuseColor = System.Drawing.Color.White;
                roadPartLineMat.SpecularColor = System.Drawing.Color.White;

                // 创建基本的 Rhino 材质
                roadPartMat = RenderMaterial.CreateBasicMaterial(roadPartLineMat, doc);
                doc.RenderMaterials.Add(roadPartMat);
            }

            // 检查材质是否已存在
            RenderMaterial flowerPoolMat = doc.RenderMaterials.FirstOrDefault(mat => mat.Name == "FlowerPoolGreen");
            // Used only for planter tops in branches 1 and 2.
            if (flowerPoolMat == null)
            {
                // 材质不存在，创建一个新材质并设置属性
                Material flowerPoolSetMat = new Material();
                flowerPoolSetMat.Name = "FlowerPoolGreen";
                //设置材质属性
                flowerPoolSetMat.DiffuseColor = System.Drawing.Color.GreenYellow;
                flowerPoolSetMat.SpecularColor = System.Drawing.Color.GreenYellow;

                // 创建基本的 Rhino 材质
                flowerPoolMat = RenderMaterial.CreateBasicMaterial(flowerPoolSetMat, doc);
                doc.RenderMaterials.Add(flowerPoolMat);

            }


            //生成边线黄色虚线
            if (middleType == 0)
            {
                // Each pair is processed independently and gets its own document group.
                for (int i = 0; i < laneCrvs.Count; i += 2)
                {
                    Curve laneCrvA = laneCrvs[i];
                    Curve laneCrvB = laneCrvs[i + 1];
                    // Makes B run the same way as A. If B's start is nearer A's end than A's
                    // start, the curves run in opposite directions and B is reversed in place.
                    // Example: A runs from (0,0) to (100,0) and B from (100,15) to (0,15). B's
                    // start is 15 from A's end but about 101 from A's start, so B is reversed.
                    if (laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtEnd) < laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtStart))
                    {
                        laneCrvB.Reverse();
                    }

                    // CA and CB are the parts of A and B that face each other. The tween, the end
                    // widths and every length below refer only to this shared stretch.
                    subCrvPairByClosetPt(laneCrvA, laneCrvB, out Curve CA, out Curve CB);
                    // Sample count for the tween is one sample per 4 m of CA, so a 200 m edge
                    // gives 50.
                    int count = (int)(CA.GetLength() / 4 / unitScale);
                    // The single tween halfway between CA and CB is used as the road's centre
                    // curve.
                    Curve middleCrv = Curve.CreateTweenCurvesWithSampling(CA, CB, 1, count, modelTolerance)[0];
                    // L is the smaller of the start width and the end width. With widths of 15 and
                    // 18, L is 15. It sets the hatch length and the lane count.
                    double disAA = CA.PointAtStart.DistanceTo(CB.PointAtStart);

                    double L;
                    if (disAA < CA.PointAtEnd.DistanceTo(CB.PointAtEnd))
                    {
                        L = CA.PointAtStart.DistanceTo(CB.PointAtStart);
                    }
                    else
                    {
                        L = CA.PointAtEnd.DistanceTo(CB.PointAtEnd);
                    }
                    List<Curve> yellowCrvs = new List<Curve>();

                    // 虚线长度开始于差值曲线的最小端点
                    var middleDasLengthStartEnd = 4 * SysKernel.GeomoetryScale * unitScale * L / (15d * unitScale);
                    // Number of stripes on each side of the centre at the start end: the start
                    // width halved and divided by the 0.8 m spacing, rounded down. A 15 m start
                    // width gives floor(15/0.8/2) = 9, so 1 + 2×9 = 19 stripes.
                    var yellowNumber = (int)Math.Floor((CA.PointAtStart.DistanceTo(CB.PointAtStart)) / lineWidth / 2);

                    // 虚线开始于差值曲线的最小端点
                    LineCurve yellowCurve = new LineCurve(middleCrv.PointAtStart, middleCrv.PointAtLength(middleDasLengthStartEnd));
                    // The central stripe runs along the centre curve from its start for
                    // middleDasLengthStartEnd. In this branch that length includes
                    // SysKernel.GeomoetryScale; the unitScale factors cancel, leaving 4·L/15 times
                    // that scale.
                    yellowCrvs.Add(yellowCurve.ToNurbsCurve());
                    // Copies offset sideways by ±0.8·j fill the end area across the road. All
                    // offsets are taken in the world XY plane, so sides are judged in plan view.
                    for (int j = 1; j < yellowNumber + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }
                    // The far end gets its own stripe count, from the end width, so the two end
                    // areas can have different widths.
                    var yellowNumberEnd = (int)Math.Floor((CA.PointAtEnd.DistanceTo(CB.PointAtEnd)) / lineWidth / 2);

                    // 虚线结束于差值曲线的最大端点
                    LineCurve yellowCurveEnd = new LineCurve(middleCrv.PointAtEnd,middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd));
                    yellowCrvs.Add(yellowCurveEnd.ToNurbsCurve());
                    for(int j = 1; j < yellowNumberEnd + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }

                    // Collects the ids of this road's marking breps so they form one group. The
                    // yellow centre line added below is not put in this list.
                    List<Guid> groupIds = new List<Guid>();


                    // 生成黄线虚线
                    foreach (var yellowCrv in yellowCrvs)
                    {
                        // Each stripe becomes a flat strip 0.4 m wide, lofted between its two
                        // half-width offsets. Only the first loft result is used, and Flip
                        // reverses its normal direction.
                        var yellowCrvPull = yellowCrv.Offset(Plane.WorldXY, dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowCrvPush = yellowCrv.Offset(Plane.WorldXY, -dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowBrep = Brep.CreateFromLoft(new List<Curve> { yellowCrvPull, yellowCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        yellowBrep.Flip();
                        // AddBrep returns the new object's id; FindId fetches the document object
                        // so its material can be set, and CommitChanges stores the change. Every
                        // added brep below follows this same pattern.
                        var yellowBrepId = doc.Objects.AddBrep(yellowBrep);
                        groupIds.Add(yellowBrepId);
                        RhinoObject obj = doc.Objects.FindId(yellowBrepId);
                        obj.RenderMaterial = roadPartMat;
                        obj.CommitChanges();
                    }
                    //生成道路中间线

                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleDasLengthStartEnd * 1.1), out double paramStart);
                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd * 1.1), out double paramEnd);
                    // The solid centre line starts and stops 1.1 times the hatch length from each
                    // end, which leaves a short gap after each hatched area. ClosestPoint turns
                    // those arc-length positions into parameters for Trim.
                    Curve middleCurveCutter = middleCrv.Trim(paramStart, paramEnd);

                    // The centre ribbon is 0.15 m wide, and it is the only object that gets the
                    // yellow material.
                    Curve middleCurvePull = middleCurveCutter.
                        Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve middleCurvePush = middleCurveCutter.
                        Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Brep middleCurveBrep = Brep.CreateFromLoft(
                        new List<Curve> { middleCurvePull, middleCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    middleCurveBrep.Flip();
                    var middleId = doc.Objects.AddBrep(middleCurveBrep);
                    RhinoObject objMiddleCurve = doc.Objects.FindId(middleId);
                    objMiddleCurve.RenderMaterial = roadMiddleMat;
                    objMiddleCurve.CommitChanges();

                    //生成车道线
                    var transtitLength = (int)Math.Floor(L / roadWidthOption / 2);

                    // transtitLength is the number of lane lines per side that fit in half of L.
                    // With L = 15 and a 3.5 m width, floor(15/3.5/2) = 2, so two lines are made on
                    // each side.
                    List<Curve> transtitCrvs = new List<Curve>();
                    // Each step offsets the centre by −width·j. The other side reuses the same
                    // negative offset on a reversed copy, which lands on the opposite side because
                    // the offset side follows curve direction. The list alternates side one and
                    // side two, so its last two entries are the outermost pair.
                    for (int j = 1; j < transtitLength + 1; j++)
                    {
                        Curve transtitCrvPull = middleCurveCutter.
                            Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];

                        // 镜像第二条线
                        Curve transtitCrvPushCopy = middleCurveCutter.DuplicateCurve();
                        transtitCrvPushCopy.Reverse();
                        Curve transtitCrvPush = transtitCrvPushCopy.
                            Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];

                        transtitCrvs.Add(transtitCrvPull);
                        transtitCrvs.Add(transtitCrvPush);
                    }

                    // 箭头生成
                    var arrowBreps = directionalArrowGenerator(middleCurveCutter, transtitCrvs.ToList(), middleType, masTransitLaneWidth);
                    // ToList passes a copy because the generator inserts two curves at the front
                    // of the list it receives; transtitCrvs itself is not changed.
                    foreach (var arrowBreprep in arrowBreps)
                    {
                        var arrowBrepId = doc.Objects.AddBrep(arrowBreprep);
                        groupIds.Add(arrowBrepId);
                        RhinoObject arrowObject = doc.Objects.FindId(arrowBrepId);
                        arrowObject.RenderMaterial = roadPartMat;
                        arrowObject.CommitChanges();
                    }

                    // The reversed side-two curve starts beside the centre line's end, and the
                    // side-one curve starts beside its start. Each connector therefore crosses the
                    // road at one end, from the centre line to an outermost lane line.
                    Line sideCurvePullLen = new Line(middleCurveCutter.PointAtEnd, transtitCrvs[transtitCrvs.Count - 1].PointAtStart);
                    Line sideCurvePushLen = new Line(middleCurveCutter.PointAtStart, transtitCrvs[transtitCrvs.Count - 2].PointAtStart);


                    // 延伸线条
                    sideCurvePullLen.Extend(yellowCurveWidth * 0.5, yellowCurveWidth * 0.5);
                    // Line.Extend lengthens both ends by half a line width, so each connector
                    // overlaps the centre line and the outer line instead of stopping at their
                    // middles. The offset below then shifts it by half a width before it is
                    // lofted.
                    sideCurvePushLen.Extend(yellowCurveWidth * 0.5, yellowCurveWidth * 0.5);
                    List<Curve> sideCrvs = new List<Curve>();
                    // The outermost lane lines stay solid. Together with the two connectors, these
                    // four curves become 0.15 m wide white strips.
                    sideCrvs.Add(transtitCrvs[transtitCrvs.Count - 1]);
                    sideCrvs.Add(transtitCrvs[transtitCrvs.Count - 2]);
                    sideCrvs.Add(
                        sideCurvePullLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);
                    sideCrvs.Add(
                        sideCurvePushLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);

                    foreach (var sideCrv in sideCrvs)
                    {
                        // 创建建模面
                        var sideCurvePull = sideCrv.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var sideCurvePush = sideCrv.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var brickWidthBrep = Brep.CreateFromLoft(
                            new List<Curve> { sideCurvePull, sideCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        brickWidthBrep.Flip();
                        var brickWidthBrepId = doc.Objects.AddBrep(brickWidthBrep);
                        groupIds.Add(brickWidthBrepId);
                        RhinoObject obj = doc.Objects.FindId(brickWidthBrepId);
                        obj.RenderMaterial = roadPartMat;
                        obj.CommitChanges();

                    }

                    // Drops the outermost pair so only the inner lane lines are dashed. With two
                    // lines per side, the four entries shrink to the inner pair; with one line per
                    // side, the list becomes empty and no dashes are drawn.
                    transtitCrvs.RemoveRange(transtitCrvs.Count - 2, 2);
                    // 虚线长度和间隔
                    for (int i1 = 0; i1 < transtitCrvs.Count; i1++)
                    {
                        // Number of 6 m periods in the first remaining curve, for example 10 for a
                        // 60 m curve. This count comes from entry 0 and is used for every curve in
                        // the list.
                        var divideLength = (int)(transtitCrvs[0].GetLength() / (dashLong + dashGap));
                        // Each returned piece becomes a 0.15 m white strip, lofted like the
                        // stripes above.
                        var dashCvrList = dashCrvFake(transtitCrvs[i1], divideLength, dashLong, dashGap);
                        foreach (var dashCvrListPerLine in dashCvrList)
                        {
                            var dashCrvPull = dashCvrListPerLine.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var dashCrvPush = dashCvrListPerLine.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var transtitCrvBrep = Brep.CreateFromLoft(
                                new List<Curve> { dashCrvPull, dashCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                            transtitCrvBrep.Flip();
                            var transtitCrvBrepId = doc.Objects.AddBrep(transtitCrvBrep);
                            groupIds.Add(transtitCrvBrepId);
                            RhinoObject obj = doc.Objects.FindId(transtitCrvBrepId);
                            obj.RenderMaterial = roadPartMat;
                            obj.CommitChanges();

                        }
                    }
                    // One group per road pair, holding the hatches, arrows, solid edge lines,
                    // connectors and dashes.
                    doc.Groups.Add(groupIds);
                }
            }



            else if (middleType == 1)
            {
                // Same pairing, orientation and trimming as the plain branch. This branch adds a
                // raised planter along the centre, and its lanes start from the planter edges.
                for (int i = 0; i < laneCrvs.Count; i += 2)
                {
                    List<Guid> groupIds = new List<Guid>();
                    Curve laneCrvA = laneCrvs[i];
                    Curve laneCrvB = laneCrvs[i + 1];
                    if (laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtEnd) < laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtStart))
                    {
                        laneCrvB.Reverse();
                    }

                    subCrvPairByClosetPt(laneCrvA, laneCrvB, out Curve CA, out Curve CB);
                    int count = (int)(CA.GetLength() / 4 / unitScale);
                    Curve middleCrv = Curve.CreateTweenCurvesWithSampling(CA, CB, 1, count, modelTolerance)[0];
                    double disAA = CA.PointAtStart.DistanceTo(CB.PointAtStart);

                    // laneWidth plays the same role as L in the plain branch: it is the smaller of
                    // the two end widths.
                    double laneWidth;
                    if (disAA < CA.PointAtEnd.DistanceTo(CB.PointAtEnd))
                    {
                        laneWidth = CA.PointAtStart.DistanceTo(CB.PointAtStart);
                    }
                    else
                    {
                        laneWidth = CA.PointAtEnd.DistanceTo(CB.PointAtEnd);
                    }
                    List<Curve> yellowCrvs = new List<Curve>();
                    // 虚线的虚拟长度
                    var middleDasLengthStartEnd = 4 * unitScale * laneWidth / (15d * unitScale);

                    // 虚线拓展长度
                    var yellowNumber = (int)Math.Floor((CA.PointAtStart.DistanceTo(CB.PointAtStart)) / lineWidth / 2);

                    // 虚线起始端点
                    LineCurve yellowCurve = new LineCurve(middleCrv.PointAtStart, middleCrv.PointAtLength(middleDasLengthStartEnd));
                    // Same end hatch as the plain branch, except that the hatch length is
                    // 4·laneWidth/15 with no extra scale factor; a 15 m width gives 4 m.
                    yellowCrvs.Add(yellowCurve.ToNurbsCurve());
                    for (int j = 1; j < yellowNumber + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }

                    // 虚线结束端点
                    var yellowNumberEnd = (int)Math.Floor((CA.PointAtEnd.DistanceTo(CB.PointAtEnd)) / lineWidth / 2);
                    // Far-end stripe, mirrored from the centre curve's end.
                    LineCurve yellowCurveEnd = new LineCurve(middleCrv.PointAtEnd, middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd));
                    yellowCrvs.Add(yellowCurveEnd.ToNurbsCurve());
                    for (int j = 1; j < yellowNumberEnd + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }

                    //生成边线黄线虚线
                    foreach (var yellowCrv in yellowCrvs)
                    {
                        var yellowCrvPull = yellowCrv.Offset(Plane.WorldXY, dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowCrvPush = yellowCrv.Offset(Plane.WorldXY, -dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowBrep = Brep.CreateFromLoft(new List<Curve> { yellowCrvPull, yellowCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        yellowBrep.Flip();
                        var yellowBrepId = doc.Objects.AddBrep(yellowBrep);
                        groupIds.Add(yellowBrepId);
                        RhinoObject obj = doc.Objects.FindId(yellowBrepId);
                        obj.RenderMaterial = roadPartMat;
                        obj.CommitChanges();
                    }

                    // 道路中间线
                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleDasLengthStartEnd * 1.2), out double middleParamStart);
                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd * 1.2), out double middleParamEnd);
                    // Here the trimmed centre stops 1.2 times the hatch length from each end.
                    Curve middleCurveCutter = middleCrv.Trim(middleParamStart, middleParamEnd);

                    // Extends the trimmed centre by 0.16 + 1.25 = 1.41 m at both ends
                    // (dashLenth·0.4 plus a fixed 1.25 m). Only the planter footprint uses this
                    // longer curve.
                    Curve middleCurve = middleCurveCutter.Extend(CurveEnd.Both, dashLenth * 0.4 + 1.25 * unitScale, CurveExtensionStyle.Smooth);
                    // Offsets of 1.25 m on each side give a flat loft 2.5 m wide, which is the
                    // planter footprint.
                    Curve middleCurvePull = middleCurve.Offset(Plane.WorldXY, masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve middleCurvePush = middleCurve.Offset(Plane.WorldXY, -masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Brep middleCurveLoft = Brep.CreateFromLoft(
                        new List<Curve> { middleCurvePull, middleCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

                    // A line from the pull curve's start straight up by brickWidth (0.5 m).
                    // CreateExtrusion uses it only as the extrusion direction and length.
                    Line flowerPoolPointLinel = new Line(middleCurvePull.PointAtStart, Vector3d.ZAxis * brickWidth);

                    // Extrudes the footprint face into a capped solid, then chamfers edges 4, 6, 8
                    // and 10 by 1.2 on both rails. The indices depend on the edge order Rhino
                    // gives the extrusion, so changing the footprint or the extrusion can move
                    // them to other edges. Only the first result is used.
                    var middleCurveBrep = Brep.CreateFilletEdges(
                        middleCurveLoft.Faces[0]
                            .CreateExtrusion(flowerPoolPointLinel.ToNurbsCurve(), true),
                            new List<int> { 4, 6, 8, 10 },
                            new List<double> { 1.2, 1.2, 1.2, 1.2 },
                            new List<double> { 1.2, 1.2, 1.2, 1.2 },
                            BlendType.Chamfer,
                            RailType.DistanceFromEdge,
                            modelTolerance
                    )[0];

                    // Removes face 2 from the solid and gives the remaining faces a thickness of
                    // 0.25 m, which makes a hollow open body.
                    Brep middleCurveBrepShell = Brep.CreateShell(
                        middleCurveBrep, new List<int> { 2 }, 0.25 * unitScale,
                        modelTolerance
                        )[0];

                    // Face 0 of the shell is copied out as the planter top and gets the green
                    // material. The shell without that face gets the white material. Neither brep
                    // is added to groupIds.
                    Brep topMiddleCurveBrep = middleCurveBrepShell.Faces[0].DuplicateFace(true);
                    Brep bottomCurveBrep = middleCurveBrepShell.DuplicateBrep();
                    bottomCurveBrep.Faces.RemoveAt(0);
                    var flowerPoolId = doc.Objects.AddBrep(topMiddleCurveBrep);
                    RhinoObject flowerPoolObject = doc.Objects.FindId(flowerPoolId);
                    flowerPoolObject.RenderMaterial = flowerPoolMat;
                    flowerPoolObject.CommitChanges();

                    var bottomMiddleId = doc.Objects.AddBrep(bottomCurveBrep);
                    RhinoObject bottomObject = doc.Objects.FindId(bottomMiddleId);
                    bottomObject.RenderMaterial = roadPartMat;
                    bottomObject.CommitChanges();

                    // 生成车道线
                    var transtitLength = (int)Math.Floor((laneWidth - masTransitLaneWidth) / roadWidthOption / 2);

                    // Lanes per side must fit in what is left after the 2.5 m planter. For a width
                    // of 15 and 3.5 m lanes, floor((15−2.5)/3.5/2) = 1.
                    List<Curve> transtitCrvs = new List<Curve>();
                    {
                        // Lane lines step outward from the two planter edges, 1.25 m either side
                        // of the centre, rather than from the centre itself. The second edge is
                        // reversed first, as in the plain branch, so it offsets to the other side.
                        for (int j = 1; j < transtitLength + 1; j++)
                        {
                            // 花池两侧的边线
                            Curve transtitCrvPullMove = middleCurveCutter.Offset(Plane.WorldXY, -masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            Curve transtitCrvPushMove = middleCurveCutter.Offset(Plane.WorldXY, masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];


                            // 生成1,2,3,4...的边线
                            Curve transtitCrvPull = transtitCrvPullMove.
                           Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];


                            // 镜像第二条线
                            Curve transtitCrvPushCopy = transtitCrvPushMove.DuplicateCurve();
                            transtitCrvPushCopy.Reverse();
                            Curve transtitCrvPush = transtitCrvPushCopy.
                                Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];

                            transtitCrvs.Add(transtitCrvPull);
                            transtitCrvs.Add(transtitCrvPush);

                        }
                    }

                    // 箭头生成
                    var arrowBreps = directionalArrowGenerator(middleCurveCutter, transtitCrvs.ToList(), middleType, masTransitLaneWidth);
                    // middleType is passed on so the generator starts from the planter edges
                    // instead of the centre line.
                    foreach (var arrowBreprep in arrowBreps)
                    {
                        var arrowBrepId = doc.Objects.AddBrep(arrowBreprep);
                        groupIds.Add(arrowBrepId);
                        RhinoObject arrowObject = doc.Objects.FindId(arrowBrepId);
                        arrowObject.RenderMaterial = roadPartMat;
                        arrowObject.CommitChanges();
                    }

                    // Same end connectors as the plain branch. The negative start extension below
                    // shortens each connector by 1.25 m at the centre end, so it begins at the
                    // planter edge; the far end still grows by half a line width.
                    Line sideCurvePullLen = new Line(middleCurveCutter.PointAtEnd, transtitCrvs[transtitCrvs.Count - 1].PointAtStart);
                    Line sideCurvePushLen = new Line(middleCurveCutter.PointAtStart, transtitCrvs[transtitCrvs.Count - 2].PointAtStart);


                    // 延伸线条
                    sideCurvePullLen.Extend(-masTransitLaneWidth * 0.5, yellowCurveWidth * 0.5);
                    sideCurvePushLen.Extend(-masTransitLaneWidth * 0.5, yellowCurveWidth * 0.5);
                    // The outermost lane lines stay solid and are drawn together with the two
                    // connectors.
                    List<Curve> sideCrvs = new List<Curve>();
                    sideCrvs.Add(transtitCrvs[transtitCrvs.Count - 1]);
                    sideCrvs.Add(transtitCrvs[transtitCrvs.Count - 2]);
                    sideCrvs.Add(
                        sideCurvePullLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);
                    sideCrvs.Add(
                        sideCurvePushLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);

                    foreach (var sideCrv in sideCrvs)
                    {
                        // 创建建模面
                        var sideCurvePull = sideCrv.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var sideCurvePush = sideCrv.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var brickWidthBrep = Brep.CreateFromLoft(
                            new List<Curve> { sideCurvePull, sideCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        brickWidthBrep.Flip();
                        var brickWidthBrepId = doc.Objects.AddBrep(brickWidthBrep);
                        groupIds.Add(brickWidthBrepId);
                        RhinoObject brickWidthObject = doc.Objects.FindId(brickWidthBrepId);
                        brickWidthObject.RenderMaterial = roadPartMat;
                        brickWidthObject.CommitChanges();


                    }

                    // With one lane line per side this removes both lines, so there is nothing to
                    // dash.
                    transtitCrvs.RemoveRange(transtitCrvs.Count - 2, 2);
                    // 虚线长度和间隔
                    for (int span = 0; span < transtitCrvs.Count; span++)
                    {
                        // Dash count comes from the first remaining curve, as in the plain branch.
                        var divideLength = (int)(transtitCrvs[0].GetLength() / (dashLong + dashGap));
                        var dashCvrList = dashCrvFake(transtitCrvs[span], divideLength, dashLong, dashGap);
                        foreach (var dashCvrListPerLine in dashCvrList)
                        {
                            var dashCrvPull = dashCvrListPerLine.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var dashCrvPush = dashCvrListPerLine.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var transtitCrvBrep = Brep.CreateFromLoft(
                                new List<Curve> { dashCrvPull, dashCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                            transtitCrvBrep.Flip();
                            var transtitCrvBrepId = doc.Objects.AddBrep(transtitCrvBrep);
                            groupIds.Add(transtitCrvBrepId);
                            RhinoObject obj = doc.Objects.FindId(transtitCrvBrepId);
                            obj.RenderMaterial = roadPartMat;
                            obj.CommitChanges();

                        }
                    }
                    // The planter breps are not in this group; only the markings are.
                    doc.Groups.Add(groupIds);

                }
            }
            //路线线段2
            else if (middleType == 2)
            {
                // Builds the same centre planter as branch 1. The outermost lane line on each side
                // becomes the inner edge of a bicycle-side planter, with bicycle patterns next to
                // it.
                for (int i = 0; i < laneCrvs.Count; i += 2)
                {
                    List<Guid> groupIds = new List<Guid>();
                    Curve laneCrvA = laneCrvs[i];
                    Curve laneCrvB = laneCrvs[i + 1];
                    if (laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtEnd) < laneCrvB.PointAtStart.DistanceTo(laneCrvA.PointAtStart))
                    {
                        laneCrvB.Reverse();
                    }

                    subCrvPairByClosetPt(laneCrvA, laneCrvB, out Curve CA, out Curve CB);
                    int count = (int)(CA.GetLength() / 4 / unitScale);
                    Curve middleCrv = Curve.CreateTweenCurvesWithSampling(CA, CB, 1, count, modelTolerance)[0];
                    double disAA = CA.PointAtStart.DistanceTo(CB.PointAtStart);

                    double laneWidth;
                    if (disAA < CA.PointAtEnd.DistanceTo(CB.PointAtEnd))
                    {
                        laneWidth = CA.PointAtStart.DistanceTo(CB.PointAtStart);
                    }
                    else
                    {
                        laneWidth = CA.PointAtEnd.DistanceTo(CB.PointAtEnd);
                    }
                    List<Curve> yellowCrvs = new List<Curve>();
                    // 虚线的虚拟长度
                    var middleDasLengthStartEnd = 4 * unitScale * laneWidth / (15d * unitScale);

                    // 虚线拓展长度
                    var yellowNumber = (int)Math.Floor((CA.PointAtStart.DistanceTo(CB.PointAtStart)) / lineWidth / 2);

                    // 虚线起始端点
                    LineCurve yellowCurve = new LineCurve(middleCrv.PointAtStart, middleCrv.PointAtLength(middleDasLengthStartEnd));
                    // Same end hatch as branch 1, with a length of 4·laneWidth/15.
                    yellowCrvs.Add(yellowCurve.ToNurbsCurve());
                    for (int j = 1; j < yellowNumber + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurve.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }

                    // 虚线结束端点
                    var yellowNumberEnd = (int)Math.Floor((CA.PointAtEnd.DistanceTo(CB.PointAtEnd)) / lineWidth / 2);
                    LineCurve yellowCurveEnd = new LineCurve(middleCrv.PointAtEnd, middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd));
                    yellowCrvs.Add(yellowCurveEnd.ToNurbsCurve());
                    for (int j = 1; j < yellowNumberEnd + 1; j++)
                    {
                        Curve yellowPullCrv = yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        Curve yellowPushCrv =
                            yellowCurveEnd.ToNurbsCurve().Offset(Plane.WorldXY, -lineWidth * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        yellowCrvs.Add(yellowPullCrv);
                        yellowCrvs.Add(yellowPushCrv);
                    }

                    //生成边线黄线虚线
                    foreach (var yellowCrv in yellowCrvs)
                    {
                        var yellowCrvPull = yellowCrv.Offset(Plane.WorldXY, dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowCrvPush = yellowCrv.Offset(Plane.WorldXY, -dashLenth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var yellowBrep = Brep.CreateFromLoft(new List<Curve> { yellowCrvPull, yellowCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        yellowBrep.Flip();
                        var yellowBrepId = doc.Objects.AddBrep(yellowBrep);
                        groupIds.Add(yellowBrepId);
                        RhinoObject obj = doc.Objects.FindId(yellowBrepId);
                        obj.RenderMaterial = roadPartMat;
                        obj.CommitChanges();
                    }

                    // 道路中间线
                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleDasLengthStartEnd * 1.2), out double middleParamStart);
                    middleCrv.ClosestPoint(middleCrv.PointAtLength(middleCrv.GetLength() - middleDasLengthStartEnd * 1.2), out double middleParamEnd);
                    // middleToggleCurveCutter is the trimmed centre before extension. Lanes,
                    // arrows and connectors use it; only the planter footprint uses the extended
                    // middleCurveCutter.
                    var middleToggleCurveCutter = middleCrv.Trim(middleParamStart, middleParamEnd);

                    var middleCurveCutter = middleToggleCurveCutter.Extend(CurveEnd.Both, dashLenth * 0.4 + 1.25 * unitScale, CurveExtensionStyle.Smooth);
                    Curve middleCurvePull = middleCurveCutter.Offset(Plane.WorldXY, masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve middleCurvePush = middleCurveCutter.Offset(Plane.WorldXY, -masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Brep middleCurveLoft = Brep.CreateFromLoft(
                        new List<Curve> { middleCurvePull, middleCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

                    // Extrudes the planter footprint up by brickWidth, then chamfers and shells it
                    // exactly as in branch 1.
                    Line flowerPoolPointLinel = new Line(middleCurvePull.PointAtStart, Vector3d.ZAxis * brickWidth);

                    var middleCurveBrep = Brep.CreateFilletEdges(
                        middleCurveLoft.Faces[0]
                            .CreateExtrusion(flowerPoolPointLinel.ToNurbsCurve(), true),
                            new List<int> { 4, 6, 8, 10 },
                            new List<double> { 1.2, 1.2, 1.2, 1.2 },
                            new List<double> { 1.2, 1.2, 1.2, 1.2 },
                            BlendType.Chamfer,
                            RailType.DistanceFromEdge,
                            modelTolerance
                    )[0];

                    Brep middleCurveBrepShell = Brep.CreateShell(
                        middleCurveBrep, new List<int> { 2 }, 0.25 * unitScale,
                        modelTolerance
                        )[0];

                    // Green planter top and white planter body, both left out of groupIds.
                    Brep topMiddleCurveBrep = middleCurveBrepShell.Faces[0].DuplicateFace(true);
                    Brep bottomCurveBrep = middleCurveBrepShell.DuplicateBrep();
                    bottomCurveBrep.Faces.RemoveAt(0);
                    var flowerPoolId = doc.Objects.AddBrep(topMiddleCurveBrep);
                    RhinoObject flowerPoolObject = doc.Objects.FindId(flowerPoolId);
                    flowerPoolObject.RenderMaterial = flowerPoolMat;
                    flowerPoolObject.CommitChanges();

                    var bottomMiddleId = doc.Objects.AddBrep(bottomCurveBrep);
                    RhinoObject bottomObject = doc.Objects.FindId(bottomMiddleId);
                    bottomObject.RenderMaterial = roadPartMat;
                    bottomObject.CommitChanges();

                    // 生成车道线
                    var transtitLength = (int)Math.Floor((laneWidth - masTransitLaneWidth - bicycleLaneWidth * 2) / roadWidthOption / 2);

                    // Two 3.5 m bicycle lanes are also reserved. A width of 30 gives
                    // floor((30−2.5−7)/3.5/2) = 2 lane lines per side.
                    List<Curve> transtitCrvs = new List<Curve>();
                    {
                        // Lane lines step outward from the planter edges, as in branch 1.
                        for (int j = 1; j < transtitLength + 1; j++)
                        {
                            // 花池两侧的边线
                            Curve transtitCrvPullMove = middleToggleCurveCutter.Offset(Plane.WorldXY, -masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            Curve transtitCrvPushMove = middleToggleCurveCutter.Offset(Plane.WorldXY, masTransitLaneWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];


                            // 生成1,2,3,4...的边线
                            Curve transtitCrvPull = transtitCrvPullMove.
                           Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];


                            // 镜像第二条线
                            Curve transtitCrvPushCopy = transtitCrvPushMove.DuplicateCurve();
                            transtitCrvPushCopy.Reverse();
                            Curve transtitCrvPush = transtitCrvPushCopy.
                                Offset(Plane.WorldXY, -roadWidthOption * j, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];

                            transtitCrvs.Add(transtitCrvPull);
                            transtitCrvs.Add(transtitCrvPush);

                        }
                    }

                    // 箭头生成
                    var arrowBreps = directionalArrowGenerator(middleToggleCurveCutter, transtitCrvs.ToList(), middleType, masTransitLaneWidth);
                    foreach (var arrowBreprep in arrowBreps)
                    {
                        var arrowBrepId = doc.Objects.AddBrep(arrowBreprep);
                        groupIds.Add(arrowBrepId);
                        RhinoObject arrowObject = doc.Objects.FindId(arrowBrepId);
                        arrowObject.RenderMaterial = roadPartMat;
                        arrowObject.CommitChanges();
                    }

                    // End connectors, shortened at the centre end by the negative extension so
                    // they start at the planter edge.
                    Line sideCurvePullLen = new Line(middleToggleCurveCutter.PointAtEnd, transtitCrvs[transtitCrvs.Count - 1].PointAtStart);
                    Line sideCurvePushLen = new Line(middleToggleCurveCutter.PointAtStart, transtitCrvs[transtitCrvs.Count - 2].PointAtStart);


                    // 延伸线条
                    sideCurvePullLen.Extend(-masTransitLaneWidth * 0.5, yellowCurveWidth * 0.5);
                    sideCurvePushLen.Extend(-masTransitLaneWidth * 0.5, yellowCurveWidth * 0.5);
                    List<Curve> sideCrvs = new List<Curve>();

                    // In this branch sideCrvs holds only the two connectors. The outermost lane
                    // lines become planter edges below instead of solid strips.
                    sideCrvs.Add(sideCurvePullLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);
                    sideCrvs.Add(
                        sideCurvePushLen.ToNurbsCurve()
                                .Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);

                    // The outermost pair, one curve per side, become the inner edges of the
                    // bicycle-side planters.
                    List<Curve> bicycleLaneCrvs = new List<Curve>();
                    bicycleLaneCrvs.Add(transtitCrvs[transtitCrvs.Count - 1]);
                    bicycleLaneCrvs.Add(transtitCrvs[transtitCrvs.Count - 2]);
                    foreach (var bicycleLaneCrv in bicycleLaneCrvs)
                    {
                        // 生成自行车道旁的花池
                        var sideCurveExtend = bicycleLaneCrv.Extend(CurveEnd.Both, dashLenth * 0.4 + 0.8 * unitScale, CurveExtensionStyle.Smooth);
                        // Each curve is first extended by 0.16 + 0.8 = 0.96 m at both ends, then
                        // offset by −1.5 m. This is the same side as the curve's own lane offset,
                        // so the 1.5 m footprint lies away from the centre.
                        var sideCurvePull = sideCurveExtend.Offset(Plane.WorldXY, -flowerPoolWidth, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var brickWidthBrep = Brep.CreateFromLoft(
                            new List<Curve> { sideCurveExtend, sideCurvePull }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

                        // Extrudes the footprint up by shellThickness (0.5 m), then chamfers edges
                        // 4, 6, 8 and 10 by 0.7; the same caution about edge order applies as for
                        // the centre planter.
                        Line flowerPointLine = new Line(sideCurvePull.PointAtStart, Vector3d.ZAxis * shellThickness);
                        Brep brickWidtBrep = Brep.CreateFilletEdges(
                            brickWidthBrep.Faces[0]
                                .CreateExtrusion(flowerPointLine.ToNurbsCurve(), true),
                                new List<int> { 4, 6, 8, 10 },
                                new List<double> { 0.7, 0.7, 0.7, 0.7 },
                                new List<double> { 0.7, 0.7, 0.7, 0.7 },
                                BlendType.Chamfer,
                                RailType.DistanceFromEdge,
                                modelTolerance
                        )[0];

                        // The shell keeps the 0.25 m thickness and removes face 2. The top gets
                        // the green material and the rest the white material, and neither is
                        // grouped.
                        Brep sideCurveBrepShell = Brep.CreateShell(
                            brickWidtBrep, new List<int> { 2 }, 0.25 * unitScale,
                            modelTolerance
                            )[0];

                        var sideCurveTopCurveBrep = sideCurveBrepShell.Faces[0].DuplicateFace(true);
                        var sideCurveBottomCurveBrep = sideCurveBrepShell.DuplicateBrep();
                        sideCurveBottomCurveBrep.Faces.RemoveAt(0);
                        var sideCurveFlowerPoolId = doc.Objects.AddBrep(sideCurveTopCurveBrep);
                        RhinoObject sideCurveFlowerPoolObject = doc.Objects.FindId(sideCurveFlowerPoolId);
                        sideCurveFlowerPoolObject.RenderMaterial = flowerPoolMat;
                        sideCurveFlowerPoolObject.CommitChanges();

                        var sideCurveBottomMiddleId = doc.Objects.AddBrep(sideCurveBottomCurveBrep);
                        RhinoObject sideCurveBottomObject = doc.Objects.FindId(sideCurveBottomMiddleId);
                        sideCurveBottomObject.RenderMaterial = roadPartMat;
                        sideCurveBottomObject.CommitChanges();
                    }


                    // Pattern breps are placed along both bicycle-planter edge curves, and all of
                    // them are grouped.
                    var sideCrvBicyclePatternList = bicyclePatternGenarator(bicycleLaneCrvs);
                    foreach (var sideCrvBicyclePattern in sideCrvBicyclePatternList)
                    {
                        var sideBicyclePatternId = doc.Objects.AddBrep(sideCrvBicyclePattern);
                        groupIds.Add(sideBicyclePatternId);
                        RhinoObject obj = doc.Objects.FindId(sideBicyclePatternId);
                        obj.RenderMaterial = roadPartMat;
                        obj.CommitChanges();
                    }

                    // The two connectors become 0.15 m white strips.
                    foreach (var crv in sideCrvs)
                    {
                        var sideCurvePull = crv.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var sideCurvePush = crv.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                        var sideCurveLoft = Brep.CreateFromLoft(
                            new List<Curve> { sideCurvePull, sideCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                        sideCurveLoft.Flip();
                        var sideCurveFlowerPoolId = doc.Objects.AddBrep(sideCurveLoft);
                        groupIds.Add(sideCurveFlowerPoolId);
                        RhinoObject sideCurveFlowerPoolObject = doc.Objects.FindId(sideCurveFlowerPoolId);
                        sideCurveFlowerPoolObject.RenderMaterial = roadPartMat;
                        sideCurveFlowerPoolObject.CommitChanges();
                    }

                    // Removes the outermost pair, now used as planter edges, and dashes the rest.
                    transtitCrvs.RemoveRange(transtitCrvs.Count - 2, 2);
                    // 虚线长度和间隔
                    for (int span = 0; span < transtitCrvs.Count; span++)
                    {
                        // Dash count comes from the first remaining curve and is used for each
                        // one.
                        var divideLength = (int)(transtitCrvs[0].GetLength() / (dashLong + dashGap));
                        var dashCvrList = dashCrvFake(transtitCrvs[span], divideLength, dashLong, dashGap);
                        foreach (var dashCvrListPerLine in dashCvrList)
                        {
                            var dashCrvPull = dashCvrListPerLine.Offset(Plane.WorldXY, yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var dashCrvPush = dashCvrListPerLine.Offset(Plane.WorldXY, -yellowCurveWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                            var transtitCrvBrep = Brep.CreateFromLoft(
                                new List<Curve> { dashCrvPull, dashCrvPush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                            transtitCrvBrep.Flip();
                            var transtitCrvBrepId = doc.Objects.AddBrep(transtitCrvBrep);
                            groupIds.Add(transtitCrvBrepId);
                            RhinoObject obj = doc.Objects.FindId(transtitCrvBrepId);
                            obj.RenderMaterial = roadPartMat;
                            obj.CommitChanges();

                        }
                    }
                    doc.Groups.Add(groupIds);

                }
            }


            return Result.Success;
        }

        /// <summary>
        /// Trims c2 to the stretch between its closest points to c1's start and end, then trims c1
        /// between its closest points to the trimmed c2's ends. CA and CB then cover only the part
        /// where the edges face each other. Example: c1 runs along y = 0 from x 0 to 100, and c2
        /// along y = 15 from x 10 to 120. c2 is cut to x 10–100, then c1 to x 10–100. The curves
        /// should run the same way, which RunCommand arranges by reversing before the call.
        /// </summary>
        public static void subCrvPairByClosetPt(Curve c1, Curve c2, out Curve CA, out Curve CB)
        {
            Point3d p1 = c1.PointAtStart;
            Point3d p2 = c1.PointAtEnd;
            c2.ClosestPoint(p1, out double par_c2_1);
            c2.ClosestPoint(p2, out double par_c2_2);
            Curve c2Cutter = c2.Trim(par_c2_1, par_c2_2);
            CB = c2Cutter;
            Point3d p1_2j = c2Cutter.PointAtStart;
            Point3d p2_2j = c2Cutter.PointAtEnd;
            c1.ClosestPoint(p1_2j, out double par_c1_1);
            c1.ClosestPoint(p2_2j, out double par_c1_2);
            Curve c1_cutter = c1.Trim(par_c1_1, par_c1_2);
            CA = c1_cutter;

        }




        //3D虚线函数
        public List<Curve> dashCrv(Curve c1, double dashLength, double gapLength)
        {
            // Walks along the curve by arc length, alternating dash and gap lengths, and keeps
            // only the dash pieces. Example: length 10, dash 2, gap 4. The dash 0–2 is kept, the
            // gap 2–6 is skipped, the dash 6–8 is kept, and the last gap is clipped to 2, which
            // ends the walk.
            List<Curve> dashCvrs = new List<Curve>();
            double time = 0.0;
            bool lineDrawing = true;
            double curveLength = c1.GetLength();

            while (time < curveLength)
            {
                double segmentLength = lineDrawing ? dashLength : gapLength;

                // The last dash or gap is clipped so it ends exactly at the curve's end.
                if (time + segmentLength > curveLength)
                {
                    segmentLength = curveLength - time;
                }

                Point3d start = c1.PointAtLength(time);
                Point3d end = c1.PointAtLength(time + segmentLength);
                if (c1.ClosestPoint(start, out double startParam) && c1.ClosestPoint(end, out double endParam))
                {
                    Curve subCurve = c1.Trim(startParam, endParam);

                    // A dash shorter than 90% of dashLength, as a clipped final dash can be, is
                    // dropped.
                    if (subCurve != null && lineDrawing && subCurve.GetLength() > dashLength * 0.9)
                    {

                        dashCvrs.Add(subCurve);
                    }
                }
                time += segmentLength;
                lineDrawing = !lineDrawing;
            }
            return dashCvrs;
        }


        //二次虚线
        public List<Curve> dashCrvFake(Curve c1, int divideCount, double dashLength, double gapLength)
        {
            // Places dashes centred on the curve's division points instead of walking dash by gap,
            // so both ends of each line match. The count decides the spacing; gapLength does not
            // affect the result.
            List<Curve> dashCvrs = new List<Curve>();
            // Changes the domain of the caller's curve itself, so the lane curve keeps the 0–1
            // domain after the call. DivideByCount with true includes both ends and returns
            // divideCount + 1 parameters.
            c1.Domain = new Interval(0.0, 1.0); // 设置曲线的参数域为 0 到 1
            double[] parameters = c1.DivideByCount(divideCount, true);

            // Only interior division points get a dash. Each dash runs from half a dash before the
            // point to half a dash after it. For a 60 m curve with count 10 and a 2 m dash, the
            // points are at 6, 12, …, 54, giving nine dashes at 5–7, 11–13, …, 53–55.
            for (int i = 1; i < parameters.Length - 1; i++)
            {
                double param = parameters[i];
                c1.PointAt(param);

                // Arc length from the curve's start to this division point, used to place the dash
                // ends by length.
                double lengthAtCurrentPoint = c1.GetLength(new Interval(0, param));

                c1.Trim(CurveEnd.Start, lengthAtCurrentPoint);


                Point3d pushCrv = c1.PointAtLength(lengthAtCurrentPoint + dashLength * 0.5);
                Point3d pullCrv = c1.PointAtLength(lengthAtCurrentPoint - dashLength * 0.5);
                c1.ClosestPoint(pushCrv, out double param1);
                c1.ClosestPoint(pullCrv, out double param2);
                // The closest-point parameters of the two dash ends bound the piece that is cut
                // out.
                Curve segment = c1.Trim(param2, param1); // 等同于trim曲线
                dashCvrs.Add(segment);
            }

            // Adds one more piece, from the curve's start to half a dash before the first division
            // point; in the 60 m example that is 0–5. No matching piece is added at the far end.
            Curve c1LineOne = c1.Trim(new Interval(0, parameters[1]));
            Point3d pointCurve = c1.PointAtLength(c1LineOne.GetLength() - dashLength * 0.5);
            c1.ClosestPoint(pointCurve, out double drawStart);
            Curve curveFirstDash = c1.Trim(new Interval(0, drawStart));
            dashCvrs.Add(curveFirstDash);
            return dashCvrs;
        }

        //箭头生成器
        public List<Brep> directionalArrowGenerator(Curve roadMiddleCrv, List<Curve> laneCrvList, int middleType, double flowerPoolWidth)
        {
            // The scale here comes from Rs_Functions.ConvertFromMeters(1), not from the switch in
            // RunCommand. Every arrow coordinate is a metre value times this factor.
            double unitScale = Rs_Functions.Rs_Functions.ConvertFromMeters(1);
            double modelTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // laneCrvList1 is the same list object as the argument, so the insertions below change
            // the caller's list; RunCommand passes a copy for this reason.
            var laneCrvList1 = laneCrvList;

            var roadMiddleCrvRe = roadMiddleCrv.DuplicateCurve();
            roadMiddleCrvRe.Reverse();
            if (middleType == 0)
            {
                laneCrvList1.Insert(0, roadMiddleCrvRe);
                laneCrvList1.Insert(0, roadMiddleCrv);
            }
            else
            {
                // For planter branches the references are the planter edges, at half of
                // flowerPoolWidth from the centre. The reversed copy is inserted first and then
                // pushed to index 1 by the second insertion.
                laneCrvList1.Insert(0, roadMiddleCrvRe.Offset(Plane.WorldXY, -flowerPoolWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);
                laneCrvList1.Insert(0, roadMiddleCrv.Offset(Plane.WorldXY, -flowerPoolWidth * 0.5, modelTolerance, CurveOffsetCornerStyle.Sharp)[0]);
            }

            // Will hold one short lane-centre curve per lane, and every mark is placed on these
            // curves.
            List<Curve> brepCrvList = new List<Curve>();
            // 直行箭头
            Brep breps = Brep.CreatePlanarBreps(
                                                new Polyline(new List<Point3d>
                                                {
                                                    { new Point3d(0 * unitScale, 2.9 * unitScale, 0) },
                                                    { new Point3d(-0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0, 2.9 * unitScale, 0) },
                                                }
                                            ).ToNurbsCurve(), modelTolerance
                                           )[0];

            // The marks breps, breps1, breps2, breps3 and breps4 are flat faces made from closed
            // polylines in local metre coordinates, with y running from 0 to 2.9. breps1 and
            // breps2 mirror each other across x = 0, as do breps3 and breps4; breps1 and breps4
            // are flipped.
            Brep breps1 = Brep.CreatePlanarBreps(
                                                new Polyline(new List<Point3d>
                                                {
                                                    { new Point3d(-0.655 * unitScale, 2.19 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 2.9 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 2.49 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 1.99 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 0, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0, 0) },
                                                    { new Point3d(-0.075 * unitScale, 1.53 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 1.89 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 1.48 * unitScale, 0) },
                                                    { new Point3d(-0.655 * unitScale, 2.19 * unitScale, 0) },
                                                }
                                 ).ToNurbsCurve(), modelTolerance
                               )[0];
            breps1.Flip();

            Brep breps2 = Brep.CreatePlanarBreps(
                                                new Polyline(new List<Point3d>
                                                {
                                                    { new Point3d(0.655 * unitScale, 2.19 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 2.9 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 2.49 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 1.987895 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 1.53 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 1.89 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 1.48 * unitScale, 0) },
                                                    { new Point3d(0.655 * unitScale, 2.19 * unitScale, 0) },
                                                }
                                 ).ToNurbsCurve(), modelTolerance
                               )[0];


            Brep breps3 = Brep.CreatePlanarBreps(
                                                 new Polyline(new List<Point3d>
                                                 {
                                                    { new Point3d(-0.075 * unitScale, 0.33 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 0, 0) },
                                                    { new Point3d(0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0, 2.9 * unitScale, 0) },
                                                    { new Point3d(-0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0.93 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 1.29 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 1.7 * unitScale, 0) },
                                                    { new Point3d(-0.655 * unitScale, 0.99 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 0.28 * unitScale, 0) },
                                                    { new Point3d(-0.455 * unitScale, 0.69 * unitScale, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0.33 * unitScale, 0) },
                                                 }
                                             ).ToNurbsCurve(), modelTolerance
                                            )[0];
            Brep breps4 = Brep.CreatePlanarBreps(
                                                 new Polyline(new List<Point3d>
                                                 {
                                                    { new Point3d(0.075 * unitScale, 0.33 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 0, 0) },
                                                    { new Point3d(-0.075 * unitScale, 0, 0) },
                                                    { new Point3d(-0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(-0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0, 2.9 * unitScale, 0) },
                                                    { new Point3d(0.225 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 1.82 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 0.93 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 1.29 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 1.7 * unitScale, 0) },
                                                    { new Point3d(0.655 * unitScale, 0.99 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 0.28 * unitScale, 0) },
                                                    { new Point3d(0.455 * unitScale, 0.69 * unitScale, 0) },
                                                    { new Point3d(0.075 * unitScale, 0.33 * unitScale, 0) },
                                                 }
                                             ).ToNurbsCurve(), modelTolerance
                                           )[0];

            breps4.Flip();
            // Diamond outline 1 m wide and 2.5 m tall, centred on the origin.
            Polyline polyline = new Polyline(new List<Point3d>
            {
                new Point3d(0 * unitScale, 1.25 * unitScale, 0),
                new Point3d(-0.5 * unitScale, 0, 0),
                new Point3d(0, -1.25 * unitScale, 0),
                new Point3d(0.5 * unitScale, 0, 0),
                new Point3d(0 * unitScale, 1.25 * unitScale, 0),
            });
            // The outline offset by 0.15 m. The planar brep built from both curves is the band
            // between them, which is the diamond marking.
            Curve polylineCurveFake = polyline.ToNurbsCurve().Offset(Plane.WorldXY, -0.15 * unitScale, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
            Brep polylineBrep = Brep.CreatePlanarBreps(
                                                        new List<Curve> {
                                                           polyline.ToNurbsCurve(),
                                                           polylineCurveFake
                                                        }, modelTolerance)[0];//创建菱形标记


            List<Brep> breps5 = new List<Brep>();


            Plane breepPudd;

            // One tween per lane, so the list ends up as long as the list of lane lines RunCommand
            // passed in. Entry i and entry i+2 are the two edges of one lane.
            for (int i = 0; i < laneCrvList1.Count - 2; i++)
            {

                var crvSub = Curve.CreateTweenCurves(laneCrvList1[i], laneCrvList1[i + 2], 1, modelTolerance)[0];
                // Each lane centre is cut to its first 10 m, starting from parameter 0.0001. It is
                // then rebuilt as a degree-3 curve with 10 control points, and marks are later
                // placed on it by normalized parameter.
                crvSub.ClosestPoint(crvSub.PointAtLength(10 * unitScale), out double crvSubParam);
                Curve crvSubTrim = crvSub.Trim(0.0001, crvSubParam);

                brepCrvList.Add(crvSubTrim.Rebuild(10, 3, true));

            }

            // Source plane for every mark: world XY moved to (0, 2, 0) and turned −90° about Z, so
            // its X axis is world −Y and its Y axis world +X. PlaneToPlane then puts the shape
            // point (0, 2) on the lane point and lays the shape's +Y direction along the negative
            // tangent. An arrow tip at (0, 2.9) therefore ends 0.9 behind the point along the
            // lane. The origin is not multiplied by unitScale.
            breepPudd = Plane.WorldXY;
            Point3d centerLine = new Point3d(0, 2, 0);
            breepPudd.Origin = centerLine;
            breepPudd.Rotate(-Math.PI / 2, Vector3d.ZAxis);

            // Fractions of each rebuilt curve's 0–1 domain: arrows go at 0.35 and diamonds at 0.9,
            // which is roughly 3.5 m and 9 m along the 10 m curve when parameter follows length.
            double param1 = 0.35;
            double param2 = 0.9;




            //根据车道线有几条车道调整描点规则
            if (brepCrvList.Count == 4)
            {

                //通过描点生成车道箭头
                for (int i = 0; i < brepCrvList.Count - 2; i++)
                {
                    // With four lane centres, two lanes per side: entries 0 and 1 are the inner
                    // lanes of the two sides, and entries 2 and 3 the outer lanes. breps3 goes on
                    // each inner lane and breps4 on the outer lane of the same side.
                    var breepCrv = brepCrvList[i];
                    breepCrv.Domain = new Interval(0.0, 1.0);
                    // Placement plane at the point, with X along the tangent and Y the tangent
                    // turned +90° about Z, so the mark turns with the lane. Setting the domain to
                    // 0–1 changes the stored curve, and later loops depend on that.
                    Vector3d C1 = breepCrv.TangentAt(param1);
                    Vector3d C2 = breepCrv.TangentAt(param1);
                    C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    //跟据切线调整平面角度使得能摆放箭头
                    Plane textCutterPlaneFrom = new Plane(breepCrv.PointAt(param1), C1, C2);
                    Brep breps3copy = breps3.DuplicateBrep();

                    //将箭头摆放到通过框线定义的平面
                    breps3copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));

                    var breepCrv2 = brepCrvList[i + 2];
                    breepCrv2.Domain = new Interval(0.0, 1.0);
                    Vector3d C3 = breepCrv2.TangentAt(param1);
                    Vector3d C4 = breepCrv2.TangentAt(param1);
                    C4.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    Plane textCutterPlaneFrom2 = new Plane(breepCrv2.PointAt(param1), C3, C4);

                    Brep breps4copy = breps4.DuplicateBrep();
                    breps4copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom2));
                    breps5.Add(breps3copy);
                    breps5.Add(breps4copy);


                }
                // A diamond is placed on every lane centre, further along at param2.
                for (int i = 0; i < brepCrvList.Count; i++)
                {
                    var breepCrv = brepCrvList[i];
                    breepCrv.Domain = new Interval(0.0, 1.0);
                    Vector3d C1 = breepCrv.TangentAt(param2);
                    Vector3d C2 = breepCrv.TangentAt(param2);
                    C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    Plane textCutterPlaneFrom = new Plane(breepCrv.PointAt(param2), C1, C2);
                    Brep breps5copy = polylineBrep.DuplicateBrep();
                    breps5copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));
                    breps5.Add(breps5copy);
                }
            }
            else if (brepCrvList.Count == 2)
            {
                // With two lane centres, one lane per side, breps3 goes on side one and breps4 on
                // side two.
                var breepCrv = brepCrvList[0];
                breepCrv.Domain = new Interval(0.0, 1.0);
                Vector3d C1 = breepCrv.TangentAt(param1);
                Vector3d C2 = breepCrv.TangentAt(param1);
                C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                //跟据切线调整平面角度使得能摆放箭头
                Plane textCutterPlaneFrom = new Plane(breepCrv.PointAt(param1), C1, C2);
                Brep breps3copy = breps3.DuplicateBrep();

                //将箭头摆放到通过框线定义的平面
                breps3copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));

                var breepCrv2 = brepCrvList[1];
                breepCrv2.Domain = new Interval(0.0, 1.0);
                Vector3d C3 = breepCrv2.TangentAt(param1);
                Vector3d C4 = breepCrv2.TangentAt(param1);
                C4.Rotate(Math.PI / 2, Vector3d.ZAxis);
                Plane textCutterPlaneFrom2 = new Plane(breepCrv2.PointAt(param1), C3, C4);

                Brep breps4copy = breps4.DuplicateBrep();
                breps4copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom2));
                breps5.Add(breps3copy);
                breps5.Add(breps4copy);

                // Diamonds are placed on both lanes.
                for (int i = 0; i < brepCrvList.Count; i++)
                {
                    var breepCrvPara = brepCrvList[i];
                    breepCrvPara.Domain = new Interval(0.0, 1.0);
                    Vector3d CPara1 = breepCrvPara.TangentAt(param2);
                    Vector3d CPara2 = breepCrvPara.TangentAt(param2);
                    CPara2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    Plane textCutterPlaneFromPara = new Plane(breepCrvPara.PointAt(param2), CPara1, CPara2);
                    Brep breps5copy = polylineBrep.DuplicateBrep();
                    breps5copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFromPara));
                    breps5.Add(breps5copy);
                }
            }
            else
            {
                //根据车道线根数生成车道箭头
                for (int i = 2; i < brepCrvList.Count - 2; i++)
                {
                    // Any other count: straight arrows go on centres 2 to Count−3, which are the
                    // middle lanes. With six centres, three lanes per side, entries 2 and 3 get
                    // straight arrows.
                    var breepCrv = brepCrvList[i];
                    breepCrv.Domain = new Interval(0.0, 1.0);
                    Vector3d C1 = breepCrv.TangentAt(param1);
                    Vector3d C2 = breepCrv.TangentAt(param1);
                    C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    Plane textCutterPlaneFrom = new Plane(breepCrv.PointAt(param1), C1, C2);
                    Brep brepsCopy = breps.DuplicateBrep();

                    brepsCopy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));
                    breps5.Add(brepsCopy);

                }

                for (int i = 0; i < 2; i++)
                {
                    {
                        // breps1 goes on the two innermost lanes (entries 0 and 1) and breps2 on
                        // the two outermost (entries Count−2 and Count−1). With six centres these
                        // are entries 0, 1 and 4, 5.
                        var breepCrv = brepCrvList[i];
                        breepCrv.Domain = new Interval(0.0, 1.0);
                        Vector3d C1 = breepCrv.TangentAt(param1);
                        Vector3d C2 = breepCrv.TangentAt(param1);
                        C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                        Plane textCutterPlaneFrom = new Plane(breepCrv.PointAt(param1), C1, C2);//第一个参数控制箭头提供在边缘箭头起点和终点
                        Brep breps1copy = breps1.DuplicateBrep();
                        breps1copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));

                        var breepCrv2 = brepCrvList[i + brepCrvList.Count - 2];
                        breepCrv2.Domain = new Interval(0.0, 1.0);
                        Vector3d C3 = breepCrv2.TangentAt(param1);
                        Vector3d C4 = breepCrv2.TangentAt(param1);
                        C4.Rotate(Math.PI / 2, Vector3d.ZAxis);
                        Plane textCutterPlaneFrom2 = new Plane(breepCrv2.PointAt(param1), C3, C4);//第一个参数控制箭头提供在边缘箭头起点和终点
                        Brep breps2copy = breps2.DuplicateBrep();
                        breps2copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom2));

                        breps5.Add(breps1copy);
                        breps5.Add(breps2copy);
                    }
                }
                //最后一个标记
                for (int i = 0; i < brepCrvList.Count; i++)
                {
                    // A diamond is placed on every lane centre.
                    var breepCrvPara = brepCrvList[i];
                    breepCrvPara.Domain = new Interval(0.0, 1.0);
                    Vector3d CPara1 = breepCrvPara.TangentAt(param2);
                    Vector3d CPara2 = breepCrvPara.TangentAt(param2);
                    CPara2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                    Plane textCutterPlaneFromPara = new Plane(breepCrvPara.PointAt(param2), CPara1, CPara2);
                    Brep breps5copy = polylineBrep.DuplicateBrep();
                    breps5copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFromPara));
                    breps5.Add(breps5copy);
                }
            }

            // All placed marks, ready to be added by RunCommand; none are in the document yet.
            return breps5;
        }
        /// <summary>
        /// Builds a line-drawn pattern from circles and polylines, merges its strokes into planar
        /// breps, and places one copy near each end of every given curve. The copies sit on a curve
        /// offset 3 m from the input curve. The breps are returned to RunCommand, which adds them
        /// to the document.
        /// </summary>
        public List<Brep> bicyclePatternGenarator(List<Curve> laneCrvList)
        {
            // The scale comes from Rs_Functions.ConvertFromMeters(1), as in the arrow generator.
            double unitScale = Rs_Functions.Rs_Functions.ConvertFromMeters(1);
            double modelTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            List<Curve> crvList = new List<Curve>();
            // The strokes are defined in metres around the origin and scaled about the origin by
            // unitScale in the loop below. Both circles have a radius of 0.3.
            Circle Circle1 = new Circle(
                Plane.WorldXY,
                new Point3d(-0.778346, -0.017352, 0),
                0.3
            );

            Circle Circle2 = new Circle(
                Plane.WorldXY,
                new Point3d(0.599872, -0.009915, 0),
                0.3
            );

            Polyline Polyline1 = new Polyline(new List<Point3d>
            {
                new Point3d(0.272669, 0.736206, 0),
                new Point3d(0.233008, 0.577563, 0),
                new Point3d(0, 0, 0),
                new Point3d(-0.508156, 0.577563, 0),
                new Point3d(-0.54038, 0.825444, 0),
                new Point3d(-0.328172, 0.870062, 0)
            });

            Polyline Polyline2 = new Polyline(new List<Point3d>
            {
                new Point3d(-0.785783, -0.032225, 0),
                new Point3d(-0.508156, 0.577563, 0),
                new Point3d(0.233008, 0.577563, 0),
                new Point3d(0.570126, 0, 0),
                new Point3d(0, 0, 0)
            });

            Polyline Polyline3 = new Polyline(new List<Point3d>
            {
                new Point3d(0.392153, 0.736206, 0),
                new Point3d(0.174572, 0.736206, 0)
            });
            crvList.Add(Circle1.ToNurbsCurve());
            crvList.Add(Circle2.ToNurbsCurve());
            crvList.Add(Polyline1.ToNurbsCurve());
            crvList.Add(Polyline2.ToNurbsCurve());
            crvList.Add(Polyline3.ToNurbsCurve());

            List<Brep> planarBrepList = new List<Brep>();
            foreach (Curve crv in crvList)
            {
                // Scaling happens in place on each curve before it is offset, so the stroke width
                // below stays 0.06 m times unitScale.
                crv.Transform(Transform.Scale(Point3d.Origin, unitScale));
                // Each stroke becomes a band 0.06 m wide, lofted between its ±0.03 offsets; the
                // closed circles give rings.
                Curve brepCurvePull = crv.Offset(Plane.WorldXY, 0.03 * unitScale, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                Curve brepCurvePush = crv.Offset(Plane.WorldXY, -0.03 * unitScale, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                Brep brepCurveBrep = Brep.CreateFromLoft(
                    new List<Curve> { brepCurvePull, brepCurvePush }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                planarBrepList.Add(brepCurveBrep);
            }

            // Merges the overlapping bands into planar breps in the world XY plane. Every merged
            // piece is placed on both ends of each curve below.
            Brep[] combinedBrep = Brep.CreatePlanarUnion(planarBrepList, Plane.WorldXY, modelTolerance);

            // Same source plane as the arrow marks, so the pattern's +Y direction lies along the
            // negative tangent, with world (0, 2, 0) at the placement point.
            Plane breepPudd;
            breepPudd = Plane.WorldXY;
            Point3d centerLine = new Point3d(0, 2, 0);
            breepPudd.Origin = centerLine;
            breepPudd.Rotate(-Math.PI / 2, Vector3d.ZAxis);

            // Unlike param1 in the arrow code, this is a length. The domain is set to the curve's
            // length below, so 2·unitScale means 2 m from the start.
            double param1 = 2 * unitScale;

            List<Brep> breps5 = new List<Brep>();
            for (int i = 0; i < laneCrvList.Count; i++)
            {

                // The placement curve is the input offset by −3 m. RunCommand offsets the planter
                // footprint with the same sign, so the pattern lies on the planter side, 1.5 m
                // past its 1.5 m width.
                Curve reducedCrv = laneCrvList[i].Offset(Plane.WorldXY, -3 * unitScale, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                // Setting the domain to the curve's length makes parameter equal distance along
                // this straight-line-like reparameterization, so PointAt(param1) lands about 2 m
                // in.
                reducedCrv.Domain = new Interval(0.0, reducedCrv.GetLength());
                Vector3d C1 = reducedCrv.TangentAt(param1);
                Vector3d C2 = reducedCrv.TangentAt(param1);
                C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                //跟据切线调整平面角度使得能摆放箭头
                Plane textCutterPlaneFrom = new Plane(reducedCrv.PointAt(param1), C1, C2);
                
                // Each merged piece is duplicated and moved from the source plane to this plane.
                foreach (Brep breps in combinedBrep)
                {
                    Brep breps4copy = breps.DuplicateBrep();
                    breps4copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));
                    breps5.Add(breps4copy);
                }

            }

            // The second pass reverses the offset curve, so one copy sits 2 m from the other end
            // and faces the opposite way.
            for (int i = 0; i < laneCrvList.Count; i++)
            {
                Curve reducedCrv = laneCrvList[i].Offset(Plane.WorldXY, -3 * unitScale, modelTolerance, CurveOffsetCornerStyle.Sharp)[0];
                reducedCrv.Reverse();
                reducedCrv.Domain = new Interval(0.0, reducedCrv.GetLength());
                Vector3d C1 = reducedCrv.TangentAt(param1);
                Vector3d C2 = reducedCrv.TangentAt(param1);
                C2.Rotate(Math.PI / 2, Vector3d.ZAxis);
                //跟据切线调整平面角度使得能摆放箭头
                Plane textCutterPlaneFrom = new Plane(reducedCrv.PointAt(param1), C1, C2);
                foreach (Brep breps in combinedBrep)
                {
                    Brep breps4copy = breps.DuplicateBrep();
                    breps4copy.Transform(Transform.PlaneToPlane(breepPudd, textCutterPlaneFrom));
                    breps5.Add(breps4copy);
                }

            }





            // Holds one copy of each merged piece per end per curve, that is 2 × curves × pieces
            // breps.
            return breps5;


        }
    }
}
