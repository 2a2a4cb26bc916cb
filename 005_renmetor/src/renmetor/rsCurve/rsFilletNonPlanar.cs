/*
 * Fillets the picked ends of two curves that need not lie in one plane. The user sets a radius and
 * picks two curves near the ends to join. A copy of a curve is reversed when its pick lies nearer
 * its start, so the end to fillet sits at Domain.Max. Both copies are projected onto a plane
 * fitted through the two tangents at their closest approach, a planar arc fillet is built there,
 * and the 3D curves are split where that arc ends. The degree-3 fillet's end control points are
 * then moved onto the 3D ends along their tangents, the curves are restored to their own direction
 * and replaced, and the fillet is added and selected.
 */
using System;
using System.Globalization;
using System.Windows;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace RenmeTor.rsCurve
{
    public class rsFilletNonPlanar : Command
    {
        public rsFilletNonPlanar() { Instance = this; }
        public static rsFilletNonPlanar Instance
        {
            get; private set;
        }

        /// <summary>
        /// Static, so the last radius entered stays the default for later runs in the same session;
        /// it is both the GetNumber default and the fillet radius.
        /// </summary>
        static double m_radius = 1.0;
        public override string EnglishName => "rsFilletNonPlanar";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // --- 1. 本地化与提示 ---
            bool isChinese = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string radiusPrompt = isChinese ? "圆角半径" : "Fillet radius";
            string selectPrompt = isChinese ? "选择第一条曲线靠近末端的位置进行圆角" : "Select the first curve near the end to fillet.";
            string selectPrompt2 = isChinese ? "选择第二条曲线靠近末端的位置进行圆角" : "Select the second curve near the end to fillet.";
            string failMsg = isChinese ? "圆角失败。曲线末端可能相距太远，不适合选定的半径。" : "Fillet failed. Curve ends may be too far apart for the chosen radius.";

            // --- 2. 获取用户输入 ---
            Result rc = RhinoGet.GetNumber(radiusPrompt, true, ref m_radius, doc.ModelAbsoluteTolerance, double.MaxValue);
            // GetNumber has written the accepted value back into m_radius, bounded below by the
            // model absolute tolerance; any other result leaves the document untouched.
            if (rc != Result.Success)
                return rc;

            GetObject go1 = new GetObject();
            go1.SetCommandPrompt(selectPrompt);
            go1.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            // With pre-selection disabled, the pick point, and so the curve parameter read below,
            // comes from a click at this prompt.
            go1.DisablePreSelect();
            go1.Get();
            rc = go1.CommandResult();
            if (rc != Result.Success)
                return rc;

            ObjRef objrefA = go1.Object(0);
            // Edits happen on a duplicate, so the document curve stays as it was until Replace
            // near the end.
            Curve curveA = objrefA.Curve().DuplicateCurve();
            // tA is the parameter of the picked point, which IsCloserToStart uses to tell which
            // end was meant.
            objrefA.CurveParameter(out double tA);

            GetObject go2 = new GetObject();
            go2.SetCommandPrompt(selectPrompt2);
            go2.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go2.DisablePreSelect();
            go2.Get();
            rc = go2.CommandResult();
            if (rc != Result.Success)
                return rc;

            ObjRef objrefB = go2.Object(0);
            Curve curveB = objrefB.Curve().DuplicateCurve();
            objrefB.CurveParameter(out double tB);

            // --- 3. 预处理 ---
            // 使用helper方法来判断是靠近起点还是终点
            bool reversedA = false;
            bool reversedB = false;

            // Reversing puts the chosen end at Domain.Max. Later steps rely on this: the fillet
            // pick parameters, keeping Split piece [0] and the end tangents. Example: domain 0..10
            // picked at t=3 is nearer the start, so the curve is reversed.
            if (IsCloserToStart(curveA, tA))
            {
                curveA.Reverse();
                reversedA = true;
            }

            if (IsCloserToStart(curveB, tB))
            {
                curveB.Reverse();
                reversedB = true;
            }

            // The finally block turns redraw back on, even after the early failure return.
            doc.Views.RedrawEnabled = false;

            try
            {
                // --- 4. 核心计算：定义3D圆角所在的平面及裁剪点 ---
                // 找到两条曲线最近的点作为“汇合点”基准
                double minDistance = double.MaxValue;
                Point3d bestPointA = Point3d.Unset;
                Point3d bestPointB = Point3d.Unset;

                // Steps through one twentieth of A's domain at a time from Min towards Max,
                // matching each sample to its closest point on B and keeping the nearest pair.
                // Example: domain 0..10 samples at 0, 0.5, 1 and so on.
                for (double t = curveA.Domain.Min; t <= curveA.Domain.Max; t += (curveA.Domain.Max - curveA.Domain.Min) / 20.0)
                {
                    Point3d ptA = curveA.PointAt(t);
                    if (curveB.ClosestPoint(ptA, out double tB_closest))
                    {
                        Point3d ptB = curveB.PointAt(tB_closest);
                        double dist = ptA.DistanceTo(ptB);
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            bestPointA = ptA;
                            bestPointB = ptB;
                        }
                    }
                }

                // The midpoint of the nearest pair is the reference for both tangents and the
                // plane.
                Point3d centerPoint = (bestPointA + bestPointB) / 2.0;

                // 在参考点处找到切线和法线
                curveA.ClosestPoint(centerPoint, out double tA_ref);
                curveB.ClosestPoint(centerPoint, out double tB_ref);

                Vector3d tangentA = curveA.TangentAt(tA_ref);
                Vector3d tangentB = curveB.TangentAt(tB_ref);

                // 创建一个通过切线的平面
                Plane filletPlane = Plane.WorldXY;
                // The plane is fitted through the midpoint and the tips of both tangent vectors,
                // so both tangent directions lie in it.
                Plane.FitPlaneToPoints(new Point3d[] { centerPoint, centerPoint + tangentA, centerPoint + tangentB }, out filletPlane);

                // --- 5. 投影到临时平面并计算圆角 ---
                Transform xform = Transform.PlanarProjection(filletPlane);

                // The projected copies only feed the planar fillet and the split parameters;
                // curveA and curveB keep their 3D shape.
                Curve projCurveA = curveA.DuplicateCurve();
                projCurveA.Transform(xform);

                Curve projCurveB = curveB.DuplicateCurve();
                projCurveB.Transform(xform);

                // 在投影后的曲线上计算圆角
                Arc filletArc = Curve.CreateFillet(projCurveA, projCurveB, m_radius, projCurveA.Domain.Max, projCurveB.Domain.Max);

                Curve filletCurveTemp = null;
                // CreateFillet was given Domain.Max on each projected curve as its pick, because
                // that is where the reversal put the chosen ends.
                if (filletArc.IsValid)
                {
                    filletCurveTemp = new ArcCurve(filletArc);
                }
                else
                {
                    // This retry runs only when both projected curves are straight and the first
                    // fillet failed.
                    if (projCurveA.IsLinear() && projCurveB.IsLinear())
                    {
                        var lineA = new Line(projCurveA.PointAtStart, projCurveA.PointAtEnd);
                        var lineB = new Line(projCurveB.PointAtStart, projCurveB.PointAtEnd);
                        // LineLine intersects the infinite lines; a and b are the parameters on
                        // lineA and lineB, 0 at start and 1 at end, so a value above 1 lies past
                        // the end.
                        if (Rhino.Geometry.Intersect.Intersection.LineLine(lineA, lineB, out double a, out double b))
                        {
                            Point3d intersectionPoint = lineA.PointAt(a);
                            projCurveA = new LineCurve(projCurveA.PointAtStart, intersectionPoint);
                            projCurveB = new LineCurve(projCurveB.PointAtStart, intersectionPoint);
                            // Each 3D curve becomes a line from its start to the point at the same
                            // parameter along its own start-to-end line, with the projected
                            // curve's domain, so parameters found on the projected lines apply to
                            // it. Example: a=1.25 lengthens it by a quarter.
                            curveA = new LineCurve(new Line(curveA.PointAtStart, new Line(curveA.PointAtStart, curveA.PointAtEnd).PointAt(a)), projCurveA.Domain.Min, projCurveA.Domain.Max);
                            curveB = new LineCurve(new Line(curveB.PointAtStart, new Line(curveB.PointAtStart, curveB.PointAtEnd).PointAt(b)), projCurveB.Domain.Min, projCurveB.Domain.Max);
                            filletArc = Curve.CreateFillet(projCurveA, projCurveB, m_radius, projCurveA.Domain.Max, projCurveB.Domain.Max);
                            if (filletArc.IsValid)
                            {
                                filletCurveTemp = new ArcCurve(filletArc);
                            }
                        }
                    }
                }

                // Neither attempt gave a valid arc, so nothing was changed; the finally block
                // still restores redraw.
                if (filletCurveTemp == null)
                {
                    RhinoApp.WriteLine(failMsg);
                    return Result.Failure;
                }

                NurbsCurve filletCurve = filletCurveTemp.ToNurbsCurve();
                // Degree 3 gives separate handle points beside each end, which are moved below.
                filletCurve.IncreaseDegree(3);

                // 在2D平面找到裁剪点
                projCurveA.ClosestPoint(filletCurve.PointAtStart, out double splitParamA);
                projCurveB.ClosestPoint(filletCurve.PointAtEnd, out double splitParamB);

                // 裁剪原始的3D曲线
                Curve[] splitsA = curveA.Split(splitParamA);
                if (splitsA != null && splitsA.Length > 0)
                    curveA = splitsA[0];

                Curve[] splitsB = curveB.Split(splitParamB);
                if (splitsB != null && splitsB.Length > 0)
                    curveB = splitsB[0];

                // --- 6. 后处理与优化 ---
                int lastIndex = filletCurve.Points.Count - 1;
                Vector3d endTangent = curveA.TangentAt(curveA.Domain.Max);
                Vector3d startTangent = curveB.TangentAt(curveB.Domain.Max);

                // The handle lengths of the planar fillet are kept, so the new handles stay scaled
                // to the radius.
                double h1_len = filletCurve.Points[0].Location.DistanceTo(filletCurve.Points[1].Location);
                double h2_len = filletCurve.Points[lastIndex].Location.DistanceTo(filletCurve.Points[lastIndex - 1].Location);

                Point3d cpOriginal_s0 = curveA.PointAtEnd;
                Point3d cpNeighbor_s0 = cpOriginal_s0 + (endTangent * h1_len);
                Point3d cpOriginal_s_last = curveB.PointAtEnd;
                Point3d cpNeighbor_s_last = cpOriginal_s_last + (startTangent * h2_len);

                filletCurve.Points.SetPoint(0, cpOriginal_s0);
                filletCurve.Points.SetPoint(1, cpNeighbor_s0);
                filletCurve.Points.SetPoint(lastIndex, cpOriginal_s_last);
                filletCurve.Points.SetPoint(lastIndex - 1, cpNeighbor_s_last);

                // With more than four control points, interior points 2 to lastIndex-2 are
                // projected onto a plane fitted through the four moved points, which keeps the
                // middle from twisting away from the handles.
                if (lastIndex > 3)
                {
                    Plane bestFitPlane = Plane.WorldXY;
                    Plane.FitPlaneToPoints(new Point3d[] { cpOriginal_s0, cpNeighbor_s0, cpNeighbor_s_last, cpOriginal_s_last }, out bestFitPlane);

                    for (int i = 2; i < lastIndex - 1; i++)
                    {
                        var cp = filletCurve.Points[i];
                        var flattenedPoint = bestFitPlane.ClosestPoint(cp.Location);
                        filletCurve.Points.SetPoint(i, flattenedPoint);
                    }
                }

                // --- 7. 恢复方向并更新Rhino对象 ---
                if (reversedA)
                    curveA.Reverse();
                if (reversedB)
                    curveB.Reverse();

                doc.Objects.Replace(objrefA.ObjectId, curveA);
                doc.Objects.Replace(objrefB.ObjectId, curveB);

                Guid filletId = doc.Objects.AddCurve(filletCurve);

                doc.Objects.UnselectAll();
                if (filletId != Guid.Empty)
                {
                    var filletObj = doc.Objects.FindId(filletId);
                    if (filletObj != null)
                    {
                        filletObj.Select(true);
                    }
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            return Result.Success;
        }

        /// <summary>
        /// 辅助方法：判断给定的曲线参数 t 是否靠近曲线的起点。
        /// </summary>
        /// <param name="crv">要检查的曲线</param>
        /// <param name="t">在曲线上的参数值</param>
        /// <returns>如果更靠近起点返回 true，否则返回 false</returns>
        private bool IsCloserToStart(Curve crv, double t)
        {
            // 计算 t 到曲线域起点和终点的距离
            double distToStart = Math.Abs(t - crv.Domain.Min);
            double distToEnd = Math.Abs(t - crv.Domain.Max);

            // 如果到起点的距离更小，则说明更靠近起点
            return distToStart < distToEnd;
        }
    }
}
