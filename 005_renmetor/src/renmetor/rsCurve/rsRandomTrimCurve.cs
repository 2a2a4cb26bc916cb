/*
 * Shortens each picked curve by a random arc length at its start, end or both, following the
 * chosen mode. After selection, an option loop edits minimum, maximum and mode, swapping them when
 * minimum exceeds maximum, and ends on Enter; the values are then saved as next run's defaults.
 * For each curve, fresh lengths are drawn between min and max, and the curve is skipped if they
 * sum to at least its length. Otherwise it is trimmed by arc length and replaced in place.
 */
using System;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor.rsCurve
{
    public class rsRandomTrimCurve : Command
    {
        public rsRandomTrimCurve()
        {
            Instance = this;
        }

        /// <summary>
        /// These static values outlive a run within the session and seed the options; mode index 2
        /// is Both.
        /// </summary>
        static public double lastMinLen = 1.0;
        static public double lastMaxLen = 2.0;
        static public int lastModeIndex = 2;
        public static rsRandomTrimCurve Instance
        {
            get; private set;
        }
        public override string EnglishName => "rsRandomTrimCurve";

        /// <summary>
        /// The order matches modeList, so the chosen list index casts straight to this enum.
        /// </summary>
        private enum TrimMode { Start, End, Both }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // --- 1. 本地化与定义 ---
            bool isChinese = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string selectPrompt = isChinese ? "选择要随机裁剪的曲线" : "Select curves to randomly trim";
            string optionPrompt = isChinese ? "设置随机裁剪参数" : "Set random trim parameters";
            string optionMin = isChinese ? "最小裁剪长度" : "MinLength";
            string optionMax = isChinese ? "最大裁剪长度" : "MaxLength";
            string optionMode = isChinese ? "裁剪模式" : "Mode";
            string[] modeList = isChinese
                ? new string[] { "起点", "终点", "两端" }
                : new string[] { "Start", "End", "Both" };
            string infoStr = isChinese ? "当前设置: 范围 {0:F2} - {1:F2}, 模式: {2}" : "Current settings: Range {0:F2} - {1:F2}, Mode: {2}";
            string warnSwap = isChinese ? "警告: 最小值不能大于最大值，已自动交换。" : "Warning: Min cannot be greater than Max. Values swapped.";
            string warnTooShort = isChinese ? "跳过曲线(长度不足): {0}" : "Skipped curve (too short): {0}";
            string doneStr = isChinese ? "操作完成。已修改 {0} 条曲线。" : "Complete. Modified {0} curves.";

            // --- 2. 选择物体 ---
            GetObject go = new GetObject();
            go.SetCommandPrompt(selectPrompt);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.SubObjectSelect = false; // 只选整条线
            // GetMultiple(1, 0) needs at least one curve and sets no upper limit.
            go.GetMultiple(1, 0);

            if (go.Result() != Rhino.Input.GetResult.Object)
                return Result.Cancel;

            // --- 3. 获取参数 (使用局部变量进行 Option 交互) ---

            // 初始化局部变量（从默认值开始）
            double minLen = lastMinLen;
            double maxLen = lastMaxLen;
            int modeIndex = lastModeIndex;

            // 定义 Option 对象
            OptionDouble optMin = new OptionDouble(minLen);
            // Created once outside the loop, so edits from one round carry into the next.
            OptionDouble optMax = new OptionDouble(maxLen);

            // 交互循环
            while (true)
            {
                // GetOption is rebuilt each round so the mode list shows the current modeIndex.
                GetOption gol = new GetOption();
                gol.SetCommandPrompt(optionPrompt);

                Rhino.UnitSystem modelUnit = doc.ModelUnitSystem;
                modelUnit.ToString();

                // Accepting nothing lets Enter end the loop with the current values.
                gol.AcceptNothing(true);

                int idxMin = gol.AddOptionDouble(optionMin, ref optMin);
                int idxMax = gol.AddOptionDouble(optionMax, ref optMax);
                int idxMode = gol.AddOptionList(optionMode, modeList, modeIndex);

                // 打印当前设置
                RhinoApp.WriteLine(string.Format(infoStr, optMin.CurrentValue, optMax.CurrentValue, modeList[modeIndex]));

                GetResult res = gol.Get();

                if (res == GetResult.Option)
                {
                    int optIdx = gol.OptionIndex();

                    if (optIdx == idxMode)
                    {
                        modeIndex = gol.Option().CurrentListOptionIndex;
                    }
                    else if (optIdx == idxMin || optIdx == idxMax)
                    {
                        // Range 检查与交换
                        if (optMin.CurrentValue > optMax.CurrentValue)
                        {
                            // The swap follows only a Min or Max edit: Min 3 with Max 2 becomes
                            // Min 2, Max 3.
                            RhinoApp.WriteLine(warnSwap);
                            double temp = optMin.CurrentValue;
                            optMin.CurrentValue = optMax.CurrentValue;
                            optMax.CurrentValue = temp;
                        }
                    }

                    // 更新局部变量
                    minLen = optMin.CurrentValue;
                    maxLen = optMax.CurrentValue;
                }
                else if (res == GetResult.Nothing) // 回车确认
                {
                    break;
                }
                else // Cancel or Exit
                {
                    return Result.Cancel;
                }
            }

            // Only reached on Enter, so cancelling keeps the previous defaults.
            lastMinLen = minLen;
            lastMaxLen = maxLen;
            lastModeIndex = modeIndex;
            // 将 int 模式转换为枚举
            TrimMode trimMode = (TrimMode)modeIndex;

            // --- 4. 执行修剪 ---
            Random rnd = new Random();
            // 辅助函数：获取随机长度
            double GetRandomLen() { return minLen + (rnd.NextDouble() * (maxLen - minLen)); }

            int modifiedCount = 0;

            doc.Objects.UnselectAll();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                Curve curve = objRef.Curve();

                if (curve == null) continue;

                // A duplicate is trimmed, leaving the document object alone unless Replace
                // succeeds.
                Curve crv = curve.DuplicateCurve();
                double totalLen = crv.GetLength();

                // 确定本次裁剪量
                double rLen = 0;
                double lLen = 0;

                // rLen is cut from the start and lLen from the end. Each GetRandomLen call is an
                // independent minLen + NextDouble*(maxLen-minLen), so min 1, max 2 and a draw of
                // 0.25 gives 1.25.
                if (trimMode == TrimMode.Start || trimMode == TrimMode.Both) rLen = GetRandomLen();
                if (trimMode == TrimMode.End || trimMode == TrimMode.Both) lLen = GetRandomLen();

                // 检查长度是否足够
                if (rLen + lLen >= totalLen)
                {
                    RhinoApp.WriteLine(string.Format(warnTooShort, objRef.ObjectId));
                    continue;
                }

                // 计算参数
                double t0 = crv.Domain.Min;
                double t1 = crv.Domain.Max;

                // LengthParameter turns arc length from the start into a parameter. For length 10
                // and lLen 2, t1 is the parameter 8 along.
                if (rLen > 0) crv.LengthParameter(rLen, out t0);
                if (lLen > 0) crv.LengthParameter(totalLen - lLen, out t1);

                // 执行 Trim
                Curve newCrv = crv.Trim(t0, t1);

                // 更新对象
                if (newCrv != null && newCrv.IsValid)
                {
                    doc.Objects.Replace(objRef.ObjectId, newCrv);
                    modifiedCount++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(doneStr, modifiedCount));
            return Result.Success;
        }
    }
}
