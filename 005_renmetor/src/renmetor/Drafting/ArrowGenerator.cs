/*
 * Builds flat Brep geometry for a drafting arrow from a list of points: a shaft along a smooth or
 * polyline path, and optional heads at either end. CreateArrowGeometry makes the path curve,
 * reparameterizes it by length and hands it to CreateShaftGeometry. That method sweeps a
 * width-long cross-section either along the whole path or along pieces cut out by DashCrvFake or
 * one of the two pattern cutters. A triangle or V shape from CreateArrowheadGeometry is then
 * oriented at each requested end. Tolerance and unit scale are read from RhinoDoc.ActiveDoc, so an
 * open document is required.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenmeTor.Drafting
{
    // 画图生成器

    public static class ArrowGenerator
    {
        /// <summary>
        /// 创建核心的箭头几何体
        /// </summary>
        public static List<Brep> CreateArrowGeometry(List<Point3d> points, double width,double scale, ArrowheadStyle arrowheadStyle,LineStyle lineStyle, double lineScale, ArrowLocation location, ArrowCurveType curveType)
        {


            // Builds a frame whose X axis is the sideways vector Z×direction and whose Y axis is
            // direction×X. The resulting plane normal lies along the direction, so a head drawn
            // with its tip on local +Z points along the direction, lying flat in the plane of the
            // direction and its sideways vector. A near-zero direction yields null.
            Brep GetArrowHead(Point3d origin, Vector3d direction)
            {
                if (direction.IsTiny(1e-6)) return null;
                var dir=direction;
                var tempNormal=Vector3d.CrossProduct(Vector3d.ZAxis,dir);
                // For a vertical direction Z×direction vanishes, so world X is used as the
                // sideways axis instead.
                if(tempNormal.IsTiny(1e-6)) tempNormal=Vector3d.XAxis;
                var normal =Vector3d.CrossProduct(dir,tempNormal);
                var plane=new Plane(origin,tempNormal,normal);
                // Head size is width times scale; for example, width 2 and scale 1.5 give size 3.
                return CreateArrowheadGeometry(plane, width * scale, arrowheadStyle);
            }

            var geometryList=new List<Brep>();
            // Fewer than two points cannot form a path, so an empty list is returned rather than
            // null.
            if (points.Count < 2) return geometryList;

            Curve baseCrv;
            // Smooth builds a degree-3 curve controlled by the points, which passes through the
            // end points but not necessarily the inner ones; any other type joins the points with
            // straight segments.
            if(curveType==ArrowCurveType.Smooth)
                baseCrv=Curve.CreateControlPointCurve(points, 3);
            else
                baseCrv=new PolylineCurve(points);

            // If curve creation fails, nothing is drawn and the list stays empty.
            if(baseCrv is null) return geometryList;

            // The domain now runs from 0 to the curve length, so Domain.Min and Domain.Max below
            // address the start and the end.
            baseCrv.Domain=new Interval(0,baseCrv.GetLength());

             // 1. 生成箭杆
            var shaftBreps = CreateShaftGeometry(baseCrv, width, lineStyle, lineScale);
            // A missing shaft does not stop the heads from being added.
            if (shaftBreps != null)
                geometryList.AddRange(shaftBreps);

            // 2. 生成箭头 (Xform 坐标系变换 + 平面填充)
            // ---------------------------------------------------
            if (location == ArrowLocation.Start ||location == ArrowLocation.Both)
            {
                // The start tangent points into the curve, so it is negated to make the start head
                // point away from the shaft.
                Vector3d tangentStart = baseCrv.TangentAt(baseCrv.Domain.Min);
                // 指向外侧
                var headBrep=GetArrowHead(baseCrv.PointAtStart, -tangentStart);
                if (headBrep != null) geometryList.Add(headBrep);
            }

            if (location == ArrowLocation.End || location == ArrowLocation.Both)
            {
                // At the end the tangent already points outward, so it is used unchanged.
                Vector3d tangentEnd = baseCrv.TangentAt(baseCrv.Domain.Max);
                var headBrep = GetArrowHead(baseCrv.PointAtEnd, tangentEnd);
                if (headBrep != null) geometryList.Add(headBrep);
            }

            return geometryList;







        }


        // 私有辅助：生成带有视口线宽/虚线效果的箭杆几何体列表
        private static IEnumerable<Brep> CreateShaftGeometry(Curve baseCrv, double width, LineStyle style,double lineScale)
        {
            // Tolerance and units come from the active document, so this throws if no document is
            // open.
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            List<Brep> result = new List<Brep>();
            // UnitScale converts meters into model units. In a millimetre model it is 1000, so
            // lineScale 0.001 gives adjustLineScale 1 and a dash of 10 with a gap of 5 model
            // units.
            var unotScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            var adjustLineScale=lineScale*unotScale;


            // 根据线型分发生成逻辑
            switch (style)
            {
                // For a solid line, the two half-width offsets only locate the points on either
                // side of the path start. The line between them, one width long, is swept along
                // the whole path with a road-like frame held to world Z, giving a flat ribbon.
                case LineStyle.Continue:
                    {
                        Curve[] offsetCrvs1 = baseCrv.Offset(Plane.WorldXY, width * 0.5, tol, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCrvs2 = baseCrv.Offset(Plane.WorldXY, -width * 0.5, tol, CurveOffsetCornerStyle.Sharp);
                        // If either offset fails or comes back empty, this style produces no
                        // shaft.
                        if (offsetCrvs1 != null && offsetCrvs1.Length > 0 && offsetCrvs2 != null && offsetCrvs2.Length > 0)
                        {
                            var offsetP1 = offsetCrvs1[0];
                            var offsetP2 = offsetCrvs2[0];

                            // 放样封口管线
                            var miteringLine = new Line(offsetP1.PointAtStart, offsetP2.PointAtStart);
                            var profiles = new List<Curve> { miteringLine.ToNurbsCurve() };
                            // The sweep may return several breps, and all of them are kept.
                            var breps = Brep.CreateFromSweep(baseCrv, profiles, Point3d.Unset, Point3d.Unset, SweepFrame.Roadlike, Vector3d.ZAxis, false, SweepBlend.Global, SweepMiter.Untrimmed, tol, SweepRebuild.None, 0, tol);

                            if (breps != null) result.AddRange(breps);
                        }
                    }
                    break;

                case LineStyle.Dash:
                    // Dashes are 10 and gaps 5 scaled units long; each dash becomes its own ribbon
                    // as in the solid case, with the half-width multiplied by
                    // SysKernel.GeomoetryScale.
                    foreach (var dashCrv in DashCrvFake(baseCrv, 10 * adjustLineScale, 5 * adjustLineScale))
                    {
                        Curve[] offsetCrvs1 = dashCrv.Offset(Plane.WorldXY, width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCrvs2 = dashCrv.Offset(Plane.WorldXY, -width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                        if (offsetCrvs1 != null && offsetCrvs1.Length > 0 && offsetCrvs2 != null && offsetCrvs2.Length > 0)
                        {
                            var offsetP1 = offsetCrvs1[0];
                            var offsetP2 = offsetCrvs2[0];

                            // 放样封口管线
                            var miteringLine = new Line(offsetP1.PointAtStart, offsetP2.PointAtStart);
                            var profiles = new List<Curve> { miteringLine.ToNurbsCurve() };
                            var breps = Brep.CreateFromSweep(dashCrv, profiles, Point3d.Unset, Point3d.Unset, SweepFrame.Roadlike, Vector3d.ZAxis, false, SweepBlend.Global, SweepMiter.Untrimmed, tol, SweepRebuild.None, 0, tol);

                            if (breps != null) result.AddRange(breps);
                        }
                    }
                    break;

                case LineStyle.DashDot:
                    // 模式顺序: 实线 -> 间隙 -> 点 -> 间隙

                    foreach (var segment in CustomPatternCrvFakeWithIndex(baseCrv, 10 * adjustLineScale, 3 * adjustLineScale, 2.5 * adjustLineScale, 3 * adjustLineScale))
                    {
                        Curve dashCrv = segment.Curve;

                        if (segment.PatternIndex == 2)
                        {
                            // 这就是点 (极短线段) -> 填充实心圆
                            dashCrv.LengthParameter(dashCrv.GetLength() * 0.5, out double midParam);
                            var ptCenter = dashCrv.PointAt(midParam);
                            var dotCircle = new Circle(new Plane(ptCenter, Vector3d.ZAxis), width * 0.5 * SysKernel.GeomoetryScale); // 小圆点
                            // CreatePlanarBreps fills the closed circle into a planar face.
                            var dotBreps = Rhino.Geometry.Brep.CreatePlanarBreps(new[] { new ArcCurve(dotCircle) }, tol);
                            if (dotBreps != null) result.AddRange(dotBreps);
                        }
                        else
                        {
                            // 这是实线段 -> 按常规路径放样
                            Curve[] offsetCrvs1 = dashCrv.Offset(Plane.WorldXY, width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                            Curve[] offsetCrvs2 = dashCrv.Offset(Plane.WorldXY, -width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                            if (offsetCrvs1 != null && offsetCrvs1.Length > 0 && offsetCrvs2 != null && offsetCrvs2.Length > 0)
                            {
                                var offsetP1 = offsetCrvs1[0];
                                var offsetP2 = offsetCrvs2[0];

                                // 放样封口管线
                                var miteringLine = new Line(offsetP1.PointAtStart, offsetP2.PointAtStart);
                                var profiles = new List<Curve> { miteringLine.ToNurbsCurve() };
                                var breps = Brep.CreateFromSweep(dashCrv, profiles, Point3d.Unset, Point3d.Unset, SweepFrame.Roadlike, Vector3d.ZAxis, false, SweepBlend.Global, SweepMiter.Untrimmed, tol, SweepRebuild.None, 0, tol);

                                if (breps != null) result.AddRange(breps);
                            }
                        }
                    }
                    break;

                case LineStyle.Center:
                    // 模式顺序: 长实线 -> 间隙 -> 短线 -> 间隙

                    foreach (var dashCrv in CustomPatternCrvFake(baseCrv, 20 * adjustLineScale, 3 * adjustLineScale, 2.5 * adjustLineScale, 3 * adjustLineScale))
                    {
                        Curve[] offsetCrvs1 = dashCrv.Offset(Plane.WorldXY, width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCrvs2 = dashCrv.Offset(Plane.WorldXY, -width * 0.5 * SysKernel.GeomoetryScale, tol, CurveOffsetCornerStyle.Sharp);
                        if (offsetCrvs1 != null && offsetCrvs1.Length > 0 && offsetCrvs2 != null && offsetCrvs2.Length > 0)
                        {
                            var offsetP1 = offsetCrvs1[0];
                            var offsetP2 = offsetCrvs2[0];

                            // 放样封口管线
                            var miteringLine = new Line(offsetP1.PointAtStart, offsetP2.PointAtStart);
                            var profiles = new List<Curve> { miteringLine.ToNurbsCurve() };
                            var breps = Brep.CreateFromSweep(dashCrv, profiles, Point3d.Unset, Point3d.Unset, SweepFrame.Roadlike, Vector3d.ZAxis, false, SweepBlend.Global, SweepMiter.Untrimmed, tol, SweepRebuild.None, 0, tol);

                            if (breps != null) result.AddRange(breps);
                        }
                    }
                    break;
            }
            // A style not handled by the switch yields an empty list.
            return result;
        }

        // 私有辅助：生成箭头几何体 (Brep版本)
        private static Brep CreateArrowheadGeometry(Plane plane, double size, ArrowheadStyle style)
        {
            // Shapes are drawn in the world XZ plane, with the base centered on the origin and the
            // tip on +Z. PlaneToPlane then maps world X, Y and Z onto the plane's axes, which
            // moves the base center to the plane origin at the curve end and sends the tip along
            // the plane normal.
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // 计算变换矩阵：从 原点坐标系 -> plane
            var xForm = Transform.PlaneToPlane(Plane.WorldXY, plane);

            Brep headBrep = null;

            switch (style)
            {
                case ArrowheadStyle.Triangle:

                    // The triangle has a base half-width of size and a height of 1.5 size; with
                    // size 3 the base spans -3 to 3 and the tip sits 4.5 beyond the curve end.
                    Point3d ptTriBaseLeft = new Point3d(-size * 1.0, 0, 0);
                    Point3d ptTriBaseRight = new Point3d(size * 1.0, 0, 0);
                    Point3d ptTriTip = new Point3d(0, 0, size * 1.5);
                    var triPoints = new List<Point3d> { ptTriBaseLeft, ptTriBaseRight, ptTriTip, ptTriBaseLeft };
                    var crv=new PolylineCurve(triPoints);

                    // CreatePlanarBreps 生成平面实体
                    var breps = Brep.CreatePlanarBreps(crv, 0.001);
                    // Only the first planar face is kept; the fill tolerance here is a fixed 0.001
                    // rather than the document tolerance.
                    if (breps != null && breps.Length > 0) headBrep = breps[0];
                    break;

                case ArrowheadStyle.OpenV:
                    // The V centerline runs in X and Z from (-size, -0.5 size) up to (0, size) and
                    // back to (size, -0.5 size), so the arms reach half a size behind the curve
                    // end and the apex a full size ahead.
                    double width = size * 1.0;   // 左右展开宽度
                    double lift = size * 1.0;    // 顶点高度
                    double thick = size * 0.2;   // V字的厚度

                    Point3d pL = new Point3d(-width, 0, -size * 0.5);   // 左下角
                    Point3d pR = new Point3d(width, 0, -size * 0.5);   // 右下角
                    Point3d pTop = new Point3d(0, 0, lift);          // 顶点

                    // 1. 生成 V 形中心线
                    Curve line1 = new PolylineCurve(new[] { pL, pTop, pR });

                    // 2. 偏移构造“管状”平截面
                    // 在 ZX 平面内向两侧偏移
                    var offsetCrvs1 = line1.Offset(Plane.WorldZX, thick, tol, CurveOffsetCornerStyle.Sharp);
                    // Offsetting by 0.2 size to each side within the ZX plane gives outer and
                    // inner rails 0.4 size apart.
                    var offsetCrvs2 = line1.Offset(Plane.WorldZX, -thick, tol, CurveOffsetCornerStyle.Sharp);

                    if (offsetCrvs1 != null && offsetCrvs1.Length > 0 && offsetCrvs2 != null && offsetCrvs2.Length >0)
                    {
                        Curve outer = offsetCrvs1[0];
                        Curve inner = offsetCrvs2[0];

                        var miteringLine = new Line(outer.PointAtStart, inner.PointAtStart);
                        var mitre = miteringLine.ToNurbsCurve();
                        // A two-rail sweep between the outer and inner rails, using the line
                        // joining their start points as the section, fills the band between them;
                        // only the first brep is kept.
                        Brep[] headBreps = Brep.CreateFromSweep(outer, inner, mitre, false, tol);
                        if (headBreps != null && headBreps.Length > 0) headBrep = headBreps[0];
                    }
                    break;

            }

            // An unknown style or a failed offset or sweep leaves headBrep null, and the callers
            // skip null heads.
            if (headBrep != null)
            {
                // 将几何体对象本身进行变换
                headBrep.Transform(xForm);
            }

            return headBrep;

        }



        /// <summary>
        /// 强制虚化线型 (DashStyle)
        /// </summary>
        public static List<Curve> DashCrvFake(Curve baseCrv, double dashLength, double gapLength)
        {
            // Walks the curve by arc length in steps of dash plus gap, trimming out each dash and
            // clipping the last one to the curve end. For example, length 32 with dash 10 and gap
            // 5 gives pieces 0–10, 15–25 and 30–32.
            List<Curve> segments = new List<Curve>();

            // A positive dash keeps the step positive, so the loop ends.
            if (baseCrv == null || dashLength <= 0 || gapLength < 0) return segments;

            double totalLength = baseCrv.GetLength();
            double step = dashLength + gapLength;
            double currentDist = 0.0;

            while (currentDist < totalLength)
            {
                // 计算当前线段的终点距离 (防止溢出)
                double segmentStartDist = currentDist;
                double segmentEndDist = Math.Min(currentDist + dashLength, totalLength);

                // 只有当长度大于 0 时才生成线段
                if (segmentEndDist > segmentStartDist)
                {
                    // 1. 获取起点参数
                    double startParam;
                    // LengthParameter turns an arc-length distance into a curve parameter, and
                    // Trim then cuts the curve between the two parameters.
                    bool isS = baseCrv.LengthParameter(segmentStartDist, out startParam);

                    double endParam;
                    bool isE = baseCrv.LengthParameter(segmentEndDist, out endParam);

                    // 3. 切割 (Trim)
                    var dashSegment = baseCrv.Trim(startParam, endParam);
                    // Null or invalid trims are dropped without notice.
                    if (dashSegment != null && dashSegment.IsValid)
                    {
                        segments.Add(dashSegment);
                    }
                }

                // 移动到下一个起点 (当前起点 + 实线 + 空格)
                currentDist += step;
            }

            return segments;
        }

        /// <summary>
        /// 核心算法：根据自定义样式字符串切割曲线 (正向，众所周知的)
        /// </summary>
        /// <param name="baseCrv">基础路径</param>
        /// <param name="pattern">长度数组，例如 [20, 5, 2, 5]</param>
        /// <returns>切割产生的线段列表</returns>
        public static List<Curve> CustomPatternCrvFake(Curve baseCrv, params double[] pattern)
        {
            // Steps through the pattern cyclically, treating even running indices as drawn pieces
            // and odd ones as gaps. With pattern 20, 3, 2.5, 3 on a 50-long curve, the drawn
            // pieces are 0–20, 23–25.5 and 28.5–48.5, and the gap 48.5–50 ends the walk.
            List<Curve> segments = new List<Curve>();

            // With non-negative entries, a positive pattern sum means each full cycle moves
            // forward along the curve, so the loop terminates.
            if (baseCrv == null || pattern == null || pattern.Length == 0 || pattern.Sum() <= 0) return segments;

            double totalLen = baseCrv.GetLength();
            double currentDist = 0.0;
            int patternIndex = 0;

            while (currentDist < totalLen)
            {
                // 获取当前需要切割的步长 (在 pattern 中循环)
                double segmentLen = pattern[patternIndex % pattern.Length];

                // 计算当前线段的终点距离 (防止溢出总长度)
                double segmentEndDist = Math.Min(currentDist + segmentLen, totalLen);

                // 只有当步长大于 0 且是偶数索引（假定偶数为实线）时才生成线段
                if (patternIndex % 2 == 0 && segmentEndDist > currentDist)
                {
                    // 1. 将长度距离换算为参数 (Param)
                    double startParam;
                    bool isS = baseCrv.LengthParameter(currentDist, out startParam);

                    double endParam;
                    bool isE = baseCrv.LengthParameter(segmentEndDist, out endParam);

                    // 3. 切割 (Trim)
                    var segment = baseCrv.Trim(startParam, endParam);
                    if (segment != null && segment.IsValid)
                    {
                        segments.Add(segment);
                    }

                }

                // 移动到下一个起点
                currentDist = segmentEndDist;

                // The distance advances to the clipped end, so no piece runs past the curve
                // length.
                patternIndex++;
            }

            return segments;
        }




        /// <summary>
        /// Same walk as CustomPatternCrvFake, but each kept piece is paired with its pattern slot
        /// (running index modulo the pattern length) so callers can style slots differently. For an
        /// even-length pattern the kept slots are always even.
        /// </summary>
        public static List<PatternSegment> CustomPatternCrvFakeWithIndex(Curve baseCrv, params double[] pattern)
        {
            List<PatternSegment> segments = new List<PatternSegment>();

            if (baseCrv == null || pattern == null || pattern.Length == 0 || pattern.Sum() <= 0) return segments;

            double totalLen = baseCrv.GetLength();
            double currentDist = 0.0;
            int patternIndex = 0;

            while (currentDist < totalLen)
            {
                double segmentLen = pattern[patternIndex % pattern.Length];
                double segmentEndDist = Math.Min(currentDist + segmentLen, totalLen);

                if (patternIndex % 2 == 0 && segmentEndDist > currentDist)
                {
                    double startParam;
                    baseCrv.LengthParameter(currentDist, out startParam);

                    double endParam;
                    baseCrv.LengthParameter(segmentEndDist, out endParam);

                    var segment = baseCrv.Trim(startParam, endParam);
                    if (segment != null && segment.IsValid)
                    {
                        // The stored value is the slot, for example 2 for the dot in the dash-dot
                        // pattern, not the running count.
                        segments.Add(new PatternSegment(segment, patternIndex % pattern.Length));
                    }
                }

                currentDist = segmentEndDist;
                patternIndex++;
            }

            return segments;
        }

        // 用于在返回多段曲线时，记录当前曲线是 Pattern 数组中的第几个模式
        public struct PatternSegment
        {
            /// <summary>
            /// Pairs a trimmed piece with the pattern slot it came from; both values are fixed at
            /// construction.
            /// </summary>
            public Curve Curve { get; }
            public int PatternIndex { get; }

            public PatternSegment(Curve curve, int patternIndex)
            {
                Curve = curve;
                PatternIndex = patternIndex;
            }
        }
    }


}
