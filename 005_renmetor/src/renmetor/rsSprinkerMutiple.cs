/*
 * Scatters copies of chosen source objects over target surfaces, meshes or SubDs. RunCommand first
 * picks the sources and gives each a base point at the middle of the bottom of its bounding box.
 * It then picks the targets while offering angle, count, scale and orientation options, and merges
 * all targets into one mesh. Points are generated on that mesh and filtered with a distance the
 * user enters. At each remaining point a randomly chosen source is rotated and scaled about its
 * base point, then moved there, optionally tilted to the surface normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Globalization;
using System.Windows.Forms;

namespace RenmeTor
{
    public class rsSprinkerMutiple : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.toolhelp.example/detail/38";
            OpenUrl(url);
        }

        /// <summary>
        /// Failures to open help are printed only and never stop the command.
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
        public rsSprinkerMutiple()
        {
            Instance = this;
        }

        public static rsSprinkerMutiple Instance { get; private set; }

        public override string EnglishName => "rsSprinkerMutiple";
        /// <summary>
        /// These static values persist between runs. RunCommand reads them as prompt defaults and
        /// writes them back after the prompts.
        /// </summary>
        public static double lastAngleRangeNum = 180;
        public static int lastSpNum = 100;
        public static double lastMinScaleNum = 0.80;
        public static double lastMaxScaleNum = 1.20;
        public static double lastDelTolNum = 0.5;
        public static bool lastIfVerticalToSrf = false;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Locanize:
            string tips1, tips2,tipCount, namean, namecount, namems, nameMax, tipSucce, namedel, namevecr, valuetrue, valuefalse;
            CultureInfo currentCulture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string lang = currentCulture.TwoLetterISOLanguageName;
            if (lang == "zh")
            {
                tips1 = "命令将会随机散布多个物体到目标面上";
                tips2 = "选择物件进行散布：";
                tipCount = "请选择需要进行随机散布的目标面：";
                namean = "角度范围";
                namecount = "散布数量";
                namems = "最小缩放值";
                nameMax = "最大缩放值";
                tipSucce = "成功选择目标面/网格";
                namedel = "请设置删除接近点公差值";
                namevecr = "垂直方向";
                valuetrue = "地面";
                valuefalse = "曲面";

            }
            else
            {
                tips1 = "This command will randomly sprinker mutiple objects onto the target surface";
                tips2 = "Selecting Objects for sprinker：";
                tipCount = "Please select target srf to sprinker：";
                namean = "AngleRange";
                namecount = "Count";
                namems = "MinimumScaleNum";
                nameMax = "MaximumScaleNum";
                tipSucce = "Successful selection of target surface/mesh";
                namedel = "Please set the tolerance value for removing close points";
                namevecr = "VerticalDir";
                valuetrue = "ToGround";
                valuefalse = "ToSrf";
            }

            RhinoApp.WriteLine(tips1, EnglishName);


            //选择物件进行分布
            var gescenes = new List<ObjRef>();
            using (GetObject gs = new GetObject())
            {
                gs.SetCommandPrompt(tips2);
                // This asks for at least one source with no upper limit. Any result other than
                // objects ends the command as Failure.
                gs.GetMultiple(1, 0); // 获取多个物体

                if (gs.Result() != Rhino.Input.GetResult.Object)
                {
                    return Rhino.Commands.Result.Failure;
                }

                // 将所有选中的物体添加到列表中
                for (int i = 0; i < gs.ObjectCount; i++)
                {
                    gescenes.Add(gs.Object(i));
                }
            }

            //计算初始点
            var gescenesCenters = new List<Point3d>();
            for (int i = 0; i < gescenes.Count; i++)
            {
                // The base point is the box center lowered by half the length of vertical edge 9,
                // giving the middle of the bottom face. gescenesCenters[i] belongs to gescenes[i],
                // and a single random index later picks both together.
                var bbox = gescenes[i].Object().Geometry.GetBoundingBox(true);
                Point3d center = bbox.Center;
                Line bboxZline = bbox.GetEdges()[9];
                center.Transform(Transform.Translation(Rhino.Geometry.Vector3d.ZAxis * bboxZline.Length * -0.5));
                gescenesCenters.Add(center);
            }



            //选择曲面
            //初始化
            double annum = lastAngleRangeNum;
            int centnum = lastSpNum;
            double miSnum = lastMinScaleNum;
            double maxSnum = lastMaxScaleNum;
            bool virnum = lastIfVerticalToSrf;
            var tScenes = new List<ObjRef>();
            using (GetObject gs = new GetObject())
            {
                //界面
                gs.SetCommandPrompt(tipCount);
                gs.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.SubD;
                // Only whole objects can be picked. Pre-selection is disabled, so the sources just
                // picked are not reused as targets.
                gs.SubObjectSelect = false;
                gs.DisablePreSelect();
                gs.GroupSelect = true;
                OptionDouble angleRangeNum = new OptionDouble(lastAngleRangeNum, true, 0);
                // The count can't go below 1, each scale bound below 0.01, or the angle range
                // below 0. OptionToggle shows its first label for false and its second for true,
                // so ToGround means false (upright placement) and ToSrf means true (aligned to the
                // surface normal).
                OptionInteger countNum = new OptionInteger(centnum, true, 1);
                OptionDouble minScaleNum = new OptionDouble(miSnum, true, 0.01);
                OptionDouble maxScaleNum = new OptionDouble(maxSnum, true, 0.01);
                OptionToggle ifVerticalSrf = new OptionToggle(virnum, valuetrue, valuefalse);
                gs.AddOptionDouble(namean, ref angleRangeNum);
                gs.AddOptionInteger(namecount, ref countNum);
                gs.AddOptionDouble(namems, ref minScaleNum);
                gs.AddOptionDouble(nameMax, ref maxScaleNum);
                gs.AddOptionToggle(namevecr, ref ifVerticalSrf);

                GetResult res;
                do
                {
                    // Each option change returns Option and re-prompts. Picking targets leaves the
                    // loop, and a cancel returns the command result immediately.
                    res = gs.GetMultiple(1, 0);
                    if (gs.CommandResult() != Result.Success)
                        return gs.CommandResult();
                    if (res == GetResult.Object)
                    {
                        RhinoApp.WriteLine(tipSucce);
                        for (int i = 0; i < gs.ObjectCount; i++)
                        {
                            tScenes.Add(gs.Object(i));
                        }
                        break;
                    }
                } while (res == GetResult.Option);
                annum = angleRangeNum.CurrentValue;
                centnum = countNum.CurrentValue;
                miSnum = minScaleNum.CurrentValue;
                maxSnum = maxScaleNum.CurrentValue;
                virnum = ifVerticalSrf.CurrentValue;
            }
            //缓存数值
            lastAngleRangeNum = annum;
            lastSpNum = centnum;
            lastMinScaleNum = miSnum;
            // The maximum is cached multiplied by SysKernel.GeomoetryScale, while the other values
            // are cached as entered. This run still uses the unmultiplied maxSnum.
            lastMaxScaleNum = maxSnum* SysKernel.GeomoetryScale;
            lastIfVerticalToSrf = virnum;

            // All targets become one mesh, used both for generating points and for looking up
            // normals. Breps are meshed with default parameters, meshes are appended as they are,
            // and anything else goes from SubD to Brep to mesh.
            var cureMesh = new Mesh();
            foreach (ObjRef obj in tScenes)
            {
                Brep brep = obj.Brep();
                Mesh mesh = obj.Mesh();
                SubD subd = obj.SubD();

                if (brep != null)
                {
                    Mesh[] breps = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    Mesh subscene = new Mesh();
                    for (int i = 0; i < breps.Length; i++)
                    {
                        subscene.Append(breps[i]);
                    }
                    cureMesh.Append(subscene);
                }
                else if (mesh != null)
                {
                    cureMesh.Append(mesh);
                }
                else
                {
                    Mesh[] breps = Mesh.CreateFromBrep(subd.ToBrep(), MeshingParameters.Default);
                    Mesh subscene = new Mesh();
                    for (int i = 0; i < breps.Length; i++)
                    {
                        subscene.Append(breps[i]);
                    }
                    cureMesh.Append(subscene);
                }

            }

            //设置删除距离
            double delTol = lastDelTolNum;
            Rhino.Input.Custom.GetNumber getnum = new GetNumber();
            getnum.SetCommandPrompt(namedel);
            // The last tolerance is offered as the default. It is cached only when the prompt
            // succeeds.
            getnum.SetDefaultNumber(delTol);
            getnum.Get();
            double resNum = getnum.Number();
            if (getnum.CommandResult() != Result.Success)
                return getnum.CommandResult();

            //缓存数值
            lastDelTolNum = resNum;

            //获取随机点
            var resPoints = Rs_Functions.Rs_Functions.RawPopulate(cureMesh, centnum);
            //删除相近点
            resPoints = Rs_Functions.Rs_Functions.RemoveClosePoints(resPoints, resNum);

            //随机修改
            var random = new System.Random();
            // Points come from Rs_Functions.RawPopulate on the merged mesh with the chosen count,
            // then pass through RemoveClosePoints with the entered tolerance. One object is placed
            // per point left in that list.
            for (int i = 0; i < resPoints.Count; i++)
            {

                //获取随机对象和初始点
                int id = random.Next(gescenes.Count);
                // Next(n) returns a value from 0 to n-1, so a source may be chosen many times. The
                // same index selects both the object and its base point.
                ObjRef objRef = gescenes[id];
                Point3d orginPoint = gescenesCenters[id];

                // In Multiply(Multiply(move, rotate), scale) the scale acts first, then the
                // rotation, both about the source's own base point, and the move comes last. That
                // is why the pivot is orginPoint and not resPoint. For example, with base (0,0,0)
                // and point (10,5,2), the object is scaled and spun in place and then shifted by
                // (10,5,2). TransformWithHistory adds a new transformed object and leaves the
                // source in place.
                Point3d resPoint = resPoints[i];
                //如果不垂直--则执行移动+旋转+缩放变换
                if (!virnum)
                {
                    //移动
                    Transform move = Transform.Translation(new Vector3d(resPoint - orginPoint));
                    //旋转
                    Transform otater = Transform.Rotation(Math.PI * (annum / 180) * random.NextDouble(), orginPoint);
                    //缩放
                    double resNuberS = Math.Round(random.NextDouble() * (maxSnum - miSnum) + miSnum, 2);//缩放量
                    // Angle and factor use the same formulas as the random-change command: an
                    // angle up to the range in degrees, and a factor in [min, max) rounded to two
                    // decimals.
                    Transform scale = Transform.Scale(orginPoint, resNuberS);
                    //组合变换
                    Transform result = Transform.Multiply(Transform.Multiply(move, otater), scale);
                    //执行修改
                    doc.Objects.TransformWithHistory(objRef, result);
                }
                //如果垂直-获取法线再移动
                else
                {
                    // The closest mesh point is found with no distance limit. The normal there
                    // defines a plane centred on the generated point.
                    MeshPoint meshPoint = cureMesh.ClosestMeshPoint(resPoint, double.MaxValue);
                    Vector3d normal = cureMesh.NormalAt(meshPoint);
                    Plane plane = new Plane(resPoint, normal);
                    //平面移动变化
                    Transform transform = Transform.PlaneToPlane(new Plane(orginPoint, Vector3d.ZAxis), plane);
                    //旋转
                    Transform otater = Transform.Rotation(Math.PI * (annum / 180) * random.NextDouble(), orginPoint);
                    //缩放
                    double resNuberS = Math.Round(random.NextDouble() * (maxSnum - miSnum) + miSnum, 2);//缩放量
                    // PlaneToPlane maps the world-Z plane at the base point onto that plane,
                    // turning the object's up direction toward the surface normal. As in the other
                    // branch, scale and then rotation about the base point happen before this
                    // mapping.
                    Transform scale = Transform.Scale(orginPoint, resNuberS);
                    //组合变换
                    Transform result = Transform.Multiply(Transform.Multiply(transform, otater), scale);
                    //执行修改
                    doc.Objects.TransformWithHistory(objRef, result);
                }

            }


            return Rhino.Commands.Result.Success;
        }
    }
}
