/*
 * Selects a random subset of the picked objects, weighted by how far each object lies from one or
 * more attractor curves. The command asks for the objects, then a gradient level from -50 to 50,
 * then the curves. It takes one representative point per object, measures that point's shortest
 * distance to any curve, and scales those distances by their spread into priorities. An object is
 * selected when a uniform random draw plus the level divided by 100 falls below its priority, so
 * farther objects are favoured and a positive level thins the result. The chosen objects replace
 * the document's current selection.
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
using System.Linq;

namespace RenmeTor.Select
{
    public class rsGradientSelcectByCrv : Command
    {
        // 类级别变量，用于保存最近一次输入的比例（用于GetNumber的DefaultNumber）
        public static double lastPerNum;

        /// <summary>
        /// Asking for help on this command opens its help page through OpenUrl.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/77";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the address to the operating system's default handler; if
                // that throws, the message is written to the command line and Rhino keeps running.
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

        public rsGradientSelcectByCrv()
        {
            // Rhino creates the command object, and the constructor stores it in Instance so other
            // code can reach it.
            Instance = this;
        }

        ///<summary>The only instance of the rsGradientSelcectByCrv command.</summary>
        public static rsGradientSelcectByCrv Instance { get; private set; }

        public override string EnglishName => "rsGradientSelcectByCrv";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 判定系统语言
            bool isChinese = new CultureInfo(
                Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName == "zh";
            string commandMessage;
            string objectSelectMsg;
            string percentageMsg;
            string targetCrvSelectMsg;
            string targetCrvLogMsg;
            // Prompts follow Rhino's interface language: Chinese when its two-letter code is zh,
            // English otherwise.
            if (isChinese)
            {
                commandMessage = "本命令将会根据曲线干扰物件选择";
                objectSelectMsg = "选择物件以进行渐变干扰选择：";
                percentageMsg = "设置渐变程度（-50 to 50）：";
                targetCrvSelectMsg = "选取用来干扰渐变选择的曲线";
                targetCrvLogMsg = "你成功选择物体";
            }
            else
            {
                commandMessage =
                    "This command will select attractor curve to affect the objects";
                objectSelectMsg = "Select Objects for Gradient affect Selection:";
                percentageMsg = "Set the gradient level (-50 to 50):";
                targetCrvSelectMsg = "Select the curves used to interfere with the gradient selection";
                targetCrvLogMsg = "You have successfully selected objects.";
            }

            RhinoApp.WriteLine(commandMessage, EnglishName);

            // 第一步：选择要随机选取的物体
            List<Rhino.DocObjects.ObjRef> selectedObjRefs =
                new List<Rhino.DocObjects.ObjRef>();

            using (GetObject goObjects = new GetObject())
            {
                goObjects.SetCommandPrompt(objectSelectMsg);
                // A minimum of 1 and a maximum of 0 require at least one object and set no upper
                // limit.
                goObjects.GetMultiple(1, 0); // 允许选择多个物体

                // 检查用户是否按了回车确认（而不是ESC取消）
                if (goObjects.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Failure; // 用户取消了选择

                // Any result other than picked objects has already returned Failure, so at least
                // one reference is copied here.
                for (int i = 0; i < goObjects.ObjectCount; i++)
                {
                    Rhino.DocObjects.ObjRef objRef = goObjects.Object(i);
                    selectedObjRefs.Add(objRef);
                }
            }




            // 第二步：输入随机选择的百分比
            double percentage;

            using (GetNumber getPercentage = new GetNumber())
            {
                getPercentage.SetCommandPrompt(percentageMsg);
                getPercentage.SetDefaultNumber(lastPerNum);
                // Passing false makes both limits inclusive, so -50 and 50 themselves are
                // accepted.
                getPercentage.SetLowerLimit(-50.0, false);
                getPercentage.SetUpperLimit(50.0, false);

                getPercentage.Get();

                // 检查用户是否输入了数字，而不是取消或按回车
                if (getPercentage.Result() != GetResult.Number)
                    return Rhino.Commands.Result.Failure; // 用户取消了输入，或者直接按了回车，视为取消

                // 如果用户输入了数字，更新百分比
                percentage = getPercentage.Number();
            }


            // 更新类级别的 lastPerNum 以供下次使用
            lastPerNum = percentage;

            //获取曲线
            List<Curve> listCrv = new List<Curve>();
            using (GetObject goObjects = new GetObject())
            {
                goObjects.SetCommandPrompt(targetCrvSelectMsg);

                // Only curves can be picked here, and each reference is turned into its curve
                // geometry for the distance checks below.
                goObjects.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                goObjects.GetMultiple(1, 0); // 允许选择多个物体

                // 检查用户是否按了回车确认（而不是ESC取消）
                if (goObjects.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Failure; // 用户取消了选择

                for (int i = 0; i < goObjects.ObjectCount; i++)
                {
                    listCrv.Add(goObjects.Object(i).Curve());
                }
            }

            //计算每个物体的重心
            var center_points = new List<Point3d>();
            var CurveClosestList = new List<double>();
            var CurveClosestListInd = new List<int>();
            for (int i = 0; i < selectedObjRefs.Count; i++)
            {
                Rhino.DocObjects.ObjRef tmp_Obj = new Rhino.DocObjects.ObjRef(selectedObjRefs[i]);
                Point3d tmp_pt;
                // Surface objects use a point on a domain reparameterised to 0..1, meshes use
                // their area centroid, and every other object type uses the centre of its bounding
                // box.
                if (tmp_Obj.Object().ObjectType == Rhino.DocObjects.ObjectType.Surface)
                {
                    var tmp_Sfc = tmp_Obj.Surface();
                    // Setting both domains to 0..1 makes u = 0.5 the middle of the u range,
                    // whatever the surface's own parameterisation.
                    tmp_Sfc.SetDomain(0, new Interval(0, 1));
                    tmp_Sfc.SetDomain(1, new Interval(0, 1));

                    tmp_pt = tmp_Sfc.PointAt(0.5, 0.5 * SysKernel.GeomoetryScale);

                }
                else if(tmp_Obj.Object().ObjectType == Rhino.DocObjects.ObjectType.Mesh)
                {
                    tmp_pt = AreaMassProperties.Compute(tmp_Obj.Mesh()).Centroid;

                }
                else
                {
                    tmp_pt = tmp_Obj.Object().Geometry.GetBoundingBox(true).Center;
                }

                center_points.Add(tmp_pt);



                //计算曲线与重心曲线的距离
                double closestDistance = double.MaxValue;
                // Starting from double.MaxValue, the loop keeps the smallest distance from the
                // point to any attractor curve, so with at least one curve the first distance
                // replaces the start value.
                foreach (var item in listCrv)
                {
                    // The parameter from ClosestPoint is evaluated with PointAt to get the nearest
                    // curve point, whose distance to the object's point is then measured.
                    item.ClosestPoint(tmp_pt, out var t_par);
                    var closestPt = item.PointAt(t_par);

                    double distance = closestPt.DistanceTo(tmp_pt);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                    }
                }

                CurveClosestList.Add(closestDistance);
                CurveClosestListInd.Add(i);
            }

            // 找到最大值和最小值
            double maxDistance = CurveClosestList.Max();
            double minDistance = CurveClosestList.Min();

            var priority = new List<double>();
            //计算每个物体的优先级
            for (int i = 0; i < CurveClosestList.Count; i++)
            {
                // Normalises by the range but does not subtract the minimum. For example,
                // distances 2, 4 and 6 give priorities 0.5, 1 and 1.5, so the nearest object can
                // still score above zero. When all distances are equal the range is zero and every
                // object gets a middle priority of 0.5.
                double p = (maxDistance - minDistance) > 0 ? 1 / (maxDistance - minDistance) * CurveClosestList[i] : 0.5;
                priority.Add(p);
            }


            // 第三步：随机选择物体
            Random random = new Random();

            // Random gets no fixed seed, so repeated runs with the same inputs can select
            // different objects.
            List<Guid> selection = new List<Guid>();

            for (int i = 0; i < selectedObjRefs.Count; i++)
            {
                Guid objId = selectedObjRefs[i].ObjectId;
                // A higher priority raises the chance of selection, and the level shifts the draw.
                // With priority 1.0 and level 20, an object is kept when the draw is below 0.8,
                // about 80% of the time. With priority 0.5 and level -50, the test becomes draw <
                // 1.0, so the object is always kept. With equal distances and level 0, about half
                // the objects are kept.
                if ((random.NextDouble() + percentage/100) < priority[i])
                {
                    selection.Add(objId);
                }
            }

            // 第六步：选中随机选取的物体
            doc.Objects.UnselectAll();
            // Everything was unselected just before, so only the drawn objects end up selected,
            // and an empty draw leaves nothing selected.
            doc.Objects.Select(selection, true);

            RhinoApp.WriteLine(targetCrvLogMsg, selection.Count.ToString());

            return Rhino.Commands.Result.Success;
        }
    }
}
