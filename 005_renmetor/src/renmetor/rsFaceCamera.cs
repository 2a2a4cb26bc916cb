/*
 * Turns each picked surface, mesh or block about a vertical axis so that its facing direction
 * lines up with the camera's plan-view direction. RunCommand first builds two lists in step with
 * the selection: a pivot at the bottom centre of each bounding box, and a normal taken from the
 * geometry, or Vector3d.Unset when none is found. It then flattens the camera location and target
 * onto world XY. Every object with a valid normal is rotated by the plan angle from its normal to
 * the target-to-camera vector. One camera vector serves all objects, so they all end up with the
 * same heading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor
{
    public class rsFaceCamera : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.help-docs.example/detail/67";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public rsFaceCamera()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsFaceCamera Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "rsFaceCamera";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string getObjectPrompt;

            if (new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                getObjectPrompt = "选择需要面向摄像机的曲面/网格/图块：";
            }
            else
            {
                getObjectPrompt = "Select the surface/mesh/block that needs to be oriented towards the camera:";
            }

            var listObjRef = new List<ObjRef>();
            using (var gc = new GetObject())
            {
                gc.SetCommandPrompt(getObjectPrompt);
                gc.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference;
                // At least one object is required, with no upper limit. Anything other than a
                // finished object pick returns Failure.
                gc.GetMultiple(1, 0);
                if (gc.Result() != GetResult.Object) { return Result.Failure; }
                for (var i = 0; i < gc.ObjectCount; i++)
                {
                    listObjRef.Add(gc.Object(i));
                }
            }
            var pts = new List<Point3d>();
            var vecs = new List<Vector3d>();
            for (var i = 0; i < listObjRef.Count; i++)
            {
                var box = listObjRef[i].Object().Geometry.GetBoundingBox(true);
                var pt_temp = box.Center;
                var edge = box.GetEdges()[8];
                // Edge 8 of the box runs vertically from a bottom corner, so its length is the box
                // height. Lowering the centre by half of it gives the bottom centre, e.g. z 2
                // becomes z 0 for a box spanning 0 to 4.
                pt_temp.Transform(Transform.Translation(Vector3d.ZAxis * edge.Length * -0.5));
                pts.Add(pt_temp);

                var surf = listObjRef[i].Surface();
                if (surf != null)
                {
                    // Resetting both domains to 0..1 makes (0.5, 0.5) the parameter middle of any
                    // surface.
                    surf.SetDomain(0, new Interval(0, 1));
                    surf.SetDomain(1, new Interval(0, 1));
                    var vec_temp = surf.NormalAt(0.5, 0.5);
                    vecs.Add(vec_temp);
                }
                else if (listObjRef[i].Brep() != null && listObjRef[i].Brep().Faces.Count > 0)
                {
                    // A polysurface has no single surface, so the normal of its first face at that
                    // face's parameter middle is used.
                    var face = listObjRef[i].Brep().Faces[0];
                    vecs.Add(face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid));
                }
                else if (listObjRef[i].Mesh() != null)
                {
                    var mesh = listObjRef[i].Mesh();
                    // The normal at the mesh point closest to the pivot is used; a maximum
                    // distance of 0 sets no search limit.
                    mesh.ClosestPoint(pt_temp, out var pt, out var vec_temp, 0);
                    vecs.Add(vec_temp);
                }
                else if (listObjRef[i].Object() is InstanceObject ins)
                {
                    // For a block, the exploded pieces are scanned for the first Brep or Mesh. Its
                    // meshes supply the normal, which is then moved into model space with the
                    // first transform.
                    ins.Explode(true, out var objs, out var atts, out var transs);
                    if (objs != null && objs.Length > 0 && transs != null && transs.Length > 0)
                    {
                        var index = -1;
                        for (var j = 0; j < objs.Length; j++)
                        {
                            var geo = objs[j].Geometry;
                            if (geo is Brep)
                            {
                                index = j;
                                break;
                            }
                            else if (geo is Mesh)
                            {
                                index = j;
                                break;
                            }
                        }
                        var meshes = index >= 0 ? objs[index].GetMeshes(MeshType.Default) : null;
                        if (meshes != null && meshes.Length > 0 && meshes[0] != null)
                        {
                            var mesh = meshes[0];
                            // Normals are computed before the closest-point query so the returned
                            // normal comes from the mesh's faces.
                            mesh.Normals.ComputeNormals();
                            mesh.Compact();
                            mesh.ClosestPoint(pt_temp, out var pt, out var vec_temp, 0);
                            vec_temp.Transform(transs[0]);
                            vecs.Add(vec_temp);
                        }
                    }
                }
                // Objects without a usable normal keep an unset entry so the lists stay aligned.
                if (vecs.Count < pts.Count) { vecs.Add(Vector3d.Unset); }
            }

            var vp = doc.Views.ActiveView.ActiveViewport;
            /***将相机位置和视线方向压成平面图***/
            var camera_position = vp.CameraLocation;
            // Projecting along Z onto world XY drops height, so only the plan direction from
            // target to camera remains.
            camera_position.Transform(Transform.ProjectAlong(Plane.WorldXY, Vector3d.ZAxis));
            var camera_target = vp.CameraTarget;
            camera_target.Transform(Transform.ProjectAlong(Plane.WorldXY, Vector3d.ZAxis));
            var v_cl_ct = new Vector3d(camera_position - camera_target);
            // A camera looking straight down puts the location and target on one plan point. In
            // that case the negative camera Y axis, flattened, supplies the direction.
            if (v_cl_ct.IsTiny())
            {
                v_cl_ct = -vp.CameraY;
                v_cl_ct.Z = 0;
            }

            for (var i = 0; i < listObjRef.Count; i++)
            {
                if (!vecs[i].IsValid) { continue; }
                // The angle is measured in the XY plane from the normal to the camera vector. A
                // normal along +X with the camera toward +Y gives 90 degrees.
                var angle = Vector3d.VectorAngle(vecs[i], v_cl_ct, Plane.WorldXY);
                // The rotation turns about a vertical axis through the bottom-centre pivot.
                // Passing true replaces the original object with the rotated one.
                doc.Objects.Transform(listObjRef[i], Transform.Rotation(angle, pts[i]), true);
            }
            return Result.Success;
        }
    }
}
