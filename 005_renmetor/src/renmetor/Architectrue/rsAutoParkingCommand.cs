/*
 * Lays out parking stalls along and inside a closed boundary curve that the user picks in Rhino.
 * The stall, aisle and radius settings live in static fields, so they carry over between runs;
 * they are scaled once from meters to model units. RunCommand flattens the boundary and turns it
 * counterclockwise, collects entrance clicks and adds the boundary's corners as extra cut points.
 * GetCleanSegments then cuts circles out of the boundary around those points, and
 * GenerateSpotsOnPath_Adaptive places perpendicular stalls along the pieces that remain. For large
 * enough areas, GetInnerBoundaries offsets the boundary inward and GenerateInteriorGrid fills it
 * with double rows; every rectangle then goes into one new document group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor.Architectrue
{
    public class rsAutoParkingCommand : Command
    {
        /// <summary>
        /// Opens the help page with the system's default handler for the string.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://www.parkinghelp.example/detail/47";
            OpenUrl(url);
        }
        // 辅助方法
        private void OpenUrl(string url)
        {
            // UseShellExecute makes the shell resolve the string through its default handler
            // instead of running it as an executable path. Any exception only writes a message to
            // the command line, so the help command never throws.
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }

        public override string EnglishName => "rsAutoParking";

        // == 静态参数：用于存储记忆 ==
        private static bool _isInitialized = false;
        /// <summary>
        /// These statics last for the whole Rhino session. They start as meter values and are
        /// multiplied into model units once by InitializeUnits. Values typed later through the
        /// options are stored as entered, already in model units.
        /// </summary>
        private static double _spotWidth = 2.5;    // 默认 2.5m
        private static double _spotLength = 5.0;   // 默认 5.0m
        private static double _aisleWidth = 6.0;   // 默认 6.0m
        private static double _entranceRadius = 4.0; // 默认 4.0m
        private static double _cornerRadius = 2.0;   // 默认 2.0m

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // This must run before the OptionDouble objects are built, so the defaults shown in
            // the prompt are already in model units.
            InitializeUnits(doc);

            // 多语言提示词
            string promptSelect, optW, optL, optAisle, optRadius, optCorner;
            string errClosed, msgInEnt, msgInDir, msgStartPt, msgEndPt, msgCalc;

            // Only a two-letter language code of exactly "zh" selects the Chinese prompts; every
            // other language gets English.
            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";

            if (isZh)
            {
                promptSelect = "请选择生成停车位的边框线.";
                optW = "车位宽度";
                optL = "车位长度";
                optAisle = "车道宽度";
                optRadius = "出入口半径";
                optCorner = "转角半径";
                errClosed = "错误：必须选择闭合曲线";
                msgInEnt = "点击【出入口】位置 (按Enter结束)";
                msgInDir = "请定义【内部车位】的排列方向...";
                msgStartPt = "点击方向起点 ";
                msgEndPt = "点击方向终点";
                msgCalc = "正在计算布局...";
            }
            else
            {
                promptSelect = "Select Boundary for Parking";
                optW = "SpotWidth";
                optL = "SpotLength";
                optAisle = "AisleWidth";
                optRadius = "EntranceRadius";
                optCorner = "CornerRadius";
                errClosed = "Error: Curve must be closed.";
                msgInEnt = "Click [Entrance] locations (Press Enter to finish)";
                msgInDir = "Define direction for interior spots...";
                msgStartPt = "Start point of direction ";
                msgEndPt = "End point of direction";
                msgCalc = "Calculating layout...";
            }

            // 1. 初始 GetObject (选择线)
            GetObject go = new GetObject();
            go.SetCommandPrompt(promptSelect); // 使用动态语言变量
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.AcceptNothing(false);

            // 添加选项（使用静态变量初始化）
            OptionDouble odW = new OptionDouble(_spotWidth);
            OptionDouble odL = new OptionDouble(_spotLength);
            OptionDouble odAisle = new OptionDouble(_aisleWidth);
            OptionDouble odRad = new OptionDouble(_entranceRadius);
            OptionDouble odCorner = new OptionDouble(_cornerRadius);

            // The options are passed by ref; their CurrentValue is copied back into the statics
            // whenever an option is changed.
            go.AddOptionDouble(optW, ref odW);
            go.AddOptionDouble(optL, ref odL);
            go.AddOptionDouble(optAisle, ref odAisle);
            go.AddOptionDouble(optRadius, ref odRad);
            go.AddOptionDouble(optCorner, ref odCorner);

            Curve boundary = null;
            // An Option result saves the edited values into the statics and asks again, so edits
            // persist even if the command is then cancelled. An Object result without a closed
            // curve fails the command, and any other result cancels it.
            while (true)
            {
                GetResult res = go.Get();
                if (res == GetResult.Option)
                {
                    _spotWidth = odW.CurrentValue;
                    _spotLength = odL.CurrentValue;
                    _aisleWidth = odAisle.CurrentValue;
                    _entranceRadius = odRad.CurrentValue;
                    _cornerRadius = odCorner.CurrentValue;
                    continue;
                }
                if (res == GetResult.Object)
                {
                    boundary = go.Object(0).Curve();
                    if (boundary == null || !boundary.IsClosed)
                    {
                        RhinoApp.WriteLine(errClosed);
                        return Result.Failure;
                    }
                    break;
                }
                return Result.Cancel;
            }

            // Flattening to world XY lets every later containment test, circle and offset work in
            // WorldXY. Reversing a clockwise curve makes it run counterclockwise, so the left-hand
            // perpendicular used for perimeter stalls points inward.
            boundary = Curve.ProjectToPlane(boundary, Plane.WorldXY);
            if (boundary.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise) boundary.Reverse();

            // 3. 收集离散点 (通用点)
            List<Point3d> entrancePts = new List<Point3d>();
            List<double> entranceRadii = new List<double>();

            // Each click is snapped onto the boundary and gets the current entrance radius at the
            // same index. Enter or Esc makes Get return something other than Success, which ends
            // the loop.
            while (true)
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt(msgInEnt);
                // 吸附到曲线上，确保点在边框上
                gp.Constrain(boundary, false);
                gp.Get();
                if (gp.CommandResult() != Result.Success) break;
                entrancePts.Add(gp.Point());
                entranceRadii.Add(_entranceRadius);
            }

            // 4. 确定内部布局方向 (Vector3d dir)
            Vector3d layoutDir = Vector3d.XAxis;
            var props = AreaMassProperties.Compute(boundary);

            // Small boundaries skip the direction prompt and the interior grid. With 2.5 × 5
            // stalls the threshold is 150, so a 10 × 12 boundary (area 120) gets perimeter stalls
            // only. If the area cannot be computed, the full layout is used.
            bool autoOptimize = props != null && props.Area < _spotLength * _spotWidth * 12.0;

            if (!autoOptimize)
            {
                RhinoApp.WriteLine(msgInDir);
                GetPoint gpStart = new GetPoint();
                gpStart.SetCommandPrompt(msgStartPt);
                gpStart.Get();
                // If either click fails, or the two clicks give a near-zero vector, the layout
                // direction stays the world X axis.
                if (gpStart.CommandResult() == Result.Success)
                {
                    Point3d start = gpStart.Point();
                    gpStart.SetCommandPrompt(msgEndPt);
                    gpStart.SetBasePoint(start, true); // 设置基点，后续绘制会有橡皮筋线
                    gpStart.Get();
                    if (gpStart.CommandResult() == Result.Success)
                    {
                        layoutDir = gpStart.Point() - start;
                        if (layoutDir.IsTiny()) layoutDir = Vector3d.XAxis;
                    }
                }
            }

            RhinoApp.WriteLine(msgCalc);
            List<Curve> finalCurves = new List<Curve>();
            var currentDomain = boundary.Domain;
            double end = currentDomain.T1;
            double start2 = currentDomain.T0;

            // This walks the G1 breaks (kinks) of the boundary in order, starting each search at
            // the last break found. Every kink not within 0.1 of an existing point becomes a cut
            // point with the corner radius, so stalls are not placed across corners.
            while (boundary.GetNextDiscontinuity(
                Continuity.G1_continuous,
                start2,
                end,
                out double cornerParam))
            {
                Point3d pt = boundary.PointAt(cornerParam); // 获取折角点（如角落点）
                if (!IsPointNearList(pt, entrancePts, 0.1))
                {
                    entrancePts.Add(pt);
                    entranceRadii.Add(_cornerRadius);
                }
                start2 = cornerParam; // 下一次搜索从上一个点的参数位置开始
            }
            // The seam is compared separately: if the start and end tangents differ by more than
            // 0.01, the start point is treated as one more corner.
            if (boundary.IsClosed)
            {
                var startTan = boundary.TangentAtStart;
                if (!startTan.EpsilonEquals(boundary.TangentAtEnd, 0.01))
                {
                    if (!IsPointNearList(boundary.PointAtStart, entrancePts, 0.1))
                    {
                        entrancePts.Add(boundary.PointAtStart);
                        entranceRadii.Add(_cornerRadius);
                    }
                }
            }

            // The points and radii lists stay index-aligned: each entrance or corner is matched by
            // its own circle radius.
            var cleanSegments = GetCleanSegments(boundary, entrancePts, entranceRadii);

            foreach (var seg in cleanSegments)
            {
                finalCurves.AddRange(GenerateSpotsOnPath_Adaptive(seg, boundary, _spotWidth, _spotLength));
            }

            if (!autoOptimize)
            {
                // With the defaults, the offset is 5 + 6 + 0.2 × 2.5 = 11.5. That leaves room for
                // the perimeter stall depth and one aisle before the interior grid begins.
                double interiorOffset = _spotLength + _aisleWidth + (_spotWidth * 0.2);

                var innerBoundaries = GetInnerBoundaries(boundary, interiorOffset);

                foreach (var specificInnerBoundary in innerBoundaries)
                {
                    finalCurves.AddRange(GenerateInteriorGrid(
                        specificInnerBoundary,
                        layoutDir,
                        _spotWidth,
                        _spotLength,
                        _aisleWidth));
                }
            }

            if (finalCurves.Count > 0)
            {
                // The tick count gives each run's group a distinct name; every stall curve is
                // added to the document and then to that group.
                string groupName = "Parking_" + DateTime.Now.Ticks.ToString();
                int groupIndex = doc.Groups.Add(groupName);
                foreach (var curve in finalCurves)
                {
                    Guid curveId = doc.Objects.AddCurve(curve);
                    doc.Groups.AddToGroup(groupIndex, curveId); // 将创建的车位添加到新组
                }
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format(GetStr("Success"), finalCurves.Count));
            }
            else
            {
                RhinoApp.WriteLine(GetStr("Failed"));
            }
            // Success is returned in both branches; only the printed message tells the two apart.
            return Result.Success;
        }

        /// <summary>
        /// Guarded by the static flag, so the scaling runs only once per session. UnitScale gives
        /// model units per meter: a document in millimeters gets a scale of 1000, turning 2.5 into
        /// 2500.
        /// </summary>
        private void InitializeUnits(RhinoDoc doc)
        {
            if (_isInitialized) return;

            // 获取当前文档单位与 m 的比例
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            // 将默认的 米 数值 * scale，转换为 文档单位 的数值
            _spotWidth *= scale;
            _spotLength *= scale;
            _aisleWidth *= scale;
            _entranceRadius *= scale;
            _cornerRadius *= scale;

            _isInitialized = true;
        }

        /// <summary>
        /// 根据界面语言返回对应的提示文本。
        /// </summary>
        private string GetStr(string key)
        {
            // Keys other than the two listed come back unchanged. The success text has a {0}
            // placeholder for the stall count.
            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase);
            switch (key)
            {
                case "Success": return isZh ? "完成！共生成 {0} 个车位。" : "Done! Generated {0} parking spots.";
                case "Failed": return isZh ? "未生成车位，请检查尺寸。" : "No spots generated. Check dimensions.";
                default: return key;
            }
        }

        /// <summary>
        /// Walks along the path by arc length and tries a w-wide, l-deep rectangle centred on each
        /// position. A rejected try moves on by a small step; an accepted one moves on by a whole
        /// stall width. For example, with length 23 and w 2.5: count = 9, gap = (23 − 22.5) / 2 =
        /// 0.25, so the first centre is at 1.5.
        /// </summary>
        private List<Curve> GenerateSpotsOnPath_Adaptive(Curve path, Curve originalBoundary, double w, double l)
        {
            var spots = new List<Curve>();
            var generatedRects = new List<Rectangle3d>(); // 记录已生成的矩形，用于碰撞检测

            double totalLength = path.GetLength();
            if (totalLength < w) return spots;

            int count = (int)(totalLength / w);
            double gap = (totalLength - (count * w)) / 2.0;
            if (gap < 0) gap = 0;

            double currentLen = gap + (w / 2.0);
            // The retry step is one twenty-fifth of the stall width, times
            // SysKernel.GeomoetryScale. With w = 2.5 and a factor of 1, each retry advances 0.1.
            double step = w / 25.0 * SysKernel.GeomoetryScale;

            // 安全阀
            int maxLoop = 5000;
            int loopCount = 0;

            while (currentLen < totalLength - (w / 2.0))
            {
                loopCount++;
                if (loopCount > maxLoop) break;

                // If the arc length cannot be mapped to a curve parameter, the walk stops and the
                // stalls found so far are returned.
                if (!path.LengthParameter(currentLen, out double t)) break;

                Point3d pt = path.PointAt(t);
                Vector3d tangent = path.TangentAt(t);
                Vector3d perp = tangent;
                // Rotating the tangent +90° about Z points to the left of travel, which is inward
                // on the counterclockwise boundary. The rectangle spans ±w/2 along the path and
                // 0..l inward.
                perp.Rotate(Math.PI / 2.0, Vector3d.ZAxis);
                perp.Unitize();

                Plane plane = new Plane(pt, tangent, perp);
                Interval uInterval = new Interval(-w / 2, w / 2);
                Interval vInterval = new Interval(0, l);
                Rectangle3d rect = new Rectangle3d(plane, uInterval, vInterval);

                bool collision = false;
                bool reject = false;

                // --- 核心碰撞检测：检测车位边缘是否侵入已有车位 ---
                if (generatedRects.Count > 0)
                {
                    // Only the most recently accepted rectangle is tested, since positions only
                    // move forward along the path.
                    Rectangle3d lastRect = generatedRects[generatedRects.Count - 1];

                    // 1. 收缩当前矩形
                    // 收缩一点点，允许车位之间的零间距接触，不算碰撞
                    Rectangle3d shrinkedRect = ShrinkRectangle(rect, w * 0.02);

                    // 2. 转换为曲线进行相交检测
                    Curve crv1 = shrinkedRect.ToNurbsCurve();
                    Curve crv2 = lastRect.ToNurbsCurve();

                    // 3. 计算相交点
                    var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(crv1, crv2, 0.001, 0.001);

                    // 4. 判断
                    if (events.Count > 0)
                    {
                        collision = true;
                    }
                    // 包含检测：如果新车位完全被上一个车位包含（例如开始点在车位内部）
                    else if (shrinkedRect.Contains(lastRect.Center) == PointContainment.Inside)
                    {
                        collision = true;
                    }
                }

                // --- 空间检测 (车位外端是否超出边界) ---
                if (!collision)
                {
                    // Corners 2 and 3 sit at v = l, the stall's inner end. They and their midpoint
                    // must not lie outside the original boundary, which stops stalls from poking
                    // through the far side or a concave part.
                    Point3d c1 = rect.Corner(2);
                    Point3d c2 = rect.Corner(3);
                    Point3d mid = (c1 + c2) / 2.0;
                    if (originalBoundary.Contains(c1, Plane.WorldXY, 0.01) == PointContainment.Outside ||
                        originalBoundary.Contains(c2, Plane.WorldXY, 0.01) == PointContainment.Outside ||
                        originalBoundary.Contains(mid, Plane.WorldXY, 0.01) == PointContainment.Outside)
                    {
                        reject = true;
                    }
                }

                // --- 决策逻辑 ---
                if (collision)
                {
                    currentLen += step; // 小步慢进 (正在车位内部)
                }
                else if (reject)
                {
                    currentLen += step;
                }
                else
                {
                    // 成功生成
                    spots.Add(rect.ToNurbsCurve());
                    generatedRects.Add(rect);

                    // 跳跃步长
                    // 直接跳过当前车位的整个宽度，避免重叠，但允许紧贴边缘的新车位生成
                    currentLen += w;
                }
            }
            return spots;
        }

        /// <summary>
        /// Fills a region with pairs of stall rows that face each other across an aisle, aligned
        /// with dir. The origin is the world bounding-box minimum, the x axis is dir and the y axis
        /// is dir × Z. Counts come from the box measured in that plane: width 30 and height 40 with
        /// w 2.5, l 5 and aisle 6 give 12 columns and 2 rows at a pitch of 16.
        /// </summary>
        private List<Curve> GenerateInteriorGrid(Curve specificInnerBoundary, Vector3d dir, double w, double l, double aisle)
        {
            var resultCurves = new List<Curve>();

            // 1. 构建基于特定边界对象和方向的坐标系
            // 取该特定曲线的角点作为原点
            Plane workPlane = new Plane(specificInnerBoundary.GetBoundingBox(true).Min, dir, Vector3d.CrossProduct(dir, Vector3d.ZAxis));

            // 获取该特定边界在新坐标系下的包围盒范围
            BoundingBox bboxLocal = specificInnerBoundary.GetBoundingBox(workPlane);
            double width = bboxLocal.Max.X - bboxLocal.Min.X;
            double height = bboxLocal.Max.Y - bboxLocal.Min.Y;

            // 2. 计算行列数
            int cols = (int)(width / w);
            double rowPitch = (l * 2) + aisle;
            int rows = (int)(height / rowPitch);

            // The leftover space is split evenly on both sides so the grid is centred in the local
            // box. In the example, startY sits (40 − 32) / 2 = 4 above the box minimum.
            double startX = bboxLocal.Min.X + (width - (cols * w)) / 2.0;
            double startY = bboxLocal.Min.Y + (height - (rows * rowPitch)) / 2.0;

            // 3. 循环生成车位
            for (int i = 0; i < cols; i++)
            {
                double cx = startX + i * w;
                for (int r = 0; r < rows; r++)
                {
                    double rowY = startY + r * rowPitch;

                    // 放置上车位 - 校验是否在 specificInnerBoundary 内
                    Rectangle3d rectUp = new Rectangle3d(workPlane,
                        new Interval(cx, cx + w),
                        new Interval(rowY, rowY + l));
                    // Only rectangles with every corner strictly inside the region are kept, which
                    // trims the grid to non-rectangular shapes.
                    if (IsInteriorValid(specificInnerBoundary, rectUp))
                        resultCurves.Add(rectUp.ToNurbsCurve());

                    // 放置下车位
                    Rectangle3d rectDown = new Rectangle3d(workPlane,
                        new Interval(cx, cx + w),
                        new Interval(rowY + l + aisle, rowY + l + aisle + l));
                    if (IsInteriorValid(specificInnerBoundary, rectDown))
                        resultCurves.Add(rectDown.ToNurbsCurve());
                }
            }
            return resultCurves;
        }

        /// <summary>
        /// A corner lying on the curve counts as failing; only PointContainment.Inside passes.
        /// </summary>
        private bool IsInteriorValid(Curve boundary, Rectangle3d rect)
        {
            // 检查4个角点是否都在闭合曲线内部
            foreach (Point3d corner in new[] { rect.Corner(0), rect.Corner(1), rect.Corner(2), rect.Corner(3) })
            {
                if (boundary.Contains(corner, Plane.WorldXY, 0.01) != PointContainment.Inside) return false;
            }
            return true;
        }
        /// <summary>
        /// Offsets are made in both directions, so neither sign has to be assumed as the inward
        /// one. A candidate must be closed and smaller in area than the boundary. It must also
        /// exceed half the squared distance (66.125 for 11.5) and have its midpoint inside the
        /// boundary. If the outer area cannot be computed, outerArea is 0 and nothing passes.
        /// </summary>
        private List<Curve> GetInnerBoundaries(Curve boundary, double distance)
        {
            var resultCurves = new List<Curve>();

            // 1. 获取外轮廓面积（作为上限参考）
            var outerProps = AreaMassProperties.Compute(boundary);
            double outerArea = outerProps != null ? outerProps.Area : 0;

            // 2. 执行双向偏移
            Curve[] insideCrvs = boundary.Offset(Plane.WorldXY, distance, 0.01, CurveOffsetCornerStyle.Sharp);
            Curve[] outsideCrvs = boundary.Offset(Plane.WorldXY, -distance, 0.01, CurveOffsetCornerStyle.Sharp);

            var rawCandidates = new List<Curve>();
            if (insideCrvs != null) rawCandidates.AddRange(insideCrvs);
            if (outsideCrvs != null) rawCandidates.AddRange(outsideCrvs);

            // 3. 筛选与包容性检查
            foreach (var crv in rawCandidates)
            {
                if (crv == null || !crv.IsClosed) continue;

                var props = AreaMassProperties.Compute(crv);
                if (props == null) continue;

                double resultArea = props.Area;

                // --- 逻辑：筛选出“比外轮廓面积更小”的曲线 ---
                // 这样无论偏移方向是内是外，只要生成了更小的闭合曲线，就视为结果
                if (resultArea < outerArea && resultArea > distance * distance * 0.5)
                {
                    // 4. 包容性检查：确保生成的曲线确实在原边界内部
                    // 使用曲线中点进行判断
                    Point3d checkPt = crv.PointAt(crv.Domain.Mid);

                    if (boundary.Contains(checkPt, Plane.WorldXY, 0.1) == PointContainment.Inside)
                    {
                        // 只有通过面积筛选且确实在内部的曲线才会被加入
                        resultCurves.Add(crv);
                    }
                }
            }

            return resultCurves;
        }

        /// <summary>
        /// Intersects a circle around each point with the boundary and splits it at those
        /// parameters, with parameters within 0.0001 merged. Pieces whose midpoint lies inside any
        /// circle are dropped. A radius-4 entrance in the middle of a straight edge cuts at ±4, and
        /// the 8-long piece between, centred on the entrance, is removed.
        /// </summary>
        private List<Curve> GetCleanSegments(Curve boundary, List<Point3d> points, List<double> radii)
        {
            // 如果没有出入口点，整条边界都是车位路径
            if (points.Count == 0) return new List<Curve> { boundary };

            List<double> cutParams = new List<double>();

            // 1. 在边界线上寻找所有出入口的切点参数
            for (int i = 0; i < points.Count; i++)
            {
                Point3d pt = points[i];
                double desiredRad = radii[i];

                // 构造出入口圆（Circle）用于求交
                Circle entranceCircle = new Circle(Plane.WorldXY, pt, desiredRad);

                var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(boundary, entranceCircle.ToNurbsCurve(), 0.001, 0.001);

                if (events != null)
                {
                    foreach (var evt in events)
                    {
                        // 收集交点在 boundary 上的参数
                        if (!IsParamInList(evt.ParameterA, cutParams, 0.0001))
                            cutParams.Add(evt.ParameterA);
                    }
                }
            }

            // 如果没找到交点（比如点远离边界），视为没有有效出入口，返回原线
            if (cutParams.Count == 0) return new List<Curve> { boundary };

            // 2. 排序参数
            cutParams.Sort();

            // 3. 执行分割 (Split)
            Curve[] rawSegments = boundary.Split(cutParams);
            // If the split returns nothing, the whole boundary is used as a single path.
            if (rawSegments == null) return new List<Curve> { boundary };

            // 4. 筛选有效段
            var validSegments = new List<Curve>();
            foreach (var seg in rawSegments)
            {
                // 检查这段线的中点是否落在某个圆内
                Point3d segMid = seg.PointAtNormalizedLength(0.5);
                bool isInsideCircle = false;

                for (int i = 0; i < points.Count; i++)
                {
                    // 计算中点到出入口中心的距离
                    if (segMid.DistanceTo(points[i]) < radii[i] - 0.01) // 留一点容差
                    {
                        isInsideCircle = true;
                        break;
                    }
                }

                // 如果这段线 **不在** 任何一个出入口圆内，它就是有效的车位路径
                if (!isInsideCircle)
                {
                    // 额外保护：如果这段线非常短（比如是两个出入口之间的一点点缝隙），也忽略
                    if (seg.GetLength() > radii[0] * 0.2)
                        validSegments.Add(seg);
                }
            }

            return validSegments;
        }

        // 辅助：收缩矩形
        private Rectangle3d ShrinkRectangle(Rectangle3d rect, double distance)
        {
            // Interval is a value type, so these edits change local copies, which then build a new
            // rectangle. Both axes shrink by the given distance at each end.
            Interval x = rect.X;
            x.T0 += distance;
            x.T1 -= distance;
            Interval y = rect.Y;
            y.T0 += distance;
            y.T1 -= distance;
            return new Rectangle3d(rect.Plane, x, y);
        }

        // 辅助：点是否在列表中
        private bool IsPointNearList(Point3d pt, List<Point3d> list, double tol)
        {
            // Linear scan with a strict comparison: a point exactly tol away does not count as
            // near.
            foreach (var p in list)
            {
                if (pt.DistanceTo(p) < tol) return true;
            }
            return false;
        }

        private bool IsParamInList(double t, List<double> list, double tol)
        {
            foreach (var val in list)
            {
                if (Math.Abs(t - val) < tol) return true;
            }
            return false;
        }
    }
}
