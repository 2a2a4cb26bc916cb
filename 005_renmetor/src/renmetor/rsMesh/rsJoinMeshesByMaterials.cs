/*
 * Joins every normal, unlocked, visible mesh object in the document into one mesh per material,
 * with no user selection. Objects are grouped by their render material's hash when they have a
 * render material, and by material index otherwise. In each group the meshes are duplicated, and
 * invalid ones go through TryRepairMesh; any that stay invalid are skipped. The rest are appended
 * together and added with the first object's attributes and material. The originals that went into
 * the new mesh are deleted only after it was added. A summary line reports the number of groups
 * joined and meshes repaired.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace RenmeTor.rsMesh
{
    public class rsJoinMeshesByMaterials : Command
    {
        //为本指令创建Help说明
        protected override void OnHelp()
        {
            string url = "https://www.terrainhelp.example/detail/88";
            OpenUrl(url);
        }

        //打开一个url
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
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
        public rsJoinMeshesByMaterials()
        {
            Instance = this;
        }

        public static rsJoinMeshesByMaterials Instance { get; private set; }

        public override string EnglishName => "rsJoinMeshesByMaterials";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            //========== 第一步：挑选网格物件 ==========
            var es = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                ObjectTypeFilter= Rhino.DocObjects.ObjectType.Mesh
            };
            // The enumeration covers the whole document, not just the current selection.
            var meshObjs = doc.Objects.GetObjectList(es).Cast<RhinoObject>();

            // 按材质 hash 分组
            var groupedByMat = meshObjs.GroupBy(c =>
            {
                // Objects with the same render-material hash share a group. Without a render
                // material, the key is the material index itself, because an int's hash code is
                // its value. The two kinds of key share one number space.
                var mat = c.GetMaterial(true);
                // 如果你用的是Rhino7有RenderMaterial,可以用RenderHash区分更精细的参数
                return (mat.RenderMaterial != null) ? (int)mat.RenderMaterial.RenderHash : mat.Index.GetHashCode();
            });

            // 强制重绘一下，避免显示问题
            doc.Views.Redraw();

            int count = 0;
            int repairedCount = 0; // 记录修复的数量

            //========== 第二步：对每个材质组进行 Join ==========
            foreach (var group in groupedByMat)
            {
                var firstObj = group.First();
                // Every merged mesh takes the layer and other attributes of the first object in
                // its group.
                var originalAttrs = firstObj.Attributes.Duplicate();
                var combinedMesh = new Mesh();
                var objsToDelete = new List<Guid>();

                foreach (var rhObj in group)
                {
                    // Only the duplicate is repaired and appended; the document object stays as it
                    // is until the delete step.
                    var m = rhObj.Geometry.Duplicate() as Mesh;
                    if (m == null) continue;

                    // --- 核心修改 1：尝试修复损坏的网格 ---
                    if (!m.IsValid)
                    {
                        // The repair changes the duplicate in place, so the repaired geometry is
                        // what gets appended.
                        if (TryRepairMesh(m))
                        {
                            repairedCount++;
                        }
                        else
                        {
                            // 如果修不好，输出详细错误并跳过这个物件
                            RhinoApp.WriteLine($"错误: 发现无法修复的损坏网格 (ID: {rhObj.Id})，已跳过。");
                            continue;
                        }
                    }

                    // 再次确认有效性（修复后）
                    if (m.IsValid)
                    {
                        // Only objects whose geometry went into the combined mesh are queued for
                        // deletion, so skipped objects stay in the document.
                        combinedMesh.Append(m);
                        objsToDelete.Add(rhObj.Id);
                    }
                }

                // --- 核心修改 2：加固的添加逻辑 ---
                if (combinedMesh.IsValid && combinedMesh.Vertices.Count > 0)
                {
                    // Compact 是为了避免索引冲突，建议保留
                    combinedMesh.Compact();

                    // A group of one object is also re-added and its original deleted, so every
                    // group that has valid geometry gets a new object ID.
                    Guid newId = doc.Objects.AddMesh(combinedMesh, originalAttrs);

                    // 只有当添加成功后，才修改材质并删除旧物件
                    if (newId != Guid.Empty)
                    {
                        // The material is read from the first object again and applied to the new
                        // object directly.
                        var mat = firstObj.GetMaterial(true);
                        if (mat.RenderMaterial != null)
                        {
                            var newObj = doc.Objects.FindId(newId);
                            newObj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                            newObj.CommitChanges();

                            // 使用 ModifyRenderMaterial 更加稳健，它会自动处理材质表的索引关联
                            doc.Objects.ModifyRenderMaterial(newId, mat.RenderMaterial);
                        }

                        // Deletion happens only when the add returned a real ID, so a failed add
                        // leaves all the originals in place.
                        foreach (var oid in objsToDelete)
                        {
                            doc.Objects.Delete(oid, true);
                        }
                        count++;
                    }
                }
            }

            doc.Views.Redraw();

            RhinoApp.WriteLine($"合并完成。共处理 {count} 组，修复 {repairedCount} 个坏网格。");

            return Result.Success;
        }

        // --- 辅助方法：尝试修复网格 ---
        private bool TryRepairMesh(Mesh m)
        {
            // Repairs the mesh in place, cheapest steps first, and stops checking further only
            // once the mesh is valid. It returns the final validity. A mesh that was already valid
            // returns true untouched.
            if (m == null) return false;
            if (m.IsValid) return true;

            // 1. 合并重合顶点 (最常见的导致无效的原因)
            m.Vertices.CombineIdentical(true, true);

            // 2. 移除零面积面 (退化面)
            int removedFaces = 0;
            // The ref argument receives the number of faces removed.
            m.Faces.RemoveZeroAreaFaces(ref removedFaces);

            // 3. 压缩索引
            m.Compact();

            // 再次检查有效性
            if (!m.IsValid)
            {
                // 4. 尝试强制重新计算法线
                m.Normals.ComputeNormals();
                m.FaceNormals.ComputeFaceNormals();
            }

            // 最后再检查一次，如果还无效，尝试进一步的“清理”（可选）
            if (!m.IsValid)
            {
                // 尝试移除无用的孤立顶点
                m.Faces.CullDegenerateFaces();
                m.Vertices.CullUnused();
            }

            return m.IsValid;
        }
    }
}
