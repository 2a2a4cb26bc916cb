/*
 * Draws evenly spaced isocurves across each picked surface in U and V, pulls each one onto the
 * picked face, and adds the resulting curves to the document. The two counts are asked for in turn
 * and kept in static fields, so the next run offers them as defaults. Each surface is
 * reparameterized to [0,1] in both directions, which makes the spacing the same fraction of the
 * domain whatever the original parameter range.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Globalization;
using Rhino.ApplicationSettings;

namespace RenmeTor.rsCurve
{
    public class rsExtractIsoCrvByNum : Command
    {
        // 静态字段，用于在多次执行命令之间记忆上一次的数值
        public static int lastUCount = 3;
        /// <summary>
        /// Static fields live as long as the loaded plug-in, so the remembered counts last across
        /// runs within a session but are not saved with the document.
        /// </summary>
        public static int lastVCount = 3;

        public rsExtractIsoCrvByNum() { Instance = this; }

        public static rsExtractIsoCrvByNum Instance { get; private set; }

        public override string EnglishName => "rsExtractIsoCrvByNum";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // This tolerance controls how closely the pulled curves must follow the face.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            
            int language = AppearanceSettings.LanguageIdentifier;
            var culture = new CultureInfo(language);
            bool isChinese = culture.TwoLetterISOLanguageName == "zh";

            // 中英文自动切换
            string prompt_SelectSurface = isChinese ? "选择曲面" : "Select surfaces";
            string prompt_UCount = isChinese ? "U方向分割数" : "U direction count";
            string prompt_VCount = isChinese ? "V方向分割数" : "V direction count";
            string msg_extracted = isChinese ? "成功提取 {0} 条结构线" : "Successfully extracted {0} iso curves";

            // 1. 选择曲面
            List<ObjRef> objRefs = new List<ObjRef>();
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(prompt_SelectSurface);
                go.GeometryFilter = ObjectType.Surface;
                go.GetMultiple(1, 0);

                // Any result other than picked objects, such as an escape, ends the command before
                // the counts are asked for.
                if (go.Result() != GetResult.Object) return Result.Cancel;
                for (int i = 0; i < go.ObjectCount; i++) objRefs.Add(go.Object(i));
            }

            // 2. 输入 U 方向的分割数
            int uCount = lastUCount;
            using (GetInteger gi = new GetInteger())
            {
                gi.SetCommandPrompt(prompt_UCount);
                gi.SetDefaultInteger(lastUCount); // 传入上次记忆的值
                // Passing false makes 0 itself allowed, and a count of 0 skips that direction
                // entirely. The U count is capped at 100.
                gi.SetLowerLimit(0, false);
                gi.SetUpperLimit(100, false);
                gi.Get();
                if (gi.Result() != GetResult.Number) return Result.Cancel;
                uCount = gi.Number();
            }

            // 3. 输入 V 方向的分割数
            int vCount = lastVCount;
            using (GetInteger gi = new GetInteger())
            {
                gi.SetCommandPrompt(prompt_VCount);
                gi.SetDefaultInteger(lastVCount); // 传入上次记忆的值
                gi.SetLowerLimit(0, false);
                // The V count has a higher cap of 1000.
                gi.SetUpperLimit(1000, false);
                gi.Get();
                if (gi.Result() != GetResult.Number) return Result.Cancel;
                vCount = gi.Number();
            }

            // 记忆用户当前输入的值，供下一次执行命令使用
            lastUCount = uCount;
            // The counts are stored only after both prompts succeed, so a cancel at the V prompt
            // leaves both earlier values in place.
            lastVCount = vCount;

            // 4. 遍历曲面并提取曲线
            int extractedCount = 0;

            foreach (var objRef in objRefs)
            {
                // Both are taken from the same ref: the picked face, also when it is one face of a polysurface.
                Surface surface = objRef.Surface();
                BrepFace face = objRef.Face(); // 获取所选的面用于投射
                // A reference that yields no surface is skipped, and the other picks still go on.
                if (surface == null) continue;

                // 统一将曲面的 UV 域重置为 [0, 1]，方便计算等分点
                surface.SetDomain(0, new Interval(0.0, 1.0));
                // After this, both domains are [0,1], so Min is 0 and Length is 1 in the step
                // formulas below.
                surface.SetDomain(1, new Interval(0.0, 1.0));

                Interval domU = surface.Domain(0);
                Interval domV = surface.Domain(1);

                // 提取 U 方向的线
                if (uCount > 0)
                {
                    // n lines include both edges, so the gap is Length/(n-1). With 3 lines, the
                    // step is 0.5 and the lines fall at 0, 0.5 and 1. With a single line, the step
                    // is 0 and the line sits at Min.
                    double uStep = uCount > 1 ? domU.Length / (uCount - 1) : 0;
                    for (int i = 0; i < uCount; i++)
                    {
                        double uVal = domU.Min + (uStep * i);
                        Curve crv = surface.IsoCurve(0, uVal);

                        // 核心：沿曲面法线方向投影，吸附到实体表面
                        Curve[] pCurves = crv.PullToBrepFace(face, tolerance);
                        // A pull can split one isocurve into several pieces, and each piece is
                        // added as its own object.
                        if (pCurves != null)
                        {
                            foreach (Curve c in pCurves)
                            {
                                doc.Objects.AddCurve(c);
                            }
                            // The count grows once per isocurve with a non-null pull result, not
                            // once per added piece, so the reported total can be smaller than the
                            // number of new objects.
                            extractedCount++;
                        }

                    }
                }

                // 提取 V 方向的线
                if (vCount > 0)
                {
                    // 计算等分步长：若是 1 条线则取起点，否则包含两侧边界
                    double vStep = vCount > 1 ? domV.Length / (vCount - 1) : 0;
                    for (int i = 0; i < vCount; i++)
                    {
                        double vVal = domV.Min + (vStep * i);
                        Curve crv = surface.IsoCurve(1, vVal);

                        // 核心：沿曲面法线方向投影，吸附到实体表面
                        Curve[] pCurves = crv.PullToBrepFace(face, tolerance);
                        if (pCurves != null)
                        {
                            foreach (Curve c in pCurves)
                            {
                                doc.Objects.AddCurve(c);
                            }
                            extractedCount++;
                        }
                    }
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(msg_extracted, extractedCount));
            return Result.Success;
        }
    }
}
