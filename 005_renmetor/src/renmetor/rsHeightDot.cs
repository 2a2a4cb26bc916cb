/*
 * Places text dots that label picked points with their Z height. The height is converted from the
 * model unit to millimeters, centimeters or meters and rounded to a chosen number of decimals.
 * Points are taken in a loop until Enter or another ending result, and the digits and unit options
 * are re-added on every pass. The chosen digits and unit are kept in static fields, so the next
 * run in the session starts from them.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Globalization;
using System.Collections.Generic;

namespace RenmeTor
{
    public class rsHeightDot : Command
    {
        protected override void OnHelp() {

            string url = "https://docs.example/detail/39";
            OpenUrl(url);
        }
        private void OpenUrl(string url) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsHeightDot()
        {
            Instance = this;
        }

        public static rsHeightDot Instance { get; private set; }
        /// <summary>
        /// Static so the decimals survive between runs; Unset in lastUnit means no unit has been
        /// chosen yet.
        /// </summary>
        public static int lastDigits = 3;
        public static UnitSystem lastUnit = UnitSystem.Unset;

        public override string EnglishName => "rsHeightDot";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string guideForGetPoint;
            string guideForDigits;
            string guideForUnit;
            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            if (isZh)
            {
                guideForGetPoint = "请拾取要生成高度注解点的点";
                guideForDigits = "小数点尾数";
                guideForUnit = "单位";
            }
            else
            {
                guideForGetPoint = "Please pick up the point to generate height annotation";
                guideForDigits = "Digits";
                guideForUnit = "Unit";
            }

            // Init unit from doc if not set
            if (lastUnit == UnitSystem.Unset) lastUnit = doc.ModelUnitSystem;

            // Force use of useful units: mm, cm, m
            UnitSystem[] magicUnits = new UnitSystem[] { 
                UnitSystem.Millimeters, 
                UnitSystem.Centimeters, 
                UnitSystem.Meters 
            };
            
            string[] unitNames = isZh ? new string[] { "毫米", "厘米", "米" } : new string[] { "Millimeters", "Centimeters", "Meters" };

            // Map current lastUnit to list index
            int currentUnitIdx = Array.IndexOf(magicUnits, lastUnit);
            if (currentUnitIdx < 0) {
                lastUnit = UnitSystem.Meters; // lastUnit是静态上次保存的值，没有选项，需要使用设置时强制更改
                currentUnitIdx = Array.IndexOf(magicUnits, lastUnit);
            }
            
            int digits = lastDigits;

            List<Point3d> dotPoints = new List<Point3d>();

            GetPoint getPoint = new GetPoint();
            // Lower limit 0, so the option rejects negative digit counts.
            OptionInteger iDigits = new OptionInteger(digits, true, 0); // digits >= 0


            while (true)
            {
                // Options are cleared and re-added each pass so the prompt shows the current
                // values; unitOptIndex is the index Rhino assigns to the list option on this pass.
                getPoint.ClearCommandOptions();


                iDigits.CurrentValue = digits;
                getPoint.AddOptionInteger(guideForDigits, ref iDigits);

                int unitOptIndex = getPoint.AddOptionList(guideForUnit, unitNames, currentUnitIdx);

                string promptString = $"{guideForGetPoint} (Digits={digits}, Unit={unitNames[currentUnitIdx]})";
                getPoint.SetCommandPrompt(promptString);

                var getPointResult = getPoint.Get();

                if (getPointResult == GetResult.Cancel)
                    return Result.Cancel;

                // Enter with no point ends the loop, and the command succeeds.
                if (getPointResult == GetResult.Nothing)
                    break;

                if (getPointResult == GetResult.Option)
                {
                    var opt = getPoint.Option();
                    // Any option other than the unit list is treated as the digits option, so its
                    // new value is stored.
                    if (opt.Index == unitOptIndex)
                    {
                        currentUnitIdx = opt.CurrentListOptionIndex;
                        lastUnit = magicUnits[currentUnitIdx];
                    }
                    else
                    {
                        digits = iDigits.CurrentValue;
                        lastDigits = digits;
                    }
                }
                else if (getPointResult == GetResult.Point)
                {
                    Point3d pt = getPoint.Point();
                    if (pt != Point3d.Unset)
                    {
                        dotPoints.Add(pt);

                        UnitSystem filterUnit = magicUnits[currentUnitIdx];
                        // Example: with the model in millimeters and Meters chosen, the scale is
                        // 0.001; a point at Z 3456.7 becomes 3.4567, and with 3 digits the dot
                        // reads 3.457.
                        double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, filterUnit);
                        double height = pt.Z * scale;

                        doc.Objects.AddTextDot(
                            Math.Round(height, digits).ToString(),
                            pt
                        );

                        doc.Views.Redraw();
                    }
                }
                else
                {
                    // Any other result ends the loop; dots already placed remain in the document.
                    break;
                }
            }

            return Result.Success;
        }
    }
}
