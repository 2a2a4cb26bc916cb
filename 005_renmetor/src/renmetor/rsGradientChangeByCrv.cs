/*
 * Scales each selected object about its bounding-box center by an amount that depends on how close
 * that center is to the nearest of one or more picked curves. The objects are picked first. The
 * curves are picked second, together with minimum and maximum scale options. Each center's
 * shortest distance to any curve is stored in a list. Those distances are then mapped onto the
 * scale range to give each object's factor. The chosen scale limits are kept in static fields, so
 * the next run starts from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.DocObjects;
using Rs_Functions;
using Rhino.Input;

namespace RenmeTor
{
    public class rsGradientChangeByCrv : Command
    {

        /// <summary>
        /// These defaults last for the session and are overwritten after every curve pick,
        /// including ones where the user kept the offered values.
        /// </summary>
        public static double lastMinScaleNum = 0.8;
        public static double lastMaxScaleNum = 1.2;



        protected override void OnHelp()
        {
            string url = "https://www.cadtools.example/detail/81";
            OpenUrl(url);
        }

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
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }


        /// <summary>
        /// The constructor sets this, so it points at the most recently constructed command object.
        /// </summary>
        public static rsGradientChangeByCrv Instance { get; private set; }

        public rsGradientChangeByCrv() { Instance = this; }

        ///<summary>The command name as it appears on the Rhino command line.</summary>
        public override string EnglishName => "rsGradientChangeByCrv";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string prompt, prompt1, minScaleNpmStr, maxScaleNpmStr, successObj;

            // Only a two-letter UI language code of "zh" gets Chinese prompts; every other
            // language falls back to English.
            CultureInfo ci = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (ci.TwoLetterISOLanguageName == "zh")
            {
                prompt = "命令将会根据曲线干扰物件变动";
                prompt1 = "选择干扰用的曲线：";
                minScaleNpmStr = "最小缩放值";
                maxScaleNpmStr = "最大缩放值";
                successObj = "成功干扰物体";
            }
            else
            {
                prompt = "This command will change according to the attractor curve.";
                prompt1 = "Selecting attractor crvs";
                minScaleNpmStr = "MinimumScaleNum";
                maxScaleNpmStr = "MaximumScaleNum";
                successObj = "Successful interference with objects";
            }


            RhinoApp.WriteLine(prompt, this.EnglishName);

            List<ObjRef> objRef = new List<ObjRef>();

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(prompt);

                // GetMultiple(1, 0) needs at least one object and has no upper limit; cancelling
                // returns Failure before anything is changed.
                go.GetMultiple(1, 0);
                if (go.Result() != GetResult.Object)
                    return Result.Failure;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i);
                    objRef.Add(obj);
                }

            }

            List<Curve> attractorCrv = new List<Curve>();

            double minScaleNum = lastMinScaleNum, maxScaleNum = lastMaxScaleNum;
            //获取参考的曲线
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(prompt1);
                // Without this, objects still selected from the first pick could be taken as
                // attractor curves.
                go.DisablePreSelect();
                go.GeometryFilter = ObjectType.Curve;


                // The lower limit of the model tolerance keeps both scale factors above zero.
                var oDouble = new OptionDouble(minScaleNum, true, doc.ModelAbsoluteTolerance);
                var oDouble1 = new OptionDouble(maxScaleNum, true, doc.ModelAbsoluteTolerance);
                go.AddOptionDouble(minScaleNpmStr, ref oDouble);
                go.AddOptionDouble(maxScaleNpmStr, ref oDouble1);


                GetResult res;
                // Choosing an option returns GetResult.Option and prompts again. Picking curves
                // breaks out of the loop. Any other result leaves the loop with no curves
                // collected.
                do
                {
                    res = go.GetMultiple(1, 0);
                    if (go.CommandResult() != Result.Success)
                        return go.CommandResult();

                    if (res == GetResult.Object)
                    {
                        for (int i = 0; i < go.ObjectCount; i++)
                        {
                            attractorCrv.Add(go.Object(i).Curve());
                        }
                        RhinoApp.WriteLine(successObj);
                        break;
                    }
                } while (res == GetResult.Option);
                minScaleNum = oDouble.CurrentValue;
                maxScaleNum = oDouble1.CurrentValue;
            }
            lastMinScaleNum = minScaleNum;
            lastMaxScaleNum = maxScaleNum;

            List<double> dis = new List<double>();


            List<Point3d> objCenter = new List<Point3d>();
            for (int i = 0; i < objRef.Count; i++)
            {
                // The accurate bounding box gives a center that serves both as the distance sample
                // point and as the scale pivot.
                var bbx = objRef[i].Object().Geometry.GetBoundingBox(true);
                Point3d center = bbx.Center;
                objCenter.Add(center);
                double minDistance = double.MaxValue;
                for (int j = 0; j < attractorCrv.Count; j++)
                {
                    // With no curves, minDistance stays double.MaxValue for every object. All
                    // distances are then equal, so the midpoint branch below applies.
                    attractorCrv[j].ClosestPoint(center, out double pointAtNum);
                    Point3d cPt = attractorCrv[j].PointAt(pointAtNum);
                    double currDis = cPt.DistanceTo(center);
                    if (currDis < minDistance)
                    {
                        minDistance = currDis;
                    }
                }
                dis.Add(minDistance);
            }
            for (int i = 0; i < objRef.Count; i++)
            {
                // When every distance is equal (one object, or no curves), no range exists to map
                // from, so the midpoint is used; with the defaults that is (0.8 + 1.2) / 2 = 1.0.
                // Otherwise Remap is given the distance range and the scale range. The minimum and
                // maximum are recomputed on each pass.
                double changeNum = dis.Max() > dis.Min() ? Rs_Functions.Rs_Functions.Remap(dis[i], dis.Min(), dis.Max(), minScaleNum, maxScaleNum) : (minScaleNum + maxScaleNum) / 2;

                // Passing false for deleteOriginal adds a scaled copy and leaves the original
                // object in place.
                doc.Objects.Transform(
                    objRef[i],
                    Transform.Scale(objCenter[i], changeNum),
                    false
                );
            }


            return Result.Success;
        }
    }
}
