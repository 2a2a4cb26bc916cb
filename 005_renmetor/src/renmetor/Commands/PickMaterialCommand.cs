/*
 * Lets the user click a model object, works out which render material shows at the clicked spot
 * and opens it in the Materials panel editor. RunCommand takes the click. For a block instance it
 * hands the pick point to TraverseBlockForMaterial, which maps the point into each nested
 * definition, finds the nearest child via GetDistanceToGeometry and recurses, passing each level's
 * material down as the parent. Both paths end in ResolveMaterial, which turns an object's material
 * source (object, layer or parent) into a RenderMaterial. The messages are chosen once, from the
 * UI language.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace RenmeTor.Commands
{
    public class PickMaterialCommand : Command
    {
        public override string EnglishName { get { return "rsPickMaterial"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Any UI language whose two-letter code is not "zh" gets the English messages; Chinese
            // gets the Chinese ones.
            bool isEnglish = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName != "zh";
            string msgPrompt = isEnglish ? "Click on model to pick material (auto-penetrate blocks)" : "请直接点击模型以吸取材质 (自动穿透图块)";
            string msgTip = isEnglish ? "Tip: Use left mouse button to click the object inside the block, do not use box selection." : "提示: 请使用鼠标左键直接点击图块内的物体，不要使用框选。";
            string msgSuccess = isEnglish ? "Successfully picked and jumped to material: {0}" : "成功吸取并跳转到材质: {0}";
            string msgJumpFail = isEnglish ? "Material [{0}] found, but panel jump failed." : "已找到材质[{0}]，但面板跳转失败。";
            string msgFail = isEnglish ? "Tip: The current click location uses Rhino's default material (Default), or no material is assigned." : "提示: 当前点击的位置使用的是 Rhino 默认材质 (Default)，或未分配任何材质。";

            var go = new GetObject();
            go.SetCommandPrompt(msgPrompt);
            // Block instances are included so a click can land on a block; curves, points and
            // annotations cannot be picked directly.
            go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.InstanceReference | ObjectType.PolysrfFilter;
            // Pre-selected objects are ignored, so the object comes from a click made during this
            // command, and that click is what supplies a selection point.
            go.DisablePreSelect();

            go.Get();

            // Escape or cancel returns that result unchanged, so nothing else runs.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var objRef = go.Object(0);
            var obj = objRef.Object();
            if (obj == null)
                return Result.Failure;

            RenderMaterial foundMaterial = null;

            // 如果点中的是图块，递归查找真正被点中物体的材质
            if (obj is InstanceObject rootInst)
            {
                // Only a real click yields a pick point. A window or crossing box gives none, so
                // the block cannot be traversed and the tip is printed instead.
                Point3d selPoint = objRef.SelectionPoint();
                if (!selPoint.IsValid || selPoint == Point3d.Unset)
                {
                    RhinoApp.WriteLine(msgTip);
                    return Result.Failure;
                }
                
                // Null is passed as the parent material, so at the top level a parent-sourced
                // instance resolves to nothing.
                foundMaterial = TraverseBlockForMaterial(rootInst, null, selPoint, doc);
            }
            else
            {
                // The picked component index lets a per-face material on a Brep or mesh win over
                // the object-wide one.
                foundMaterial = ResolveMaterial(obj, objRef.GeometryComponentIndex, null, doc);
            }

            // A material counts as found only if it is non-null with a non-empty Id; otherwise the
            // default-material tip is printed.
            if (foundMaterial != null && foundMaterial.Id != Guid.Empty)
            {
                // The panel is opened first so OpenInEditor has a Materials panel to show the
                // material in; a false return only changes the message.
                Panels.OpenPanel(PanelIds.Materials);
                if (foundMaterial.OpenInEditor())
                {
                    RhinoApp.WriteLine(string.Format(msgSuccess, foundMaterial.Name));
                }
                else
                {
                    RhinoApp.WriteLine(string.Format(msgJumpFail, foundMaterial.Name));
                }
            }
            else
            {
                RhinoApp.WriteLine(msgFail);
            }

            // The object is deselected and the views redrawn whether or not a material was found,
            // and the command reports Success in both cases.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// 递归 Block，寻找被点击到的真正物体材质
        /// </summary>
        private RenderMaterial TraverseBlockForMaterial(InstanceObject instObj, RenderMaterial parentMaterial, Point3d currentHitPoint, RhinoDoc doc)
        {
            // 1. 计算当前图块实例自身的材质（优先级最高）
            RenderMaterial currentBlockMat = ResolveMaterial(instObj, new ComponentIndex(), parentMaterial, doc);

            // 2. 将点投影到局部定义坐标系中，找出哪个几何体最接近
            Transform invTransform;
            // The hit point is in the parent's coordinates. The inverse instance transform maps it
            // into this definition's space, where the child geometry lives; a block translated by
            // (10, 0, 0) maps a hit at (12, 3, 0) to (2, 3, 0).
            instObj.InstanceXform.TryGetInverse(out invTransform);
            Point3d localPt = currentHitPoint;
            localPt.Transform(invTransform);

            var defObjects = instObj.InstanceDefinition.GetObjects();
            RhinoObject closestObj = null;
            double minDistance = double.MaxValue;
            ComponentIndex closestCI = new ComponentIndex();

            // Scans every definition object. Only a strictly smaller distance replaces the best so
            // far, so on a tie the earlier object wins, and its component index travels with it.
            foreach (var child in defObjects)
            {
                double dist = GetDistanceToGeometry(child.Geometry, localPt, out ComponentIndex ci);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestObj = child;
                    closestCI = ci;
                }
            }

            // 3. 若找到内部更接近的几何体，进入下一层递归
            if (closestObj != null && minDistance < doc.ModelAbsoluteTolerance * 100)
            {
                if (closestObj is InstanceObject childInst)
                {
                    // The point is already in this definition's space, which is the parent space
                    // of the nested instance, and this block's material becomes the parent
                    // material one level down.
                    return TraverseBlockForMaterial(childInst, currentBlockMat, localPt, doc);
                }
                else
                {
                    return ResolveMaterial(closestObj, closestCI, currentBlockMat, doc);
                }
            }

            // No child was near enough, so the instance's own material stands.
            return currentBlockMat;
        }

        /// <summary>
        /// 解析指定物体和组件的材质（支持子物体组件）
        /// </summary>
        private RenderMaterial ResolveMaterial(RhinoObject obj, ComponentIndex ci, RenderMaterial parentMaterial, RhinoDoc doc)
        {
            RenderMaterial foundMat = null;
            // Each of the three handled sources fills foundMat its own way; any other source
            // returns null.
            var source = obj.Attributes.MaterialSource;

            if (source == ObjectMaterialSource.MaterialFromObject)
            {
                // 优先尝试子物体/面的特定材质
                if (ci.ComponentIndexType != ComponentIndexType.InvalidType)
                {
                    // A component-specific material, such as one assigned to a single Brep face,
                    // takes priority.
                    foundMat = obj.GetRenderMaterial(ci);
                }

                // 回退尝试整体材质
                if (foundMat == null)
                {
                    // An empty ComponentIndex asks for the whole object's material.
                    foundMat = obj.GetRenderMaterial(new ComponentIndex());
                }

                if (foundMat == null)
                {
                    // As a last resort the attribute's material table index is used. It is
                    // bounds-checked, so -1 or an out-of-range index is skipped, and it counts
                    // only when that table entry is linked to a render material.
                    int matIndex = obj.Attributes.MaterialIndex;
                    if (matIndex >= 0 && matIndex < doc.Materials.Count)
                    {
                        var material = doc.Materials[matIndex];
                        if (material.RenderMaterialInstanceId != Guid.Empty)
                        {
                            foundMat = RenderContent.FromId(doc, material.RenderMaterialInstanceId) as RenderMaterial;
                        }
                    }
                }
            }
            else if (source == ObjectMaterialSource.MaterialFromLayer)
            {
                // Layer-sourced objects ignore the picked component and use the layer's render
                // material, with the same material-table fallback as above.
                Rhino.DocObjects.Layer layer = doc.Layers[obj.Attributes.LayerIndex];
                if (layer != null)
                {
                    foundMat = layer.RenderMaterial;
                    if (foundMat == null)
                    {
                        int matIndex = layer.RenderMaterialIndex;
                        if (matIndex >= 0 && matIndex < doc.Materials.Count)
                        {
                            var material = doc.Materials[matIndex];
                            if (material.RenderMaterialInstanceId != Guid.Empty)
                            {
                                foundMat = RenderContent.FromId(doc, material.RenderMaterialInstanceId) as RenderMaterial;
                            }
                        }
                    }
                }
            }
            else if (source == ObjectMaterialSource.MaterialFromParent)
            {
                // The parent material is whatever the enclosing block resolved to; at the top
                // level it is null.
                foundMat = parentMaterial;
            }

            return foundMat;
        }

        /// <summary>
        /// 计算点到几何体近似的最近距离和具体的面组件索引
        /// </summary>
        private double GetDistanceToGeometry(GeometryBase geom, Point3d pt, out ComponentIndex ci)
        {
            // ci stays an invalid-type index unless a Brep or mesh lookup sets it, and that makes
            // ResolveMaterial skip straight to the whole-object material.
            ci = new ComponentIndex();
            if (geom == null) return double.MaxValue;

            if (geom is Brep brep)
            {
                // A maximum distance of 0 puts no limit on the search, and the Brep face that was
                // hit comes back in ci.
                if (brep.ClosestPoint(pt, out Point3d cp, out ci, out double s, out double t, 0, out Vector3d normal))
                    return pt.DistanceTo(cp);
            }
            else if (geom is Extrusion extr)
            {
                // Extrusions are converted to a Brep so the same face-indexed closest-point search
                // applies.
                Brep b = extr.ToBrep(false);
                if (b != null && b.ClosestPoint(pt, out Point3d cp, out ci, out double s, out double t, 0, out Vector3d normal))
                    return pt.DistanceTo(cp);
            }
            else if (geom is Mesh mesh)
            {
                var mp = mesh.ClosestMeshPoint(pt, 0);
                if (mp != null)
                {
                    // The nearest mesh face is reported as a MeshFace component so per-face
                    // materials can resolve.
                    ci = new ComponentIndex(ComponentIndexType.MeshFace, mp.FaceIndex);
                    return pt.DistanceTo(mp.Point);
                }
            }
            else if (geom is Surface srf)
            {
                // Surfaces, curves and points give a distance only; ci stays invalid.
                if (srf.ClosestPoint(pt, out double u, out double v))
                    return pt.DistanceTo(srf.PointAt(u, v));
            }
            else if (geom is Curve crv)
            {
                if (crv.ClosestPoint(pt, out double tc))
                    return pt.DistanceTo(crv.PointAt(tc));
            }
            else if (geom is Point ptGeom)
            {
                return pt.DistanceTo(ptGeom.Location);
            }
            else if (geom is AnnotationBase)
            {
                // Annotations carry no render surface, so they are never chosen as closest.
                return double.MaxValue;
            }

            // Fallback for other geometry and failed lookups; bounding-box distance is approximate
            // and can be zero for a point inside the box.
            var bbox = geom.GetBoundingBox(true);
            // Reached for unlisted geometry and when a closest-point call fails. An invalid box
            // yields MaxValue, so that object can never be chosen.
            if (bbox.IsValid)
                return pt.DistanceTo(bbox.ClosestPoint(pt));

            return double.MaxValue;
        }
    }
}
