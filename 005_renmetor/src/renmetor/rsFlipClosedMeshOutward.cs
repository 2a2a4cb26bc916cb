/*
 * Re-orients closed meshes so their normals point outward. Each selected closed mesh is split into
 * disjoint pieces, and each piece is tested by stepping a point off its first vertex along that
 * vertex's normal, then flipped if the point lands inside. The pieces are reassembled into one
 * mesh that replaces the original with the same attributes, while open or invalid meshes are left
 * unchanged. OnHelp opens the command's help page in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Linq;

namespace RenmeTor
{
    public class rsFlipClosedMeshOutward : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.plugin-help.example/detail/87";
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
        public rsFlipClosedMeshOutward()
        { Instance = this; }

        ///<summary>The only instance of this command.</summary>
        public static rsFlipClosedMeshOutward Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "rsFlipClosedMeshOutward"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 获取当前语言设置
            var language = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName;

            // 根据语言设置定义提示信息
            string getOptionPrompt = language == "zh" ? "选择需要统一朝外的网格：" : "Select meshes that needs to be uniformly oriented outwards";


            // 存储用户选择的对象
            List<ObjRef> objRefs = new List<ObjRef>();

            // 创建一个对象获取器，用于选择多个Mesh对象
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(getOptionPrompt);
                go.GeometryFilter = ObjectType.Mesh;
                // A minimum of one and a maximum of zero allow any number of meshes.
                go.GetMultiple(1, 0);
                go.DisablePreSelect();

                // 获取用户输入的结果，检查取消
                if (go.Result() != GetResult.Object)
                {
                    // Cancelling or picking nothing ends the command without changing the
                    // document.
                    return Result.Cancel;
                }

                // 收集所有选中的对象
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    objRefs.Add(go.Object(i));
                }
            }

            // 遍历所有选中的对象，进行翻转处理
            for (int i = 0; i < objRefs.Count; i++)
            {
                // 获取选中的Mesh对象
                Mesh mesh = objRefs[i].Mesh();

                // 检查Mesh是否为空或无效，跳过无效的Mesh
                if (mesh == null || !mesh.IsValid)
                    continue;

                // 获取Mesh的属性信息（如图层、颜色等）
                ObjectAttributes att = objRefs[i].Object().Attributes;

                // 处理闭合的Mesh
                if (mesh.IsClosed)
                {
                    // 将Mesh按不相连的部分分解
                    var joinMesh = mesh.SplitDisjointPieces();
                    // Receives every piece, flipped or not, so the replacement keeps all parts of
                    // the original mesh.
                    var assembledMesh = new Mesh();

                    // 遍历分解后的Mesh部分
                    for (int j = 0; j < joinMesh.Length; j++)
                    {
                        var subMesh = joinMesh[j];
                        // Welding with an angle of π (180°) joins coincident vertices whatever the
                        // crease angle, before the normal at vertex 0 is read.
                        subMesh.Weld(Math.PI);

                        // 获取第一个顶点作为测试点
                        Point3d testPoint = subMesh.Vertices[0];

                        // 获取顶点处的法线方向
                        Vector3d normal = subMesh.Normals[0];
                        // The test point is pushed ten times the model tolerance along the unit
                        // normal, for example 0.01 units when the tolerance is 0.001, so that it
                        // leaves the surface.
                        normal.Unitize();

                        // 将顶点沿法线方向平移一段距离
                        testPoint.Transform(Transform.Translation(normal * doc.ModelAbsoluteTolerance * 10));

                        // 检查顶点是否位于Mesh内部，如果是，则翻转Mesh
                        if (subMesh.IsPointInside(testPoint, doc.ModelAbsoluteTolerance, true))
                        {
                            // A strictly inside test point means the normal at vertex 0 faced
                            // inward, so vertex normals, face normals and face winding are all
                            // reversed.
                            subMesh.Flip(true, true, true);
                        }

                        // 将翻转后的Mesh添加到组合Mesh中
                        assembledMesh.Append(subMesh);
                        // Unweld at 0.05π (9°) splits vertices again where faces meet at more than
                        // 9° and updates normals; it runs on the whole assembled mesh after each
                        // append.
                        assembledMesh.Unweld(Math.PI * 0.05, true);
                    }

                    // 删除原始Mesh
                    doc.Objects.Delete(objRefs[i].ObjectId, true);

                    // 添加翻转后的组合Mesh，并保持原始属性
                    doc.Objects.AddMesh(assembledMesh, att);
                }
            }

            // 成功完成命令
            return Result.Success;
        }
    }
}
