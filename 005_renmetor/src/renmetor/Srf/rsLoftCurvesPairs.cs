/*
 * Lofts each neighbouring pair of picked curves into a surface, in the order the curves come back
 * from the selection. With curves A, B and C it builds one loft between A and B and another
 * between B and C, so n curves give up to n−1 lofts. Every brep a loft returns is added to the
 * document.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace RenmeTor.Srf
{
    public class rsLoftCurvesPairs : Command
    {
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/89";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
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


        public rsLoftCurvesPairs()
        {
            Instance = this;
        }

        ///<summary>The only instance of the rsLoftCurvesPairs command.</summary>
        public static rsLoftCurvesPairs Instance { get; private set; }

        public override string EnglishName => "rsLoftCurvesPairs";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool isChinese = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string commandMessage;
            string warningMessage;
            if (isChinese)
            {
                commandMessage = "请选择需要两两进行loft放样的曲线";
                warningMessage = "最少选择两根线";
            }
            else
            {
                commandMessage = "Please select the curves that need to be lofted two by two.";
                warningMessage = "Please select at least two curves.";
            }
            GetObject go = new GetObject();
            go.SetCommandPrompt(commandMessage);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.SubObjectSelect = false;
            // At least two curves must be picked, with no upper limit; cancelling ends the command
            // with the getter's own result.
            go.GetMultiple(2, 0);

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            // 存储选中的曲线
            List<Curve> selectedCurves = new List<Curve>();
            foreach (var objRef in go.Objects())
            {
                Curve crv = objRef.Curve();
                if (crv != null)
                {
                    selectedCurves.Add(crv);
                }
            }

            // Curves whose geometry could not be read were dropped above, so the count is checked
            // again even though two picks were required.
            if (selectedCurves.Count < 2)
            {
                RhinoApp.WriteLine(warningMessage);
                return Result.Failure;
            }

            // 两两loft
            for (int i = 0; i < selectedCurves.Count - 1; i++)
            {
                // 使用Loft方法生成曲面
                Brep[] loftedBreps = Brep.CreateFromLoft(new List<Curve> { selectedCurves[i], selectedCurves[i + 1] }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
                // Point3d.Unset gives no start or end point, and false builds an open loft; a pair
                // whose loft returns null or no breps is skipped without a message.
                if (loftedBreps != null && loftedBreps.Length > 0)
                {
                    foreach (var brep in loftedBreps)
                    {
                        doc.Objects.AddBrep(brep);
                    }
                }
            }

            // Redrawing makes the new surfaces appear at once.
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
