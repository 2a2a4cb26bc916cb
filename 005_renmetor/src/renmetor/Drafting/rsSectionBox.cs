/*
 * Adds an interactive section box to the document. The command takes a box from the user, places
 * six hidden clipping planes on its faces with normals facing inward, adds the box edges as orange
 * frame curves that carry the clipper ids in their user dictionary, and groups everything.
 * SectionBoxDependencyMonitor, started once from the command constructor, watches deletions in the
 * document. When a frame curve is deleted outside a replace, the monitor queues the linked clipper
 * ids and deletes those objects on the next idle pass.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Collections;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.FileIO;



namespace RenmeTor.Drafting
{
    public class rsSectionBoxCommand: Command
    {
        protected override void OnHelp()
        {

            var url = "https://www.help-portal.example/detail/41";
            OpenUrl(url);
        }

        /// <summary>
        /// Shell execution passes the address to the system's default handler; any failure is
        /// written to the command line instead of being thrown.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute 设置为 true 是打开 URL 的关键
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 异常处理
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }


        // 构造函数：在命令初始化时启动监听器
        public rsSectionBoxCommand()
        {
            // Instance always points to the newest command object, and Initialize ignores repeated
            // calls so the handlers are subscribed only once.
            Instance = this;
            // 确保监听器已激活
            SectionBoxDependencyMonitor.Initialize();
        }

        public static rsSectionBoxCommand Instance { get; private set; }

        public override string EnglishName => "rsSectionBox";

        // 命令核心逻辑
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. 交互获取 Box
            Box box;
            // Any result other than Success, including an escape, ends the command as Cancel.
            if (RhinoGet.GetBox(out box) != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Cancel;

            double tol = doc.ModelAbsoluteTolerance;

            // 容错：处理二维 Z 轴退化问题
            if (Math.Abs(box.Z.Length) < tol)
            {
                // A flat pick, with height under the tolerance, is inflated in Z by 1 unit so the
                // top and bottom planes get distinct positions.
                box.Inflate(0, 0, 1.0);
            }

            var createdIds = new List<Guid>();

            // 用于收集 6 个裁切面 ID 的列表
            List<Guid> clipperIds = new List<Guid>();

            // 2. 准备 Layer
            // 这里的 Layer 名字为 rsSectionBox
            string layerName = "rsSectionBox";
            // An existing layer with this name is reused; otherwise a new one is added.
            int layerIndex = EnsureLayer(doc, layerName, System.Drawing.Color.Orange); // 用橙色作为显眼色

            // 3. 创建 6 个裁切面 (Clipping Planes)
            double thickness = box.X.Length * 0.001; // 裁切板极薄

            Plane boxPlane = box.Plane;
            // 计算核心尺寸区间
            var intervalX = box.X;
            var intervalY = box.Y;
            var intervalZ = box.Z;

            // 理论上，使用这2个点来构造6个平面，并且和XYZ轴平行。没有其他依赖（重心，方向，尺寸，BoundingBox等）
            Point3d minPoint = boxPlane.PointAt(intervalX.Min, intervalY.Min, intervalZ.Min);
            // minPoint and maxPoint are opposite corners in box-plane coordinates, and each face
            // plane passes through one of them.
            Point3d maxPoint = boxPlane.PointAt(intervalX.Max, intervalY.Max, intervalZ.Max);


            // Planes at the min corner use the positive box axes as normals and planes at the max
            // corner use the negated axes, so all six normals point into the box.
            Plane[] plane = new Plane[]
            {
                new Plane(minPoint, boxPlane.XAxis),// Left
                new Plane(maxPoint,-boxPlane.XAxis),// Right
                new Plane(minPoint, boxPlane.YAxis),// Front
                new Plane(maxPoint,-boxPlane.YAxis),// Back
                new Plane(minPoint, boxPlane.ZAxis),// Bottom
                new Plane(maxPoint,-boxPlane.ZAxis),// Top
            };

            // 本实体仅当前激活视口启用（锁定）
            var activeViewportLocks = new List<Guid> { doc.Views.ActiveView.ActiveViewportID };


            // 3. 应用 Viewport 序列化
            foreach (var p in plane)
            {
                // Each clipping plane acts only in the listed active viewport. Its drawn rectangle
                // is thickness by thickness, which is 0.1% of the box X length, for example 5 for
                // a 5000-long box.
                Guid id = doc.Objects.AddClippingPlane(p, thickness, thickness, activeViewportLocks);
                if (id != Guid.Empty)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        // Each clipper moves to the section layer and is named and set Hidden;
                        // CommitChanges writes the edited attributes back to the document.
                        obj.Attributes.LayerIndex = layerIndex;
                        // 隐藏：不在屏幕上显示，不可选
                        obj.Attributes.Name = "Hidden_Clipper";
                        obj.Attributes.Mode = ObjectMode.Hidden;
                        obj.CommitChanges();
                    }
                    // Only clippers that were added successfully are recorded, so the linked list
                    // can hold fewer than six ids.
                    createdIds.Add(id);
                    // 新创建的裁切面 ID，同步追加到 6 个 Clipper ID 列表中用于之后的框架绑定
                    clipperIds.Add(id); // 仅收集 6 个 Clipper ID
                }
            }

            // 4. 创建视觉框线 (Curves)
            // 您可以通过修改下面的颜色和样式来定制外观
            var curves = box.ToBrep().GetWireframe(-1);

            // 创建专门用于 Curve 的属性，显式设置颜色以覆盖 Layer (如果需要独立颜色)
            var curveAttr = new ObjectAttributes();
            // All frame edges share these attributes: the section layer, the name SectionBox_Frame
            // that the monitor matches on, and orange taken from the object itself.
            curveAttr.LayerIndex = layerIndex;
            curveAttr.Name = "SectionBox_Frame";
            curveAttr.ObjectColor = System.Drawing.Color.Orange; // 强制橙色
            curveAttr.ColorSource = ObjectColorSource.ColorFromObject;

            // 内建依附链接并持久化扩散至 UserDictionary
            if (clipperIds.Count > 0)
            {
                // Because the attributes are shared, every frame edge carries the full clipper id
                // list under the key the monitor reads on deletion.
                curveAttr.UserDictionary.Set("LinkedClippers", clipperIds.ToArray());
            }

            foreach (var crv in curves)
            {
                var id = doc.Objects.AddCurve(crv, curveAttr);
                if (id != Guid.Empty) createdIds.Add(id);
            }

            // 5. 分组 (可选) - 方便用户操作
            if (createdIds.Count > 0)
            {
                // The tick count makes the group name differ between runs.
                int groupIndex = doc.Groups.Add("SectionGroup_" + DateTime.Now.Ticks.ToString());
                if (groupIndex >= 0)
                {
                    doc.Groups.AddToGroup(groupIndex, createdIds);
                }
            }

            doc.Views.Redraw();

            // 提示
            RhinoApp.WriteLine("Section Box 已生成。支持任意缩放、移动、旋转。");

            return Rhino.Commands.Result.Success;
        }

        // 辅助：确保 Layer 存在
        private int EnsureLayer(RhinoDoc doc, string name, System.Drawing.Color color)
        {
            // FindByFullPath returns -1 when the layer is absent; the name is looked up as a
            // top-level path.
            int index = doc.Layers.FindByFullPath(name, -1);
            if (index >= 0) return index;

            var lay = new Rhino.DocObjects.Layer { Name = name, Color = color };
            return doc.Layers.Add(lay);
        }
    }

    /// <summary>
    /// 核心事件监听器类：跨命令持久化监听与精确响应
    /// </summary>
    public static class SectionBoxDependencyMonitor
    {
        /// <summary>
        /// Guards against subscribing the document events more than once.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Holds clipper ids queued by frame deletions until OnRhinoIdle deletes them; a set, so
        /// edges that share one list queue each id only once.
        /// </summary>
        private static readonly HashSet<Guid> _pendingDeletions = new HashSet<Guid>();

        // 引入变更状态池，精准屏蔽由框选 Grip 触发的物理变换重绘事件
        // 只拦截 Transform 事件，放行正常的手动删除 Frame 事件
        private static readonly HashSet<Guid> _objectsBeingReplaced = new HashSet<Guid>();

        public static void Initialize()
        {
            if (_initialized) return;

            // 监听框架被替换（放样、Morph 或变换）
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            // 监听框架被物理删除
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            _initialized = true;
        }

        // 接管变更状态池
        private static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            // A replaced object whose old attributes carry LinkedClippers is remembered by id, so
            // the next delete event for that id is skipped once and the id is dropped.
            if (e.OldRhinoObject.Attributes.UserDictionary.ContainsKey("LinkedClippers"))
                _objectsBeingReplaced.Add(e.ObjectId);
        }

        private static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Only curves are handled, so deleting a clipper directly does nothing here.
            if (e.TheObject.ObjectType != ObjectType.Curve) return;

            // 如果是变更流程（如 MorphBox/ScaleNU）中触发的旧实体删除，请跳过
            if (_objectsBeingReplaced.Contains(e.TheObject.Id))
            {
                _objectsBeingReplaced.Remove(e.TheObject.Id);
                return;
            }

            // The name must match exactly, using an ordinal comparison.
            if (string.Compare(e.TheObject.Name, "SectionBox_Frame", StringComparison.Ordinal) != 0) return;

            var dict = e.TheObject.Attributes.UserDictionary;
            if (dict is null || !dict.ContainsKey("LinkedClippers")) return;

            // Only a Guid array stored under the key is acted on.
            if (dict["LinkedClippers"] is Guid[] clipperIds)
            {
                foreach (var id in clipperIds)
                {
                    _pendingDeletions.Add(id);
                }

                // 挂载空闲事件确保安全批量删除
                RhinoApp.Idle -= OnRhinoIdle;
                // Removing the handler before adding it keeps a single subscription however many
                // edges are deleted together.
                RhinoApp.Idle += OnRhinoIdle;
            }
        }

        private static void OnRhinoIdle(object sender, EventArgs e)
        {
            // The handler unsubscribes first so it runs once per batch; if there is no active
            // document, the queued ids wait for the next batch.
            RhinoApp.Idle -= OnRhinoIdle;
            if (_pendingDeletions.Count == 0) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Ids that are no longer found in the document are skipped.
            foreach (var id in _pendingDeletions)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null)
                {
                    // The clippers were made hidden on creation, so they are normally switched
                    // back to Normal and committed here before being deleted.
                    if (obj.IsLocked || obj.IsHidden)
                    {
                        obj.Attributes.Mode = ObjectMode.Normal;
                        obj.CommitChanges();
                    }
                    doc.Objects.Delete(obj, true);
                }
            }

            // The queue is emptied only after the whole batch has been processed.
            _pendingDeletions.Clear();
        }

    }


}
