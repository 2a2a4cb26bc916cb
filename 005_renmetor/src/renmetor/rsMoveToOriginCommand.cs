/*
 * Translates every object in the document so that a point the user picks ends up at the world
 * origin. Objects on hidden or locked layers, and hidden or locked objects themselves, are
 * included. Their original layer flags and object modes are first recorded in two dictionaries,
 * then lifted, then every gathered object is moved, and the recorded settings are written back
 * afterwards. Redraw is switched off for the whole pass and switched back on in finally, so it
 * returns even after an exception. The active view is zoomed to extents only when the pass
 * succeeds.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Collections.Generic;

namespace RenmeTor
{

    public class rsMoveToOriginCommand : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.toolhelp.example/detail/85";
            OpenUrl(url);
        }

        /// <summary>
        /// Failures to open help are printed to the command line and not rethrown.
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
        public rsMoveToOriginCommand()
        {
            Instance = this;
        }

        public static rsMoveToOriginCommand Instance { get; private set; }

        public override string EnglishName => "rsMoveToOrigin";

        // 内部结构体，用于临时存储图层状态
        private struct LayerStateData
        {
            public bool IsVisible;
            public bool IsLocked;

            public LayerStateData(bool visible, bool locked)
            {
                IsVisible = visible;
                IsLocked = locked;
            }
        }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. 获取用户选择的参考点
            GetPoint getPoint = new GetPoint();
            getPoint.SetCommandPrompt("请指定要对齐到世界原点(0,0,0)的参考点");
            getPoint.Get();

            // Cancel and other non-success results from the point prompt are passed straight back
            // as the command result.
            if (getPoint.CommandResult() != Result.Success)
                return getPoint.CommandResult();

            Point3d referencePoint = getPoint.Point();
            Point3d origin = Point3d.Origin; // 世界原点(0,0,0)

            // 如果参考点已经是原点，则无需操作
            if (referencePoint.DistanceTo(origin) < RhinoMath.ZeroTolerance)
            {
                RhinoApp.WriteLine("选定的点已经是原点，无需移动。");
                return Result.Success;
            }

            // 2. 计算向量和变换矩阵
            Vector3d moveVector = origin - referencePoint;
            Transform moveTransform = Transform.Translation(moveVector);

            // 3. 临时禁用视图重绘以提高性能
            doc.Views.RedrawEnabled = false;

            try
            {
                // 4. 记录图层状态并临时解除隐藏和锁定
                var layerStates = new Dictionary<int, LayerStateData>();
                foreach (Rhino.DocObjects.Layer layer in doc.Layers)
                {
                    // 先存储原始状态
                    layerStates[layer.Index] = new LayerStateData(layer.IsVisible, layer.IsLocked);

                    // 如果图层隐藏或锁定，则临时解除这些约束
                    if (!layer.IsVisible || layer.IsLocked)
                    {
                        layer.IsVisible = true;
                        layer.IsLocked = false;
                    }
                }

                // 5. 收集所有对象（包括原本隐藏/锁定的对象）
                var objectSettings = new ObjectEnumeratorSettings();
                objectSettings.NormalObjects = true;
                objectSettings.LockedObjects = true;
                objectSettings.HiddenObjects = true;
                objectSettings.ActiveObjects = true;
                // Reference objects are not gathered, so they stay where they are while everything
                // else moves.
                objectSettings.ReferenceObjects = false; // 不包括参考对象

                // 存储原始对象状态
                var originalObjectModes = new Dictionary<Guid, ObjectMode>();
                var allObjects = new List<RhinoObject>();

                foreach (RhinoObject obj in doc.Objects.GetObjectList(objectSettings))
                {
                    originalObjectModes[obj.Id] = obj.Attributes.Mode;

                    // 如果对象被隐藏或锁定，则暂时改变其状态
                    if (obj.Attributes.Mode != ObjectMode.Normal)
                    {
                        obj.Attributes.Mode = ObjectMode.Normal;
                        obj.CommitChanges();
                    }

                    allObjects.Add(obj);
                }

                // 6. 执行变换
                foreach (RhinoObject obj in allObjects)
                {
                    // The third argument deletes the original, so each object is replaced by its
                    // moved version.
                    doc.Objects.Transform(obj.Id, moveTransform, true);
                }

                // 7. 恢复对象的原始隐藏/锁定状态
                foreach (var kvp in originalObjectModes)
                {
                    Guid objectId = kvp.Key;
                    ObjectMode originalMode = kvp.Value;

                    // Only objects that were not Normal are touched, and each is looked up again
                    // by Id. An Id that can no longer be found is skipped.
                    if (originalMode != ObjectMode.Normal)
                    {
                        RhinoObject obj = doc.Objects.FindId(objectId);
                        if (obj != null)
                        {
                            obj.Attributes.Mode = originalMode;
                            obj.CommitChanges();
                        }
                    }
                }

                // 8. 恢复图层的原始可视性和锁定状态
                foreach (var kvp in layerStates)
                {
                    int layerIndex = kvp.Key;
                    LayerStateData originalState = kvp.Value;

                    Rhino.DocObjects.Layer layer = doc.Layers.FindIndex(layerIndex);
                    if (layer != null)
                    {
                        // A flag is written back only when it differs from the snapshot.
                        if (layer.IsVisible != originalState.IsVisible)
                        {
                            layer.IsVisible = originalState.IsVisible;
                        }
                        if (layer.IsLocked != originalState.IsLocked)
                        {
                            layer.IsLocked = originalState.IsLocked;
                        }
                    }
                }

                RhinoApp.WriteLine($"已将 {allObjects.Count} 个物体移回原点。");
            }
            catch (Exception ex)
            {
                // On an exception the message is printed and Failure is returned. The finally
                // block still turns redraw back on.
                RhinoApp.WriteLine($"执行过程中发生错误: {ex.Message}");
                return Result.Failure;
            }
            finally
            {
                // 9. 重新启用视图重绘
                doc.Views.RedrawEnabled = true;
            }

            // 10. 缩放并刷新视图
            doc.Views.ActiveView.ActiveViewport.ZoomExtents();
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
