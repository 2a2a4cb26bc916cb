/*
 * Implements a Rhino command that turns three tiers of road centrelines into road edges, corner
 * fillets and fill surfaces. RunCommand asks for each tier's curves and width through
 * PickCurvesWithWidth, then collects centreline crossings with GetIntersectionPoints and cuts the
 * centrelines there with SplitCrvAtIntersecion. Each piece is offset to both sides, and the edges
 * meeting at a crossing are sorted around it and filleted in neighbouring pairs, using
 * IfTwoCrvsIntersect and ShiftLeft. The leftover edges are paired, trimmed against each other by
 * subCrvPairByClosetPt and lofted, closed outlines become planar surfaces, and both curve sets are
 * added as groups. The static width fields carry each tier's last width, in metres, from one run
 * to the next.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenmeTor.Architectrue
{
    /// <summary>
    /// A Rhino command whose widths persist in static fields between runs; all geometry is built in
    /// the world XY plane.
    /// </summary>
    public class rsRoadGenerator : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.roadhelp.example/detail/45";
            OpenUrl(url);
        }
        /// <summary>
        /// UseShellExecute lets the operating system pick the default handler for the address, and
        /// any failure is reported on the command line instead of being thrown.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                // 使用系统默认浏览器打开URL
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 如果打开失败，可以显示错误信息
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }
        public rsRoadGenerator()
        {
            // Instance always refers to the most recently constructed command object.
            Instance = this;
        }

        public static rsRoadGenerator Instance { get; private set; }

        public override string EnglishName => "rsRoadGenerator";

        /// <summary>
        /// The work runs in a fixed order: pick the tiers, find crossings, split, offset, fillet at
        /// each crossing, pair and trim the leftover edges, then add the results to the document.
        /// Cancelling any pick stops the command before any geometry is added.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //默认数据
            #region 默认数据
            double absTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;


            // Converts metres to model units. In a millimetre model the factor is 1000, so the
            // stored 30 m first-tier width becomes a default of 30000.
            double unitValue = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            string p1, p2;
            // Chinese prompts are chosen only when Rhino's interface language has the two-letter
            // code "zh"; every other language gets the English prompts.
            CultureInfo currentCulture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (currentCulture.TwoLetterISOLanguageName == "zh")
            {
                p1 = "选取一级道路中心线";
                p2 = "选取二级道路中心线";
            }
            else
            {
                p1 = "Please select first level road central crv";
                p2 = "Please select second level road central crv";
            }



            double firstLeveRoadWidth = lastFirstLeveRoadWidth * unitValue;
            List<Curve> firstLevel;
            // 选取一级道路并设置宽度
            if (PickCurvesWithWidth(p1, firstLeveRoadWidth, unitValue, out firstLevel, out firstLeveRoadWidth)
                != Result.Success)
                return Result.Cancel;
            lastFirstLeveRoadWidth = firstLeveRoadWidth / unitValue;


            // Each tier's curves are paired with that tier's single width. An empty tier, where
            // the user pressed Enter, simply adds nothing.
            List<CrvWithWidth> allCrvWithWidth = new List<CrvWithWidth>();
            for (int i = 0; i < firstLevel.Count; i++)
            {

                allCrvWithWidth.Add(new CrvWithWidth(firstLevel[i], firstLeveRoadWidth));
            }

            double secLevelWidth = lastSecLeveRoadWidth * unitValue;
            // 选取二级道路并设置宽度
            List<Curve> secLevelCrvs;
            if (PickCurvesWithWidth(p2, secLevelWidth, unitValue, out secLevelCrvs, out secLevelWidth)
                != Result.Success)
                return Result.Cancel;
            lastSecLeveRoadWidth = secLevelWidth / unitValue;

            List<CrvWithWidth> secLevelCrvWithWidth = new List<CrvWithWidth>();
            for (int i = 0; i < secLevelCrvs.Count; i++)
            {
                secLevelCrvWithWidth.Add(new CrvWithWidth(secLevelCrvs[i], secLevelWidth));
            }

            // 选取三级道路并设置宽度
            string p3;
            if (currentCulture.TwoLetterISOLanguageName == "zh")
            {
                p3 = "选取三级道路中心线";
            }
            else
            {
                p3 = "Please select third level road central crv";
            }
            double thirdLevelWidth = laseThirdLeveRoadWidth * unitValue;
            List<Curve> thirdLevel;
            // 选取三级道路并设置宽度
            if (PickCurvesWithWidth(p3, thirdLevelWidth, unitValue, out thirdLevel, out thirdLevelWidth)
                != Result.Success)
                return Result.Cancel;
            laseThirdLeveRoadWidth = thirdLevelWidth / unitValue;

            List<CrvWithWidth> thirdLevelCrvWithWidth = new List<CrvWithWidth>();
            for (int i = 0; i < thirdLevel.Count; i++)
            {
                thirdLevelCrvWithWidth.Add(new CrvWithWidth(thirdLevel[i], thirdLevelWidth));
            }
            #endregion




            // The centrelines go in tier order, matching allCrvWithWidth2 below, so that crossing
            // points and split pieces come from the same set of curves.
            List<Curve> interCrvs = new List<Curve>(); interCrvs.AddRange(firstLevel);
            interCrvs.AddRange(secLevelCrvs);
            interCrvs.AddRange(thirdLevel);
            //计算交点
            List<Point3d> allIntersectionPoints = GetIntersectionPoints(interCrvs, absTol);

            List<CrvWithWidth> allCrvWithWidth2 = new List<CrvWithWidth>();
            allCrvWithWidth2.AddRange(allCrvWithWidth); allCrvWithWidth2.AddRange(secLevelCrvWithWidth);
            allCrvWithWidth2.AddRange(thirdLevelCrvWithWidth);


            //在交点处分割曲线
            List<CrvWithWidth> splitedCrvWithWidth = SplitCrvAtIntersecion(allCrvWithWidth2);


            //修剪道路边界
            List<CrvWithWidth> trimedCrvWithWidth = new List<CrvWithWidth>();
            // Each split piece gives four edge halves. Both offsets lie half the width away, and
            // each offset is cut at parameter 0.5 after its domain is set to [0,1]. For example, a
            // piece with width 20 gives edges at +10 and −10, each cut in two.
            foreach (CrvWithWidth crvWidth in splitedCrvWithWidth)
            {
                // Pieces shorter than their own width are dropped, since no edges are built for
                // them.
                if (crvWidth == null || crvWidth.curve == null || crvWidth.curve.GetLength() < crvWidth.width)
                    continue;

                Curve curve = crvWidth.curve;
                double width = crvWidth.width;
                // Only the first curve each Offset returns is used for each side.
                Curve offsetCurve1 = curve.Offset(Plane.WorldXY, width / 2, absTol, CurveOffsetCornerStyle.Sharp)[0];
                Curve offsetCurve2 = curve.Offset(Plane.WorldXY, -width / 2, absTol, CurveOffsetCornerStyle.Sharp)[0];
                //给偏移得到的曲线赋值域，防止修剪时报错
                offsetCurve1.Domain = new Interval(0, 1);
                offsetCurve2.Domain = new Interval(0, 1);
                //分割曲线得到道路边界线
                Curve curve1 = offsetCurve1.Split(0.5)[0];
                Curve curve2 = offsetCurve1.Split(0.5)[1];
                Curve curve3 = offsetCurve2.Split(0.5)[0];
                Curve curve4 = offsetCurve2.Split(0.5)[1];


                //保存修剪后的曲线
                trimedCrvWithWidth.Add(new CrvWithWidth(curve1, crvWidth.width));
                trimedCrvWithWidth.Add(new CrvWithWidth(curve2, crvWidth.width));
                trimedCrvWithWidth.Add(new CrvWithWidth(curve3, crvWidth.width));
                trimedCrvWithWidth.Add(new CrvWithWidth(curve4, crvWidth.width));
            }



            string p4;
            if (currentCulture.TwoLetterISOLanguageName == "zh")
            {
                p4 = "曲线长度不能短与道路宽度";
            }
            else
            {
                p4 = "Curve length must larger than road width";
            }
            // A half-edge can still be shorter than the width even after the check above. A
            // 25-unit piece of width 20 gives halves of about 12.5, so each such half gets a text
            // dot and a copy of the curve as a visible warning.
            foreach (CrvWithWidth crvWithWidth in trimedCrvWithWidth)
            {
                Curve targetCurve = crvWithWidth.curve;
                if (crvWithWidth.width > targetCurve.GetLength())
                {
                    doc.Objects.AddTextDot(p4, targetCurve.PointAtMid);
                    doc.Objects.AddCurve(targetCurve);
                }
            }



            List<Curve> redCrvs = new List<Curve>();
            List<Curve> filletedCurve = new List<Curve>();
            // Each crossing is handled on its own. The half-edges that touch it are gathered,
            // sorted by angle, paired into corners and filleted, and the results go to redCrvs
            // (kept edge parts) and filletedCurve (arcs or short end pieces).
            foreach (Point3d pt in allIntersectionPoints)
            {
                //查找交点参与的曲线
                List<CrvWithWidth> joinedCrv = new List<CrvWithWidth>();
                foreach (CrvWithWidth crvWithWidth in trimedCrvWithWidth)
                {
                    Curve curve = crvWithWidth.curve;
                    //判断曲线是否参与此交点
                    double t;
                    curve.ClosestPoint(pt, out t);
                    Point3d closetPt = curve.PointAt(t);
                    // An edge lies half its width from its centreline, so at the crossing end its
                    // distance to the point is about 0.5 × width. The 0.55 factor leaves some
                    // slack, and it keeps most far halves out because they begin at the piece's
                    // midpoint.
                    if (pt.DistanceTo(closetPt) < crvWithWidth.width * 0.55)
                    {
                        joinedCrv.Add(crvWithWidth);
                    }
                }

                //求出所有在交点处相交的曲线中宽度最大值
                List<double> width = new List<double>();
                foreach (CrvWithWidth crvWithWidth in joinedCrv)
                {
                    width.Add(crvWithWidth.width);
                }
                List<int> indice1 = new List<int>();
                Rs_Functions.Rs_Functions.SortList(width, out indice1);
                // The width at the last position of the sorted order, times 1.3, sets the circle
                // radius. With joined widths 30 and 20 and 30 last, the radius is 39.
                double maxRadius = width[indice1[indice1.Count - 1]] * 1.3;
                //绘制以交点为中心，宽度最大值的圆。然后求出这些曲线彼此两两组合在这个最大值圆的交点。根据在圆上交点的位置对曲线排序



                //绘制以交点为中心，宽度最大值的圆。
                Circle circle = new Circle(Plane.WorldXY, pt, maxRadius);
                List<double> lengthOnCircle = new List<double>();
                //求出这些曲线彼此两两组合在这个最大值圆的交点。
                foreach (CrvWithWidth crvWithWidth in joinedCrv)
                {
                    Curve targetCurve = crvWithWidth.curve;
                    // An edge that does not reach the circle uses its far end instead of the first
                    // intersection.
                    CurveIntersections intersections = Intersection.CurveCurve(targetCurve, circle.ToNurbsCurve(), absTol * 10, absTol * 10);
                    // The first crossing with the circle, or the edge's end farther from the
                    // point, marks where the edge leaves the crossing area. Its parameter on the
                    // circle gives the edge's angular position.
                    Point3d intersectPt = (intersections != null && intersections.Count > 0) ? targetCurve.PointAt(intersections[0].ParameterA)
                        : (targetCurve.PointAtStart.DistanceTo(pt) > targetCurve.PointAtEnd.DistanceTo(pt) ? targetCurve.PointAtStart : targetCurve.PointAtEnd);
                    double iT;
                    circle.ToNurbsCurve().ClosestPoint(intersectPt, out iT);
                    lengthOnCircle.Add(iT);
                }
                ////根据在圆上交点的位置对曲线排序
                List<int> orderInd = new List<int>();
                // Sorting by the circle parameter puts the edges in angular order around the
                // crossing, so neighbouring entries are neighbouring edges.
                Rs_Functions.Rs_Functions.SortList(lengthOnCircle, out orderInd);
                List<CrvWithWidth> tempCurves = new List<CrvWithWidth>();
                for (int tempInd = 0; tempInd < orderInd.Count; tempInd++)
                {
                    tempCurves.Add(joinedCrv[orderInd[tempInd]]);
                }
                //依次检测是否有交点
                if (IfTwoCrvsIntersect(tempCurves[0].curve, tempCurves[1].curve, absTol) == false)
                {
                    tempCurves = ShiftLeft(tempCurves, 1);
                }



                for (int i = 0; i < tempCurves.Count; i += 2)
                {
                    Curve c1 = tempCurves[i].curve;
                    //确保曲线方向与到达交点方向相反
                    if (c1.PointAtStart.DistanceTo(pt) < c1.PointAtEnd.DistanceTo(pt))
                    {
                        c1.Reverse();
                    }
                    Curve c2 = tempCurves[i + 1].curve;
                    //确保曲线方向与到达交点方向相反
                    if (c2.PointAtStart.DistanceTo(pt) < c2.PointAtEnd.DistanceTo(pt))
                    {
                        c2.Reverse();
                    }

                    // The starting radius is 0.4 × the sum of both widths: 20 for widths 30 and
                    // 20. Each failure shrinks it by 10%, up to 30 tries, so the last try is about
                    // 0.047 of the start, unless it drops below absTol first.
                    double fRadius = (tempCurves[i].width + tempCurves[i + 1].width) * 0.4;
                    Curve[] fresult = new Curve[] { };
                    for (int times = 0; times < 30; times++)
                    {
                        fresult = Curve.CreateFilletCurves(c1, c1.PointAtStart, c2, c2.PointAtStart, fRadius, false, true, true, absTol, angleTol);
                        if (fresult.Length != 0 || fRadius < absTol)
                            break;
                        fRadius = fRadius * 0.9;
                    }
                    if (fresult.Length != 0)
                    {
                        // Index 2 is treated as the fillet arc, and indices 0 and 1 as the trimmed
                        // edges that stay red.
                        filletedCurve.Add(fresult[2]);
                        redCrvs.Add(fresult[0]);
                        redCrvs.Add(fresult[1]);
                    }


                    List<Curve> c1Curve = new List<Curve>();
                    List<Curve> c2Curve = new List<Curve>();
                    // When no fillet is found, each edge is cut 10 m (in model units) before its
                    // crossing end. A 25 m edge is cut at 15 m: the far 15 m stays red, and the
                    // last 10 m goes with the fillet curves instead of an arc.
                    if (fresult.Length == 0)
                    {
                        Point3d c1Origin = c1.PointAtLength(c1.GetLength() - 10 * unitValue);
                        Point3d c2Origin = c2.PointAtLength(c2.GetLength() - 10 * unitValue);
                        double c1OriT; double c2OriT;
                        c1.ClosestPoint(c1Origin, out c1OriT);
                        c2.ClosestPoint(c2Origin, out c2OriT);
                        c1Curve.Add(c1.Split(c1OriT)[0]); c2Curve.Add(c2.Split(c2OriT)[0]);
                        c1Curve.Add(c1.Split(c1OriT)[1]); c2Curve.Add(c2.Split(c2OriT)[1]);
                        redCrvs.Add(c1.Split(c1OriT)[0]); redCrvs.Add(c2.Split(c2OriT)[0]);
                        filletedCurve.Add(c1.Split(c1OriT)[1]); filletedCurve.Add(c2.Split(c2OriT)[1]);


                    }
                }

            }
            //当圆角曲线较多时，球体与道路可能无法取得交点。所以我们对删掉被球体包含的线。
            List<Curve> contained = new List<Curve>();
            // The distance to each crossing point is measured for every edge. The index SortList
            // returns is, by its inline note, the farthest one, and edges farther than their own
            // width from that point are added to the red set as well.
            foreach (CrvWithWidth crvWithWidth in trimedCrvWithWidth)
            {
                Curve curve = crvWithWidth.curve;
                double w = crvWithWidth.width;
                List<double> crvDistance = new List<double>();

                foreach (Point3d pt in allIntersectionPoints)
                {
                    double t;
                    curve.ClosestPoint(pt, out t);
                    Point3d crvPt = curve.PointAt(t);
                    double disPtTwoCrv = crvPt.DistanceTo(pt);
                    crvDistance.Add(disPtTwoCrv);
                }
                int sortIndax = Rs_Functions.Rs_Functions.SortList(crvDistance); //升序排列，然后求出最大的（即最远的）距离是否大于这个曲线的宽度
                if (crvDistance[sortIndax] > w)
                {
                    contained.Add(curve);
                }
            }

            redCrvs.AddRange(contained);



            //将相连的红色线进行连接
            List<Curve> glueredCurve = System.Linq.Enumerable.ToList(Curve.JoinCurves(redCrvs));

            //将修剪得到的曲线与倒角曲线连接起来，删掉相交部分
            List<Curve> cutedCurve = new List<Curve>();

            //求出这些曲线中与道路边界线相近的那些
            List<Curve> noIntersectCrvs = new List<Curve>();
            // A joined chain is kept when its parameter midpoint lies within 0.6 × width ×
            // SysKernel.GeomoetryScale of a split centreline. Contains compares references, so
            // each chain is kept once, in the order it is first matched. That order is what lets
            // the next loop treat consecutive chains as the two sides of one road.
            foreach (CrvWithWidth crvWidth in splitedCrvWithWidth)
            {
                Curve cu = crvWidth.curve;
                double widthx = crvWidth.width;
                foreach (Curve crx in glueredCurve)
                {
                    // Setting the domain to [0,1] makes PointAt(0.5) the parameter midpoint of the
                    // chain.
                    crx.Domain = new Interval(0, 1);
                    Point3d midPt = crx.PointAt(0.5);
                    double t;
                    cu.ClosestPoint(midPt, out t);
                    Point3d pt2 = cu.PointAt(t);
                    if (midPt.DistanceTo(pt2) < widthx * 0.6 * SysKernel.GeomoetryScale && !noIntersectCrvs.Contains(crx))
                    {
                        noIntersectCrvs.Add(crx);
                    }
                }
            }
            //成对的两条曲线修剪自身
            for (int i = 0; i < noIntersectCrvs.Count; i += 2)
            {
                Curve ca = noIntersectCrvs[i];
                Curve cb = noIntersectCrvs[i + 1];

                Curve caTrim, cbTrim;
                List<Curve> curves = subCrvPairByClosetPt(ca, cb, out caTrim, out cbTrim);
                cutedCurve.AddRange(curves);

                Brep wall = Brep.CreateFromLoft(new List<Curve>() { caTrim, cbTrim }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false).FirstOrDefault();
                doc.Objects.AddBrep(wall);
            }


            // The trimmed leftovers and closing lines are joined with the fillet curves. Only
            // joined outlines that are both closed and planar are filled with a planar Brep,
            // taking the first one returned.
            filletedCurve.AddRange(cutedCurve);

            //将蓝线拼贴在一起
            List<Curve> joinedBlueCurve = System.Linq.Enumerable.ToList(Curve.JoinCurves(filletedCurve));
            //为闭合的蓝线生成平面
            foreach (Curve item in joinedBlueCurve)
            {
                if (item.IsClosed && item.IsPlanar())
                {
                    Brep surf = Brep.CreatePlanarBreps(new List<Curve>() { item }, absTol)[0];
                    doc.Objects.AddBrep(surf);
                }

            }

            //给红线成组
            List<Guid> rgs = new List<Guid>();
            List<Guid> bgs = new List<Guid>();
            // The red group holds the paired chains, not every red curve. The blue group below
            // holds all fillet and trimmed pieces, each added as a new document object.
            foreach (Curve c in noIntersectCrvs)
            {
                Guid rg = doc.Objects.AddCurve(c);
                rgs.Add(rg);
            }
            doc.Groups.Add(rgs);

            //给蓝线成组
            foreach (Curve c in filletedCurve)
            {
                Guid bg = doc.Objects.AddCurve(c);
                bgs.Add(bg);
            }
            doc.Groups.Add(bgs);

            return Result.Success;
        }







        /// <summary>
        /// Returns Success with the picked curves and the width in model units. If the user presses
        /// Enter without picking, the list is empty but the result is still Success. A cancel
        /// returns the picker's own result, and the caller treats that as a cancel.
        /// </summary>
        private Result PickCurvesWithWidth(string prompt, double defaultWidth, double unitValue, out List<Curve> curves, out double chosenWidth)
        {
            curves = new List<Curve>();
            chosenWidth = defaultWidth;

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.GeometryFilter = ObjectType.Curve;
                go.AcceptNothing(true);
                // Objects selected before the command starts are not used; every tier must be
                // picked at the prompt.
                go.EnablePreSelect(false, true);
                go.GroupSelect = true;

                // 添加自定义宽度选项
                OptionDouble widthOption = new OptionDouble(defaultWidth, 3.5 * unitValue, Double.MaxValue);
                go.AddOptionDouble("Width", ref widthOption);

                GetResult gr;
                // Changing the Width option returns GetResult.Option and asks again. A pick ends
                // the loop, and so does any other result such as Enter. The width is read after
                // the loop, so changes made before picking still count.
                do
                {
                    gr = go.GetMultiple(1, 0);
                    if (go.CommandResult() != Result.Success)
                        return go.CommandResult();

                    if (gr == GetResult.Object)
                    {
                        for (int i = 0; i < go.ObjectCount; i++)
                        {
                            Curve curve = go.Object(i).Curve();
                            if (curve != null)
                                curves.Add(curve);
                        }
                        break;
                    }
                } while (gr == GetResult.Option);

                chosenWidth = widthOption.CurrentValue;
                return Result.Success;
            }
        }



        /// <summary>
        /// Tests each unordered pair of curves once, so n curves need n(n−1)/2 intersection tests.
        /// Null curves are skipped, and a tolerance of zero or less falls back to the document
        /// tolerance, or 1e-6 without a document.
        /// </summary>
        public static List<Point3d> GetIntersectionPoints(List<Curve> curves, double tolerance = -1.0)
        {
            if (curves == null) throw new ArgumentNullException(nameof(curves));
            var doc = RhinoDoc.ActiveDoc;
            double tol = tolerance > 0.0 ? tolerance : (doc != null ? doc.ModelAbsoluteTolerance : 1e-6);

            var resultPoints = new List<Point3d>();
            int n = curves.Count;

            for (int i = 0; i < n; i++)
            {
                Curve a = curves[i];
                if (a == null) continue;

                for (int j = i + 1; j < n; j++)
                {
                    Curve b = curves[j];
                    if (b == null) continue;

                    // 求交点（返回事件集合）
                    var events = Intersection.CurveCurve(a, b, tol, tol);
                    if (events == null || events.Count == 0) continue;

                    foreach (IntersectionEvent ev in events)
                    {
                        if (ev == null) continue;

                        Point3d pt;

                        if (ev.IsPoint)
                        {
                            // 优先尝试从 A 曲线取点，若失败则尝试 B
                            try
                            {
                                pt = a.PointAt(ev.ParameterA);
                            }
                            catch
                            {
                                pt = b.PointAt(ev.ParameterB);
                            }
                        }
                        else if (ev.IsOverlap)
                        {
                            // 若交叉区间无法用单一交点表示，取中点近似代表重叠区域
                            Interval ia = ev.OverlapA;
                            // An overlap is reduced to its midpoint on curve A, so two curves
                            // running together give one point rather than a span.
                            double mid = 0.5 * (ia.T0 + ia.T1);
                            try
                            {
                                pt = a.PointAt(mid);
                            }
                            catch
                            {
                                // 如果 A 中点取点失败则尝试 B 的对应中点
                                Interval ib = ev.OverlapB;
                                pt = b.PointAt(0.5 * (ib.T0 + ib.T1));
                            }
                        }
                        else
                        {
                            continue;
                        }

                        // 去重：若已存在非常接近的点则跳过
                        bool existsClose = false;
                        // Removing near duplicates means three centrelines crossing at one spot
                        // give one point instead of three. The linear scan makes this quadratic in
                        // the number of points.
                        for (int k = 0; k < resultPoints.Count; k++)
                        {
                            if (resultPoints[k].DistanceTo(pt) <= tol * 0.5)
                            {
                                existsClose = true;
                                break;
                            }
                        }
                        if (!existsClose) resultPoints.Add(pt);
                    }
                }
            }

            return resultPoints;
        }

        /// <summary>
        /// Returns new curve objects, so later reversing and reparametrising do not change the
        /// picked input curves. Null entries are dropped, so the result does not line up one-to-one
        /// with the input list.
        /// </summary>
        public static List<CrvWithWidth> SplitCrvAtIntersecion(List<CrvWithWidth> allCrvWithWidth)
        {
            List<CrvWithWidth> resultLst = new List<CrvWithWidth>();

            if (allCrvWithWidth == null) throw new ArgumentNullException(nameof(allCrvWithWidth));
            int n = allCrvWithWidth.Count;
            if (n == 0) return resultLst;

            var doc = RhinoDoc.ActiveDoc;
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 1e-6;

            // 每条曲线的分割参数集合（使用 HashSet 防止重复）
            var splitParams = new List<HashSet<double>>(n);
            // Each curve gets its own parameter set. Because i and j each collect their own side
            // of every event, a single pass over the pairs fills both.
            for (int i = 0; i < n; i++) splitParams.Add(new HashSet<double>());

            // 两两求交并收集参数
            for (int i = 0; i < n; i++)
            {
                Curve a = allCrvWithWidth[i]?.curve;
                if (a == null) continue;

                for (int j = i + 1; j < n; j++)
                {
                    Curve b = allCrvWithWidth[j]?.curve;
                    if (b == null) continue;

                    var events = Intersection.CurveCurve(a, b, tol, tol);
                    if (events == null || events.Count == 0) continue;

                    foreach (IntersectionEvent ev in events)
                    {
                        if (ev == null) continue;

                        if (ev.IsPoint)
                        {
                            // 单点交点：分别把两条曲线的参数加到集合
                            splitParams[i].Add(ev.ParameterA);
                            splitParams[j].Add(ev.ParameterB);
                        }
                        else if (ev.IsOverlap)
                        {
                            // 重叠区间：把重叠区间端点加入
                            Interval oa = ev.OverlapA;
                            Interval ob = ev.OverlapB;
                            splitParams[i].Add(oa.T0);
                            splitParams[i].Add(oa.T1);
                            splitParams[j].Add(ob.T0);
                            splitParams[j].Add(ob.T1);
                        }
                    }
                }
            }

            // 对每条曲线根据参数集合分割（split 使用曲线当前域内的参数）
            for (int i = 0; i < n; i++)
            {
                CrvWithWidth crvWidth = allCrvWithWidth[i];
                if (crvWidth == null || crvWidth.curve == null) continue;
                Curve curve = crvWidth.curve;
                double width = crvWidth.width;
                // Parameters at or very near a domain end are ignored. A road that ends on another
                // one is not split where it ends, while the road it meets is split at that
                // interior point.
                List<double> paramsList = splitParams[i].Where(p => p - curve.Domain.T0 > tol * 1e-6 && curve.Domain.T1 - p > tol * 1e-6).ToList();
                if (paramsList.Count == 0)
                {
                    // 无内部交点：整条保留（复制）
                    try
                    {
                        Curve copy = curve.DuplicateCurve();
                        resultLst.Add(new CrvWithWidth(copy, width));
                    }
                    catch { }
                    continue;
                }

                // 按升序整理参数并去重
                paramsList.Sort();
                // Example: a curve on [0,10] crossed at 3 and 7 splits into [0,3], [3,7] and
                // [7,10], and every piece keeps the original width.
                double[] paramsArr = paramsList.Distinct().ToArray();

                // Rhino 的 Split 支持传入多参数（曲线在域内的参数）
                Curve[] pieces = null;
                try
                {
                    pieces = curve.Split(paramsArr);
                }
                catch
                {
                    // 如果按参数切分失败（可能由于参数接近端点），回退为保留原曲线
                    pieces = null;
                }

                if (pieces == null || pieces.Length == 0)
                {
                    // 回退：保留原曲线
                    try
                    {
                        Curve copy = curve.DuplicateCurve();
                        resultLst.Add(new CrvWithWidth(copy, width));
                    }
                    catch { }
                    continue;
                }

                // 将切分得到的每一段加入结果列表（复制以保证不共享引用）
                foreach (Curve p in pieces)
                {
                    if (p == null) continue;
                    // Fragments shorter than a thousandth of the tolerance are dropped.
                    if (p.GetLength() <= tol * 1e-3) continue; // 过滤极小段
                    try
                    {
                        Curve frag = p.DuplicateCurve();
                        resultLst.Add(new CrvWithWidth(frag, width));
                    }
                    catch { }
                }
            }

            // 刷新显示
            if (doc != null) doc.Views.Redraw();

            return resultLst;
        }

        /// <summary>
        /// Both curves are first extended smoothly by half their length at each end. Edges that
        /// stop short of a corner then still count as meeting, while parallel offsets of one road
        /// still do not. Any event, point or overlap, counts.
        /// </summary>
        public static bool IfTwoCrvsIntersect(Curve ca, Curve cb, double tol)
        {
            Curve ca2 = ca.Extend(CurveEnd.Both, ca.GetLength() * 0.5, CurveExtensionStyle.Smooth);
            Curve cb2 = cb.Extend(CurveEnd.Both, cb.GetLength() * 0.5, CurveExtensionStyle.Smooth);
            var inters = Intersection.CurveCurve(ca2, cb2.ToNurbsCurve(), tol, tol);
            if (inters == null || inters.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a new list rotated left by n mod count. [a,b,c,d] with n = 1 or n = 5 gives
        /// [b,c,d,a]. An empty list returns empty, and a negative n throws.
        /// </summary>
        public static List<T> ShiftLeft<T>(List<T> list, int n)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));
            int count = list.Count;
            if (count == 0) return new List<T>();

            if (n < 0) throw new ArgumentOutOfRangeException(nameof(n), "n 必须为非负数");

            int shift = n % count;
            var result = new List<T>(count);
            // 从 shift 开始到末尾，然后是开头到 shift-1
            for (int i = shift; i < count; i++)
                result.Add(list[i]);
            for (int i = 0; i < shift; i++)
                result.Add(list[i]);

            return result;
        }

        /// <summary>
        /// Reparametrises both input curves to [0,1] in place. A 10% smooth extension locates their
        /// first meeting point, and each curve keeps its part after that point for the fillet. Both
        /// originals are then trimmed at the arc's start and end, and the returned arc is placed
        /// between the trimmed curves.
        /// </summary>
        public static Arc FilletTwoCrv(Curve ca, Curve cb, double radius, double tol, out Curve caTrim, out Curve cbTrim)
        {

            //查找曲线的交点
            ca.Domain = new Interval(0, 1);
            cb.Domain = new Interval(0, 1);
            Curve ca2 = ca.Extend(CurveEnd.Both, ca.GetLength() * 0.1, CurveExtensionStyle.Smooth);
            Curve cb2 = cb.Extend(CurveEnd.Both, cb.GetLength() * 0.1, CurveExtensionStyle.Smooth);
            CurveIntersections inters = Intersection.CurveCurve(ca2, cb2.ToNurbsCurve(), tol, tol);
            Point3d pt = ca2.PointAt(inters[0].ParameterA);

            double paraA;
            ca.ClosestPoint(pt, out paraA);
            Curve a2 = ca.Split(paraA)[1];

            double paraB;
            cb.ClosestPoint(pt, out paraB);
            Curve b2 = cb.Split(paraB)[1];

            //求出圆角线
            Arc arc = Curve.CreateFillet(a2, b2, radius, 1.0, 1.0);

            //修剪原始cuvre得到圆角线的两个root点
            double paraA2;
            ca.ClosestPoint(arc.ToNurbsCurve().PointAtStart, out paraA2);
            caTrim = ca.Split(paraA2)[1];

            double paraB2;
            cb.ClosestPoint(arc.ToNurbsCurve().PointAtEnd, out paraB2);
            cbTrim = cb.Split(paraB2)[1];

            return arc;
        }

        /// <summary>
        /// Trims two roughly parallel edges to the span where they face each other. The return list
        /// holds the uncovered remainders of c2, then of c1, then two straight lines joining the
        /// trimmed ends. Both inputs are reversed or reparametrised in place.
        /// </summary>
        public static List<Curve> subCrvPairByClosetPt(Curve c1, Curve c2, out Curve CA, out Curve CB)
        {
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;//容差 


            // c1 is turned to run the same way as c2, so that projecting its start and end onto c2
            // gives spT before epT.
            if (c1.PointAtStart.DistanceTo(c2.PointAtStart) > c1.PointAtEnd.DistanceTo(c2.PointAtStart))
            {
                c1.Reverse();
            }

            List<Curve> lst = new List<Curve>();
            // The fixed 0 and 1 used in the Trim calls below depend on both domains being [0,1].
            c1.Domain = new Interval(0, 1);
            c2.Domain = new Interval(0, 1);
            //修剪得到两段曲线
            Point3d sp = c1.PointAtStart;
            Point3d ep = c1.PointAtEnd;

            double spT;
            c2.ClosestPoint(sp, out spT);
            double epT;
            c2.ClosestPoint(ep, out epT);
            // Example: c1 runs from x 0 to 100 and c2 from x −20 to 120. CB1 covers x 0 to 100 on
            // c2, and the remainders are x −20 to 0 and x 100 to 120. Trim can return null for an
            // end that needs no remainder, and nulls are skipped.
            Curve CB1 = c2.Trim(spT, epT);
            Curve c21 = c2.Trim(0, spT);
            Curve c22 = c2.Trim(epT, 1);
            if (c21 != null) lst.Add(c21); if (c22 != null) lst.Add(c22);
            CB = CB1;
            //修剪c1
            Point3d CBspt = CB1.PointAtStart;
            Point3d CBept = CB1.PointAtEnd;

            double cbspT;
            // CB1's ends are projected back onto c1, so CA is only the part of c1 that lies
            // opposite CB.
            c1.ClosestPoint(CBspt, out cbspT);
            double cbepT;
            c1.ClosestPoint(CBept, out cbepT);

            Curve CA1 = c1.Trim(cbspT, cbepT);
            CA = CA1;
            Curve c11 = c1.Trim(0, cbspT);
            Curve c12 = c1.Trim(cbepT, 1);
            if (c11 != null) lst.Add(c11); if (c12 != null) lst.Add(c12);


            // These two lines close the strip between CA and CB, so the remainders and fillet
            // pieces can join into closed outlines.
            Line l1 = new Line(CA1.PointAtStart, CB1.PointAtStart);
            Line l2 = new Line(CA1.PointAtEnd, CB1.PointAtEnd);

            lst.Add(l1.ToNurbsCurve());
            lst.Add(l2.ToNurbsCurve());

            return lst;
        }




        /// <summary>
        /// Pairs a road curve with its road width in model units. The fields are public and
        /// mutable, and the same object is shared between several lists during a run.
        /// </summary>
        public class CrvWithWidth
        {
            public Curve curve;
            public double width;
            public CrvWithWidth(Curve crv, double w)
            {
                curve = crv; width = w;
            }
        }

        /// <summary>
        /// The last width chosen for each tier, in metres, kept for the rest of the Rhino session.
        /// The start values are 30, 20 and 10 m.
        /// </summary>
        public static double lastFirstLeveRoadWidth = 30;
        public static double lastSecLeveRoadWidth = 20;
        public static double laseThirdLeveRoadWidth = 10;
    }
}
