/*
 * Moves each selected object straight up or down along world Z until a base point under it meets
 * one of the chosen target surfaces or meshes. RunCommand first picks the objects and computes a
 * base point for each at the middle of the bottom of its bounding box. It then picks the targets
 * and merges them into one mesh. A vertical ray is cast from every base point, upward first and
 * downward only if upward misses, and the object is moved by the vector from its base point to the
 * hit. The object list and the base-point list are filled in the same order, so index i in one
 * matches index i in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace RenmeTor
{
    public class rsMoveProject : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.toolhelp.example/detail/83";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its registered
                // handler. Any failure is only printed to the command line and never rethrown.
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
        public rsMoveProject()
        {
            Instance = this;
        }

        public static rsMoveProject Instance { get; private set; }

        public override string EnglishName => "rsMoveProject";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Locanize:
            string tip1, tip2;
            // LanguageIdentifier is a numeric locale id. Every Chinese variant reduces to the
            // two-letter code zh, and any other language falls back to the English prompts.
            CultureInfo currentCulture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string lang = currentCulture.TwoLetterISOLanguageName;
            if (lang == "zh")
            {
                tip1 = "选择物件进行投影移动到目标物体：";
                tip2 = "请选择需要进行移动投影的目标面或网格：";
            }
            else
            {
                tip1 = "Please select Objects for move project：";
                tip2 = "Please select target srf/mesh to move project";
            }

            // 选择需要移动投影的物体
            var gescenes = new List<ObjRef>();
            using (GetObject gs = new GetObject())
            {
                gs.SetCommandPrompt(tip1);
                // GetMultiple(1, 0) asks for at least one object with no upper limit. Cancelling,
                // or any result other than objects, ends the command as Failure before anything
                // moves.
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

            // 计算初始点
            var gescenesCenters = new List<Point3d>();
            for (int i = 0; i < gescenes.Count; i++)
            {
                // The base point is the box center lowered by half the length of box edge 9, a
                // vertical edge, so it lands on the middle of the bottom face. For example, a box
                // spanning z 2 to 6 has its center at z 4 and its base point at z 2.
                var bbox = gescenes[i].Object().Geometry.GetBoundingBox(true);
                Point3d center = bbox.Center;
                Line bboxZline = bbox.GetEdges()[9];
                center.Transform(Transform.Translation(Rhino.Geometry.Vector3d.ZAxis * bboxZline.Length * -0.5));
                gescenesCenters.Add(center);
            }

            // 选择需要投影的目标面或网格
            var tScenes = new List<ObjRef>();
            using (GetObject gs = new GetObject())
            {
                gs.SetCommandPrompt(tip2);
                gs.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh;
                // Pre-selection is disabled, so objects still selected from the first pick are not
                // taken as targets. GroupSelect makes a click on one grouped member bring in the
                // whole group.
                gs.DisablePreSelect();
                gs.GroupSelect = true;
                gs.GetMultiple(1, 0); // 获取多个物体

                if (gs.Result() != Rhino.Input.GetResult.Object)
                {
                    return Rhino.Commands.Result.Failure;
                }

                // 将所有选中的物体添加到列表中
                for (int i = 0; i < gs.ObjectCount; i++)
                {
                    tScenes.Add(gs.Object(i));
                }
            }
            // All targets are merged into one mesh, so each ray needs a single intersection test.
            // Breps are meshed with default parameters, meshes are appended as they are, and
            // anything else goes from SubD to Brep to mesh.
            var tMesh = new Mesh();
            foreach (ObjRef obj in tScenes)
            {
                Brep brep = obj.Brep();
                Mesh mesh = obj.Mesh();
                SubD subd =  obj.SubD();

                if (brep != null)
                {
                    Mesh[] breps = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    Mesh subscene = new Mesh();
                    for (int i = 0; i < breps.Length; i++)
                    {
                        subscene.Append(breps[i]);
                    }
                    tMesh.Append(subscene);
                }else if (mesh != null) 
                {
                    tMesh.Append(mesh);
                }
                else 
                {
                    Mesh[] breps = Mesh.CreateFromBrep(subd.ToBrep(), MeshingParameters.Default);
                    Mesh subscene = new Mesh();
                    for (int i = 0; i < breps.Length; i++)
                    {
                        subscene.Append(breps[i]);
                    }
                    tMesh.Append(subscene);
                }

            }


            for (int i = 0; i < gescenesCenters.Count; i++)
            {
                Point3d ptS = gescenesCenters[i];
                //向上投影
                var ray = new Rhino.Geometry.Ray3d(ptS, Rhino.Geometry.Vector3d.ZAxis);
                // MeshRay returns the ray parameter of the first hit and a negative value on a
                // miss. The direction is a unit vector, so the parameter equals the distance
                // travelled along Z.
                double ft1 = Rhino.Geometry.Intersect.Intersection.MeshRay(tMesh, ray);
                //向下投影
                Rhino.Geometry.Ray3d conray = new Rhino.Geometry.Ray3d(ptS, (-1 * Rhino.Geometry.Vector3d.ZAxis));
                double ff1 = Rhino.Geometry.Intersect.Intersection.MeshRay(tMesh, conray);
                // 结果点
                Point3d ptr = new Point3d();
                // An upward hit wins even when a downward hit is nearer. A hit at parameter 0
                // counts as a miss, and objects missed in both directions stay where they are.
                if (ft1 > 0)
                {
                    //添加点
                    ptr = ray.PointAt(ft1);
                }
                else if (ff1 > 0)
                {
                    //添加点
                    ptr = conray.PointAt(ff1);
                }
                else
                {
                    continue;
                }


                Rhino.Geometry.Vector3d vert = new Rhino.Geometry.Vector3d(ptr - ptS);
                // With deleteOriginal the object is replaced by its moved version. gescenes[i] is
                // the object whose base point is ptS.
                doc.Objects.Transform(gescenes[i], Transform.Translation(vert), deleteOriginal: true);


            }

            return Rhino.Commands.Result.Success;
        }
    }
}
