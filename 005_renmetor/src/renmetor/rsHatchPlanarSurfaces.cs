/*
 * Turns picked planar Breps into hatches built from their edges and can delete the source objects
 * afterwards. For each picked object, the edges are joined into boundary curves and a hatch is
 * created from them. Only objects that actually produced a hatch are remembered for deletion. The
 * delete choice is a command-line toggle whose value is kept in a static field, so the next run in
 * the same session starts from the last answer.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Globalization;

namespace RenmeTor
{
    public class rsHatchPlanarSurfaces : Command
    {
        protected override void OnHelp() {

            string url = "https://docs.example/detail/40";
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
        public rsHatchPlanarSurfaces()
        {
            // Instance is set when Rhino constructs the command.
            Instance = this;
        }

        ///<summary>The only instance of the rsHatchPlanarSurfaces command.</summary>
        public static rsHatchPlanarSurfaces Instance { get; private set; }
        public override string EnglishName => "rsHatchPlanarSurfaces";

        /// <summary>
        /// Static, so the toggle's last value survives between runs of the command.
        /// </summary>
        public static bool lastIfDelSrf = true;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string guidePickPlanarSrf;
            string guideDeleteInputSrf;
            string guideNo;
            string guideYes;
            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            if (isZh)
            {
                guidePickPlanarSrf = "请选择要转换成填充的平面";
                guideDeleteInputSrf = "删除原始面";
                guideNo = "否";
                guideYes = "是";
            }
            else
            {
                guidePickPlanarSrf = "Select planar surfaces to hatch";
                guideDeleteInputSrf = "DeleteInputSrf";
                guideYes = "Yes";
                guideNo = "No";
            }
            bool ifDelSrf = lastIfDelSrf;
            // 1. 选择平面
            List<ObjRef> surfaceRefs = new List<ObjRef>();
            using (GetObject go = new GetObject())
            {

                go.SetCommandPrompt($"{guidePickPlanarSrf}");
                go.GeometryFilter = ObjectType.Brep;

                // The toggle shows guideNo for false and guideYes for true.
                OptionToggle ifDelSrfOpt = new OptionToggle(ifDelSrf, guideNo, guideYes);
                go.AddOptionToggle(guideDeleteInputSrf, ref ifDelSrfOpt);

                GetResult getSrfResult;
                // Clicking the toggle returns Option and shows the prompt again with the new
                // value. Picking objects fills surfaceRefs and leaves the loop. Any other
                // non-cancel result ends the loop with an empty list.
                do {
                    getSrfResult = go.GetMultiple(1, 0);
                    
                    // Escape or another unsuccessful result ends the command with that result
                    // before anything is created.
                    if (go.CommandResult() != Rhino.Commands.Result.Success)
                        return go.CommandResult();
                    
                    if (getSrfResult == GetResult.Option) {
                        continue;
                    }
                    
                    if (getSrfResult == GetResult.Object) {
                        // 获取选中的对象
                        for (int i = 0; i < go.ObjectCount; i++) {
                            surfaceRefs.Add(go.Object(i));
                        }
                        break;
                    }
                } while (getSrfResult == GetResult.Option);

                // The toggle is read after the loop so a change made on the last prompt counts for
                // this run and is also stored in lastIfDelSrf.
                ifDelSrf = ifDelSrfOpt.CurrentValue;
                lastIfDelSrf = ifDelSrf;
            }



            List<ObjRef> hatchedRefs = new List<ObjRef>();
            foreach (ObjRef objRef in surfaceRefs)
            {
                Brep brep = objRef.Brep();

                // A null Brep is skipped, and only the first face is tested for planarity.
                if (brep != null && brep.Faces[0].IsPlanar())
                {

                    List<Curve> edgeCurves = new List<Curve>();
                    foreach (BrepEdge edge in brep.Edges)
                    {
                        edgeCurves.Add(edge.DuplicateCurve());
                    }
                    // Joining the duplicated edges gives the boundaries; for example, a
                    // rectangular face's four edges join into one closed curve, and a face with a
                    // hole gives an outer and an inner loop.
                    Curve[] joinedCurves = Curve.JoinCurves(edgeCurves);

                    if (joinedCurves.Length > 0)
                    {
                        double rotation = 0.0;
                        double scale = 0.0;

                        // Uses pattern index 0 with rotation 0 and scale 0, at the active
                        // document's absolute tolerance.
                        Hatch[] hatches = Hatch.Create(
                            joinedCurves,
                            0,
                            rotation,
                            scale,
                            RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                        );

                        if (hatches != null && hatches.Length > 0)
                        {
                            // Only the first hatch returned is added, and the source is queued for
                            // deletion only when the add returns a real id.
                            if (doc.Objects.AddHatch(hatches[0]) != Guid.Empty)
                                hatchedRefs.Add(objRef);
                        }
                    }
                }
            }
            // Deletion covers only picked objects that produced a hatch; those that failed the
            // planar check or whose hatch could not be made are kept.
            if (ifDelSrf) {
                foreach (ObjRef objRef in hatchedRefs) {
                    doc.Objects.Delete(objRef,true);
                }
            }

            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
