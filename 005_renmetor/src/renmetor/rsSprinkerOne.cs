/*
 * Scatters copies of one selected object onto a target surface, mesh or SubD. The user picks the
 * object, a reference point and the target, and can adjust angle range, count and scale range as
 * options while picking the target. A Brep or SubD target is meshed first, and RawPopulate returns
 * points on the resulting mesh. For each point, a copy is scaled and rotated about the reference
 * point and then moved so the reference point lands on it. OnHelp opens the command's help page in
 * the default browser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;
using System.Linq;

namespace RenmeTor
{
    public class rsSprinkerOne : Command
    {

        /// <summary>
        /// 重写OnHelp方法以打开帮助文档
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://www.plugin-help.example/detail/37";
            OpenUrl(url);
        }

        /// <summary>
        /// 用默认浏览器打开URL
        /// </summary>
        /// <param name="url">要打开的URL</param>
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

        public rsSprinkerOne()
        { Instance = this; }

        ///<summary>The only instance of this command.</summary>
        public static rsSprinkerOne Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "rsSprinkerOne"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string MessageOne;
            string SelectObjectsPrompt;
            string RefPointPrompt;
            string RefPointCancelledMessage;
            string RefPointSuccessMessage;
            string TargetSelectSrfPrompt;
            string AngleRangePrompt;
            string CountPrompt;
            string MinScalePrompt;
            string MaxScalePrompt;
            string TargetSelectConfirmationMessage;
            string FinalConfirmationMessage;
            // Any Chinese UI language gives "zh" and selects the Chinese prompts; every other
            // language uses English.
            string curreng = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName;
            if (curreng == "zh")
            {
                MessageOne = "{0}命令将会随机散步物体到目标面上";
                SelectObjectsPrompt = "选择物件进行散布：";
                RefPointPrompt = "请选择参照点：";
                RefPointCancelledMessage = "未选择任何参照点";
                RefPointSuccessMessage = "成功选择参照点";
                TargetSelectSrfPrompt = "请选择需要进行随机散布的目标面：";
                AngleRangePrompt = "角度范围";
                CountPrompt = "散布数量";
                MinScalePrompt = "最小缩放值";
                MaxScalePrompt = "最大缩放值";
                TargetSelectConfirmationMessage = "成功选择目标面/网格";
                FinalConfirmationMessage = "{0}命令成功散布了指定物件";
            }
            else
            {
                MessageOne = "The {0} command will randomly sprinker objects onto the target surface";
                SelectObjectsPrompt = "Selecting Objects for sprinker：";
                RefPointPrompt = "Please select reference point：";
                RefPointCancelledMessage = "No reference point are selected";
                RefPointSuccessMessage = "Successful selected reference points";
                TargetSelectSrfPrompt = "Please select target srf to sprinker：";
                AngleRangePrompt = "AngleRange";
                CountPrompt = "Count";
                MinScalePrompt = "MinimumScaleNum";
                MaxScalePrompt = "MaximumScaleNum";
                TargetSelectConfirmationMessage = "Successful selection of target surface/mesh";
                FinalConfirmationMessage = "The {0} command successfully sprinker the specified object.";
            }
            // The {0} placeholder in MessageOne receives the command name.
            RhinoApp.WriteLine(MessageOne, EnglishName);

            // 初始化参数
            ObjRef objRef = null;
            Point3d refPoint;
            Brep srfOrbrep = null;
            Mesh targetMesh = null;
            SubD targetSubD = null;
            double angleRange;
            int count;
            double minScale;
            double maxScale;

            #region 获取用户输入
            // 选择物体来进行散布
            using (GetObject getObject = new GetObject())
            {
                getObject.SetCommandPrompt(SelectObjectsPrompt);
                // Exactly one object is picked, of any type, since no geometry filter is set.
                getObject.GetMultiple(1, 1);

                if (getObject.Result() != GetResult.Object)
                {
                    return Result.Cancel;
                }
                objRef = getObject.Object(0);
            }

            // 选择参照点
            using (GetPoint getPoint = new GetPoint())
            {
                getPoint.SetCommandPrompt(RefPointPrompt);

                // Any result other than a point, including Escape, ends the command with the
                // getter's own command result.
                if (getPoint.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine(RefPointCancelledMessage);
                    return getPoint.CommandResult();
                }
                // refPoint is the pivot for rotation and scaling, and it is the spot that lands on
                // each scattered point.
                refPoint = getPoint.Point();
            }

            RhinoApp.WriteLine(RefPointSuccessMessage);

            // 定制化获取目标面/网格
            using (var targetGet = new GetObject())
            {
                targetGet.SetCommandPrompt(TargetSelectSrfPrompt);

                // Targets are limited to Brep, mesh and SubD objects; only whole objects can be
                // picked, grouped objects are selected together, and preselection is turned off.
                targetGet.GeometryFilter =
  ObjectType.Brep                
| ObjectType.Mesh                
| ObjectType.SubD;

                targetGet.SubObjectSelect = false;
                targetGet.DisablePreSelect();
                targetGet.GroupSelect = true;

                // 设置角度范围、数量与缩放范围的选项参数
                OptionDouble angleRangeOption = new OptionDouble(180.0, true, 0.0);      // 角度选项，最小值为 0 度
                // These are the lower bounds: angle at least 0, count at least 1, and each scale
                // at least 0.01.
                OptionInteger countOption = new OptionInteger(20, true, 1);               // 数量选项，最小值为 1
                OptionDouble minScaleOption = new OptionDouble(0.8, true, 0.01);          // 最小缩放值选项，最小值为 0.01
                OptionDouble maxScaleOption = new OptionDouble(1.2, true, 0.01);          // 最大缩放值选项，最小值为 0.01

                // 将选项添加到命令提示中，供用户交互式调整
                targetGet.AddOptionDouble(AngleRangePrompt, ref angleRangeOption);
                targetGet.AddOptionInteger(CountPrompt, ref countOption);
                targetGet.AddOptionDouble(MinScalePrompt, ref minScaleOption);
                targetGet.AddOptionDouble(MaxScalePrompt, ref maxScaleOption);

                // 获取用户输入，支持修改选项参数
                GetResult targetGetResult;
                // Each option change returns GetResult.Option and repeats the prompt; picking an
                // object ends the loop, and a cancelled prompt returns at once with its command
                // result.
                do
                {
                    targetGetResult = targetGet.Get();

                    if (targetGet.CommandResult() != Result.Success)
                    {
                        return targetGet.CommandResult();
                    }

                    if (targetGetResult == GetResult.Object)
                    {
                        RhinoApp.WriteLine(TargetSelectConfirmationMessage);
                        break;
                    }
                }
                while (targetGetResult == GetResult.Option);

                // The options are read after the loop so the last values the user set are used.
                angleRange = angleRangeOption.CurrentValue;
                count = countOption.CurrentValue;
                minScale = minScaleOption.CurrentValue;
                maxScale = maxScaleOption.CurrentValue;
                // The branch below checks the Brep first, then the mesh, and treats anything else
                // as SubD.
                srfOrbrep = targetGet.Object(0).Brep();
                targetMesh = targetGet.Object(0).Mesh();
                targetSubD = targetGet.Object(0).SubD();
            }
            #endregion

            // Every target is reduced to one mesh: Brep faces are meshed with default parameters
            // and appended, a mesh is used as it is, and a SubD is converted to a Brep and meshed
            // the same way.
            Mesh srfOrrep;
            if (srfOrbrep != null)
            {
                var brepMeshes = Mesh.CreateFromBrep(
                srfOrbrep,
                MeshingParameters.Default);
                var assembledMesh = new Mesh();
                for (int i = 0; i < brepMeshes.Length; i++) assembledMesh.Append(brepMeshes[i]);
                srfOrrep = assembledMesh;
            }
            else if (targetMesh != null)
            {
                srfOrrep = targetMesh;
            }
            else
            {
                var brepMeshes = Mesh.CreateFromBrep(
                                   targetSubD.ToBrep(),
                                   MeshingParameters.Default);
                var assembledMesh = new Mesh();
                for (int i = 0; i < brepMeshes.Length; i++) assembledMesh.Append(brepMeshes[i]);
                srfOrrep = assembledMesh;
            }




            #region 获取随机点与进行坐标变换
            // 初始化点列表和随机种子
            List<Point3d> points = Rs_Functions.Rs_Functions.RawPopulate(srfOrrep, count);

            // The generator is unseeded, so each run produces different angles and scales.
            Random random = new Random();

            // 遍历每个点并按照输入条件进行变换
            for (var i = 0; i < points.Count; i++)
            {
                // The combined transform Multiply(Multiply(translation, rotation), scale) applies
                // the scale first, then the rotation, then the translation by point − refPoint.
                // The rotation is a random angle in [0, angleRange) degrees about the world Z axis
                // through refPoint; with angleRange 180 and NextDouble 0.5 that is π/2, a 90°
                // turn. Transform with false keeps the original and adds one transformed copy per
                // point.
                Point3d point = points[i];  // 获取当前点

                // 计算平移矩阵，将点移动到目标位置
                Transform translation = Transform.Translation(new Vector3d(point - refPoint));

                // 生成随机角度旋转矩阵
                Transform rotation = Transform.Rotation(Math.PI * (angleRange / 180.0) * random.NextDouble(), refPoint);

                // 计算随机缩放矩阵
                double randomScale = Math.Round(random.NextDouble() * (maxScale - minScale) + minScale, 2);
                // randomScale lies between minScale and maxScale, rounded to two decimals; with
                // the defaults 0.8 and 1.2 and NextDouble 0.25 it is 0.9. The scaling is uniform
                // about refPoint, so the reference point stays fixed until the translation.
                Transform scale = Transform.Scale(refPoint, randomScale);

                // 将所有变换矩阵组合
                Transform combinedTransformation = Transform.Multiply(Transform.Multiply(translation, rotation), scale);

                // 将变换应用到 Rhino 文档对象
                doc.Objects.Transform(objRef, combinedTransformation, false);
            }

            #endregion

            // 刷新视图显示
            doc.Views.Redraw();
            // The {0} placeholder receives the command name, as in the opening message.
            RhinoApp.WriteLine(FinalConfirmationMessage, EnglishName);
            return Result.Success;
        }
    }
}
