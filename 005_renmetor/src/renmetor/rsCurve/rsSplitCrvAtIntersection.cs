/*
 * Splits picked curves at their mutual intersections and adds the pieces to the document. The
 * command gathers each picked curve with a copy of its attributes and its id, then passes them to
 * the public static SplitCurvesAtIntersections, which works on the active document. That method
 * intersects every pair once and collects split parameters per curve from point hits and overlap
 * ends. It adds each curve's pieces, or the whole curve when it has no interior split, with that
 * curve's attributes. It deletes the originals only if at least one object was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;

namespace RenmeTor.rsCurve
{
    public class rsSplitCrvAtIntersection : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/92";
            OpenUrl(url);
        }
        /// <summary>
        /// UseShellExecute hands the address to the system's default handler; a failure is reported
        /// on the command line rather than thrown.
        /// </summary>
        private void OpenUrl(string url)
        {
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
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public rsSplitCrvAtIntersection() { Instance = this; }
        public static rsSplitCrvAtIntersection Instance
        {
            get; private set;
        }
        public override string EnglishName => "rsSplitCrvAtIntersection";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            var cultureInfo = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            bool isChinese = cultureInfo.TwoLetterISOLanguageName == "zh";
            string selectCurvePromptString;
            if (isChinese)
            {
                selectCurvePromptString = "选取曲线进行交点分割：";
            }
            else
            {
                selectCurvePromptString = "Select curves to split at intersections";
            }

            // --- 使用 GetObject 选取曲线并记录属性 ---
            var curves = new List<Curve>();
            var attrs = new List<ObjectAttributes>();
            var originalIds = new List<Guid>();

            using (var go = new GetObject())
            {
                go.SetCommandPrompt(selectCurvePromptString);
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objref = go.Object(i);
                    var crv = objref.Curve();
                    var rh = objref.Object(); // 拿到对象以获取属性
                    if (crv != null && rh != null)
                    {
                        curves.Add(crv);
                        attrs.Add(rh.Attributes.Duplicate());
                        originalIds.Add(rh.Id);
                    }
                }
            }

            // 2. 调用逻辑核心进行分割
            if (!SplitCurvesAtIntersections(curves, attrs, originalIds))
            {
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// attrs may be null or shorter than curves, leaving pieces with default attributes; a null
        /// originalIds keeps the original objects.
        /// </summary>
        public static bool SplitCurvesAtIntersections(List<Curve> curves, List<ObjectAttributes> attrs, List<Guid> originalIds = null)
        {
            if (curves == null) throw new ArgumentNullException(nameof(curves));

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) throw new InvalidOperationException("Active RhinoDoc required.");

            int n = curves.Count;
            if (n == 0) return false;

            double tol = doc.ModelAbsoluteTolerance;
            // A HashSet per curve drops only exactly equal parameters; near-equal ones both
            // remain.
            var paramSets = new List<HashSet<double>>(n);
            for (int i = 0; i < n; i++) paramSets.Add(new HashSet<double>());

            // 两两计算交点
            for (int i = 0; i < n; i++)
            {
                // Starting j at i+1 intersects each pair once, with ParameterA going to curve i
                // and ParameterB to curve j.
                for (int j = i + 1; j < n; j++)
                {
                    var results = Intersection.CurveCurve(curves[i], curves[j], tol, tol);
                    if (results == null || results.Count == 0) continue;
                    foreach (var ev in results)
                    {
                        if (ev.IsPoint)
                        {
                            paramSets[i].Add(ev.ParameterA);
                            paramSets[j].Add(ev.ParameterB);
                        }
                        else if (ev.IsOverlap)
                        {
                            // Both ends of an overlap become split points on each curve, so the
                            // shared stretch becomes a piece of its own.
                            var aOverlap = ev.OverlapA;
                            var bOverlap = ev.OverlapB;
                            paramSets[i].Add(aOverlap.T0); paramSets[i].Add(aOverlap.T1);
                            paramSets[j].Add(bOverlap.T0); paramSets[j].Add(bOverlap.T1);
                        }
                    }
                }
            }

            bool changed = false;

            for (int i = 0; i < n; i++)
            {
                var crv = curves[i];
                if (crv == null) continue;

                // 筛选并排序参数
                var paramsList = paramSets[i].Where(p => p > crv.Domain.T0 + tol * 1e-6 && p < crv.Domain.T1 - tol * 1e-6)
                                            .OrderBy(p => p).ToList();

                // A curve with no interior split is re-added whole so it survives the deletion of
                // originals; this also counts as a change.
                if (paramsList.Count == 0)
                {
                    try
                    {
                        var attr = (attrs != null && i < attrs.Count && attrs[i] != null) ? attrs[i].Duplicate() : null;
                        if (doc.Objects.AddCurve(crv, attr) != Guid.Empty) changed = true;
                    }
                    catch { }
                    continue;
                }

                double[] tParams = paramsList.Distinct().ToArray();
                Curve[] pieces = null;
                try { pieces = crv.Split(tParams); }
                catch { pieces = null; }

                // If Split throws or returns nothing, the whole curve is re-added so it is not
                // lost.
                if (pieces == null || pieces.Length == 0)
                {
                    try
                    {
                        var attr = (attrs != null && i < attrs.Count && attrs[i] != null) ? attrs[i].Duplicate() : null;
                        if (doc.Objects.AddCurve(crv, attr) != Guid.Empty) changed = true;
                    }
                    catch { }
                    continue;
                }

                foreach (var p in pieces)
                {
                    // Pieces no longer than a thousandth of the tolerance are not added.
                    if (p == null || p.GetLength() <= tol * 0.001) continue;
                    try
                    {
                        // 每段使用与原曲线对应的属性
                        var attr = (attrs != null && i < attrs.Count && attrs[i] != null) ? attrs[i].Duplicate() : null;
                        if (doc.Objects.AddCurve(p, attr) != Guid.Empty) changed = true;
                    }
                    catch { }
                }
            }

            // 3. 删除原始曲线
            if (changed && originalIds != null && originalIds.Count > 0)
            {
                foreach (var id in originalIds.Distinct())
                {
                    try { doc.Objects.Delete(id, true); } catch { }
                }
            }

            doc.Views.Redraw();
            // false here makes RunCommand report failure.
            return changed;
        }
    }
}
