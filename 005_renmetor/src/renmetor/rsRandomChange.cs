/*
 * Gives each selected object a random rotation about world Z and a random uniform scale, both
 * pivoting on the middle of the bottom of its bounding box. The angle range and the scale limits
 * appear as options on the selection prompt. They are kept in static fields, so the next run
 * starts from the values used last. Each object draws its own angle and factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace RenmeTor
{
    public class rsRandomChange : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.toolhelp.example/detail/82";
            OpenUrl(url);
        }

        /// <summary>
        /// Failures to open help are only printed, never rethrown.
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
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }
        public rsRandomChange()
        {
            Instance = this;
        }

        public static rsRandomChange Instance { get; private set; }

        public override string EnglishName => "rsRandomChange";
        /// <summary>
        /// These are static so the values outlive a single run. They serve as defaults and are
        /// overwritten after each selection.
        /// </summary>
        public static double lastAngleRangeNum = 180;
        public static double lastMinScaleNum = 0.80;
        public static double lastMaxScaleNum = 1.20;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Locanize:
            string tip1, namean, namems, nameMax, tip2;
            CultureInfo currentCulture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string lang = currentCulture.TwoLetterISOLanguageName;
            if (lang == "zh")
            {
                tip1 = "选择物件进行随机修改：";
                namean = "角度范围";
                namems = "最小缩放值";
                nameMax = "最大缩放值";
                tip2 = "成功选取物体";
            }
            else
            {
                tip1 = "Selecting Objects for random change：";
                namean = "AngleRange";
                namems = "MinimumScaleNum";
                nameMax = "MaximumScaleNum";
                tip2 = "Successful select objects";

            }

            //初始化
            double annum = lastAngleRangeNum;
            double miSnum = lastMinScaleNum;
            double maxSnum = lastMaxScaleNum;
            //选择物体
            var gescenes = new List<ObjRef>();
            using (GetObject gs = new GetObject())
            {
                //界面输入
                
                gs.SetCommandPrompt(tip1);
                // The lower limits are 0 for the angle range and 0.01 for each scale bound, so the
                // computed factor can't reach zero.
                OptionDouble angleRangeNum = new OptionDouble(annum, true, 0);
                OptionDouble minScaleNum = new OptionDouble(miSnum, true, 0.01);
                OptionDouble maxScaleNum = new OptionDouble(maxSnum, true, 0.01);
                gs.AddOptionDouble(namean, ref angleRangeNum);
                gs.AddOptionDouble(namems, ref minScaleNum);
                gs.AddOptionDouble(nameMax, ref maxScaleNum);

                GetResult res;
                // Changing an option makes GetMultiple return Option, and the prompt is shown
                // again. Picking objects fills the list and leaves the loop, and a cancel returns
                // the command result at once.
                do
                {
                    res = gs.GetMultiple(1, 0);//选物
                    if (gs.CommandResult() != Result.Success)
                        return gs.CommandResult();
                    if (res == GetResult.Object)
                    {
                        for (int i = 0; i < gs.ObjectCount; i++)
                        {
                            gescenes.Add(gs.Object(i));
                        }
                        RhinoApp.WriteLine(tip2);
                        break;
                    }

                } while (res == GetResult.Option);
                // Option values are read after the loop, so edits made during selection apply to
                // this run.
                annum = angleRangeNum.CurrentValue;
                miSnum = minScaleNum.CurrentValue;
                maxSnum = maxScaleNum.CurrentValue;
            }
            //缓存数值
            lastAngleRangeNum = annum;
            lastMinScaleNum = miSnum;
            lastMaxScaleNum = maxSnum;

            //计算初始点
            var gescenesCenters = new List<Point3d>();
            for (int i = 0; i < gescenes.Count; i++)
            {
                // The base point is the box center lowered by half the length of vertical edge 9,
                // which puts it at the middle of the bottom face.
                var bbox = gescenes[i].Object().Geometry.GetBoundingBox(true);
                Point3d center = bbox.Center;
                Line bboxZline = bbox.GetEdges()[9];
                center.Transform(Transform.Translation(Rhino.Geometry.Vector3d.ZAxis * bboxZline.Length * -0.5));
                gescenesCenters.Add(center);
            }


            //随机修改
            var random = new System.Random();
            for (int i = 0; i < gescenes.Count; i++)
            {

                ObjRef objRef = gescenes[i];
                // The angle in radians is PI times (range/180) times r, with r in [0,1). A range
                // of 180 therefore gives angles from 0 up to, but not including, half a turn about
                // world Z through this point.
                Point3d resPoint = gescenesCenters[i];
                //旋转
                Transform otater = Transform.Rotation(Math.PI * (annum / 180) * random.NextDouble(), resPoint);
                //缩放
                double resNuberS = Math.Round(random.NextDouble() * (maxSnum - miSnum) + miSnum, 2);//缩放量
                // The factor is r mapped into [min, max) and rounded to two decimals. For example,
                // min 0.8, max 1.2 and r 0.37 give 0.948, which rounds to 0.95. Scale and rotation
                // share this pivot, so their product is the same in either order. The object is
                // then replaced by the result.
                Transform scale = Transform.Scale(resPoint, resNuberS);
                //组合变换
                Transform result = Transform.Multiply(otater, scale);
                //执行修改
                doc.Objects.Transform(objRef, result, deleteOriginal: true);


            }

            return Rhino.Commands.Result.Success;
        }
    }
}
