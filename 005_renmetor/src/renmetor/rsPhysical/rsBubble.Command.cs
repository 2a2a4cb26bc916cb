/*
 * Runs an interactive Rhino command that turns a picked mesh or Brep into a spring-particle mesh
 * and relaxes it in place. A Brep is first meshed at a user-given edge length. The mesh is then
 * duplicated, its naked-edge vertices are handed to PhysicsSolver as fixed points, and a stiffness
 * is asked for. The solver is stepped 1000 times, and on every tenth step its particle positions
 * are written back into the mesh, which replaces the picked object in the document. The last
 * precision and stiffness are kept in static fields and offered as defaults on the next run.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Collections.Generic;
using Rhino.Geometry.Collections;
using System.Linq;
using System.Globalization;

namespace RenmeTor.rsPhysical
{
    
    public partial class rsBubble : Command
    {

        // 添加处理帮助的重写方法
        protected override void OnHelp()
        {
            // 定义帮助文档的URL
            string helpUrl = "https://help.example/detail/43";

            // 打开默认浏览器显示帮助文档
            OpenUrl(helpUrl);
        }

        // 打开URL的辅助方法
        private void OpenUrl(string url)
        {
            // Starting the URL with UseShellExecute lets the operating system choose the handler,
            // such as the default browser. Any exception is caught and printed on the command line
            // instead of ending the command.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }




        /// <summary>
        /// The constructor stores the object in the static Instance property, so other code can
        /// reach the command object.
        /// </summary>
        public rsBubble()
        {
            Instance = this;
        }

        public static rsBubble Instance { get; private set; }

        public override string EnglishName => "rsBubble";

        /// <summary>
        /// The precision is stored in meters and converted to and from model units with unitScale,
        /// so the default follows a change of document units. lastStiffness is stored exactly as
        /// entered.
        /// </summary>
        public static double lastMeshPrecision = 1.0;
        public static double lastStiffness = 50.0;


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double modelTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double modelAngleTol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;

            double unitScale;
            // unitScale is the number of model units in one meter, e.g. 1000 for millimeters. Any
            // unit not listed here falls back to 1, which treats the model as meters.
            switch (RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                case UnitSystem.Meters:
                    unitScale = 1;
                    break;
                case UnitSystem.Centimeters:
                    unitScale = 100;
                    break;
                case UnitSystem.Millimeters:
                    unitScale = 1000;
                    break;
                case UnitSystem.Feet:
                    unitScale = 3.28084;
                    break;
                case UnitSystem.Inches:
                    unitScale = 39.3701;
                    break;
                case UnitSystem.Yards:
                    unitScale = 1.09361;
                    break;
                default:
                    unitScale = 1;
                    break;
            }

            // 使用固定的华夏 (zh-CN) 或英文 (en-US) 文化信息
            CultureInfo culture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);

            // 固定判断：如果是中文区域，就输出中文；否则输出英文
            string prompt;
            string prompt_1;
            // LanguageIdentifier is turned into a CultureInfo. Only the two-letter code zh selects
            // the Chinese prompts; every other language gets English.
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                prompt = "请选取要起泡泡的基础面/网格";
                prompt_1 = "弹力大小（0-10000）";
            }
            else
            {
                prompt = "Please select the surface/mesh to do bubble";
                prompt_1 = "Stiffness（0-100.0）";
            }

            Mesh sourceMesh = null;
            Brep sourceBrep = null;

            // 1. 获取基础对象
            var goBase = new GetObject();
            goBase.SetCommandPrompt(prompt);
            // Only meshes and Breps can be picked. Cancelling, or any other non-success result,
            // ends the command with that same result.
            goBase.GeometryFilter = ObjectType.Mesh | ObjectType.Brep;
            goBase.Get();

            if (goBase.CommandResult() != Result.Success)
            {
                return goBase.CommandResult();
            }

            // 从 ObjRef 转换
            var objref = goBase.Object(0);
            // Both conversions are tried. When the object yields a Brep, it is meshed below, and
            // that mesh replaces any mesh taken here.
            if (objref != null)
            {
                // ObjRef::Brep 返回 Brep（如果对象是或包含 brep/surface）
                var brep = objref.Brep();
                if (brep != null)
                {
                    sourceBrep = brep;
                }

                // ObjRef::Mesh 返回 Mesh（如果对象是或包含 mesh）
                var mesh = objref.Mesh();
                if (mesh != null)
                {
                    sourceMesh = mesh;
                }
            }

            if (sourceBrep != null)
            {
                // 是 Brep，要求用户输入网格化精度
                double defaultPrecision = lastMeshPrecision * unitScale;
                string precisionPrompt = culture.TwoLetterISOLanguageName == "zh" ? "请输入用于 Brep->Mesh 的精度参考值（建议与模型公差相近）" : "Enter mesh precision for Brep->Mesh (recommended near model tolerance)";
                var gnPrec = new GetNumber();
                gnPrec.SetCommandPrompt(precisionPrompt);
                gnPrec.SetDefaultNumber(defaultPrecision);
                // The value must be strictly greater than 1e-12, so a zero or negative edge length
                // never reaches MeshingParameters.
                gnPrec.SetLowerLimit(1e-12, true);
                // Cancel returns Cancel, while any other non-success result returns Failure.
                if (gnPrec.Get() == GetResult.Cancel)
                    return Result.Cancel;
                if (gnPrec.CommandResult() != Result.Success)
                    return Result.Failure;
                double precVal = gnPrec.Number() ;
                lastMeshPrecision = precVal / unitScale;

                var meshingParams = new MeshingParameters
                {
                    SimplePlanes = false,
                    // 将用户输入的 precision 作为 MaximumEdgeLength（单位： doc 实际单位）
                    MaximumEdgeLength = precVal
                };
                // All face meshes are joined into one mesh, so a multi-face Brep keeps every face.
                var brepMeshes = Mesh.CreateFromBrep(sourceBrep, meshingParams);
                if (brepMeshes == null || brepMeshes.Length == 0)
                    return Result.Failure;
                sourceMesh = new Mesh();
                sourceMesh.Append(brepMeshes);
            }



            // 3. 复制网格并计算法向量
            Mesh targetMesh = sourceMesh.DuplicateMesh();
            targetMesh.Normals.ComputeNormals(); // 必须：用于判断外向方向
            targetMesh.Normals.UnitizeNormals(); // 可选：归一化
            targetMesh.VertexColors.Clear(); // 清除颜色（因为要参考法线构建内部）
            // Compact runs before the naked-edge status is read, so the vertex indices collected
            // next match the indices the solver and the later writes use.
            targetMesh.Compact();

            List<int> anchorIndices = new List<int>();
            List<int> dragIndices = new List<int>();

            // GetNakedEdgePointStatus gives one flag per vertex. Vertices on an open boundary go
            // into dragIndices, which the solver receives as its fixed points; the rest go into
            // anchorIndices.
            var nakedStatus = targetMesh.GetNakedEdgePointStatus();
            for (int i = 0; i < targetMesh.Vertices.Count; i++)
            {
                if (nakedStatus[i])
                    dragIndices.Add(i);
                else
                    anchorIndices.Add(i);
            }

            // === 锚点逻辑调整 ===
            if (dragIndices.Count == 0)
            {
                // 如果是闭合球体，没有边界。
                // 我们必须指定一个点作为锚点防止刚体位移
                dragIndices.Add(0);
            }

            // === 询问 K 值 ===
            double currentK = lastStiffness;

            // The stiffness prompt accepts 0 to 10000 inclusive. Any result other than a number,
            // including cancel, ends the command with Failure.
            using (var gnK = new GetNumber())
            {
                gnK.SetCommandPrompt(prompt_1); // 例如：弹力系数 (0-1000)
                gnK.SetDefaultNumber(currentK);
                gnK.SetLowerLimit(0.0, false);
                gnK.SetUpperLimit(10000.0, false);
                gnK.Get();
                if (gnK.Result() != GetResult.Number) return Result.Failure;
                currentK = gnK.Number();
            }










            // 2. 保存临时状态
            lastStiffness = currentK;



            // 5. 初始化并迭代
            var solver = new PhysicsSolver();

            // Passing true gives every spring a rest length of zero. Each edge therefore pulls its
            // ends together against the solver's constant +Z acceleration, while the fixed
            // boundary vertices stay where they are.
            solver.InitializeFromMesh(targetMesh, dragIndices, currentK, true);

            // 动画循环
            int steps = 1000;
            RhinoApp.WriteLine("开始计算...");

            for (int k = 0; k < steps; k++)
            {
                solver.Step();
                // Refreshing at k = 0, 10, ..., 990 gives 100 redraws. Each one copies the
                // particle positions into targetMesh and swaps it in for the picked object, so a
                // picked Brep ends up replaced by a mesh.
                if (k % 10 == 0) // 每10帧刷新一次
                {
                    solver.UpdateMesh(targetMesh);
                    doc.Objects.Replace(goBase.Object(0).ObjectId, targetMesh);
                    doc.Views.Redraw();
                    // RhinoApp.Wait lets Rhino process pending messages between refreshes, so the
                    // viewport updates while the loop runs.
                    RhinoApp.Wait(); // 保持Rhino响应
                }
            }

            RhinoApp.WriteLine("找形完成");
            return Result.Success;
        }
    }
}
