/*
 * Runs the interactive circle-packing command. It asks for a mesh, at least two seed points and a
 * radius range, then drives the solver for a fixed number of steps while a display conduit
 * animates the result. The solver and the conduit share one node list, so the conduit is enabled
 * before stepping starts. It is disabled before the final circles are baked as curves in one undo
 * record. The radius range is remembered between runs in metres and converted to model units each
 * time.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using CirclePackingPlugin;
using System.Diagnostics;

namespace CirclePackingPlugin
{
    public class CommandrsCirclePacking : Rhino.Commands.Command
    {
        public CommandrsCirclePacking()
        {
        }

        public override string EnglishName => "rsCirclePacking";

        // 静态变量：用来记住上次输入的半径 (单位：米)
        // 第一次运行默认是 1m 和 3m
        public static double lastMinR = 1.0;
        public static double lastMaxR = 3.0;

        #region UI & Start
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/44";
            OpenUrl(url);
        }
        /// <summary>
        /// The address goes to the operating-system shell; any failure is caught and printed to the
        /// command line, so the command itself does not fail.
        /// </summary>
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


        #endregion

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 获取当前 Rhino 文档的单位与米 (假设算法采用米制)
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            // 1. 选择目标网格
            string promptMeshSelect;
            string promptPointSelect;
            string promptMinR;
            string promptMaxR;


            // The UI language setting is a locale identifier and only its two-letter code is
            // compared, so every Chinese variant gets the Chinese prompts.
            string selectedLangCode = new System.Globalization.CultureInfo(
            Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName;

            if (selectedLangCode == "zh")
            {
                promptMeshSelect = "选择目标网格";
                promptPointSelect= "选择点";
                promptMinR = "最小半径";
                promptMaxR = "最大半径";

            }
            else // 默认回退到英文
            {
                promptMeshSelect = "Please select target mesh for circlepacking";
                promptPointSelect = "Select points";
                promptMinR = "MinRadius";
                promptMaxR = "MaxRadius";
            }




            var goMesh = new GetObject();
            goMesh.SetCommandPrompt(promptMeshSelect);
            goMesh.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            goMesh.Get();
            if (goMesh.CommandResult() != Rhino.Commands.Result.Success) return goMesh.CommandResult();

            Mesh targetMesh = goMesh.Object(0).Mesh();

            // 2. 选择点
            var goPoints = new GetObject();
            goPoints.SetCommandPrompt(promptPointSelect);
            goPoints.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
            // At least two points and no upper limit (0 means unlimited); each selected point
            // becomes one circle.
            goPoints.GetMultiple(2, 0);
            if (goPoints.CommandResult() != Rhino.Commands.Result.Success) return goPoints.CommandResult();

            List<Point3d> startPts = new List<Point3d>();
            for (int i = 0; i < goPoints.ObjectCount; i++) startPts.Add(goPoints.Object(i).Point().Location);

            // 3. 输入半径
            double miniR = lastMinR * scale; // 记住上次
            // In a millimetre model the scale is 1000, so a stored 1.0 m is offered as 1000; the
            // typed value is divided by the same factor below, so the stored value stays in
            // metres.
            double maxR = lastMaxR * scale;  // 记住上次

            // 注意：输入时将默认值设为上次的值
            Result rcMin = RhinoGet.GetNumber(promptMinR, false, ref miniR);
            if (rcMin != Result.Success) return rcMin;
            Result rcMax = RhinoGet.GetNumber(promptMaxR, false, ref maxR);
            if (rcMax != Result.Success) return rcMax;

            // 用户确认后，更新记忆变量
            lastMinR = miniR / scale;
            lastMaxR = maxR  / scale;

            // 4. 初始化求解器
            MeshCirclePackingSolver solver = new MeshCirclePackingSolver();
            solver.Initialize(targetMesh, startPts, miniR, maxR);

            // 5. 实时动画 (DisplayConduit)
            CirclePackingConduit conduit = new CirclePackingConduit(solver);
            conduit.Enabled = true;

            int iterations = 1500;
            // Each pass applies one round of repulsion and reprojection; 1500 passes with a redraw
            // on every fifth (k = 0, 5, ..., 1495) give 300 redraws.
            for (int k = 0; k < iterations; k++)
            {
                RhinoApp.Wait(); // 处理界面消息

                solver.Step();

                // 每 5 步重绘一次
                if (k % 5 == 0) doc.Views.Redraw();
            }

            // Turned off first so the temporary overlay is not drawn on top of the baked curves.
            conduit.Enabled = false;

            // Grouping the additions lets a single Undo remove every baked circle.
            uint undoRecord = doc.BeginUndoRecord("Bake Circle Packing");
            foreach (var crv in solver.GetCurves()) doc.Objects.AddCurve(crv);
            doc.EndUndoRecord(undoRecord);
            doc.Views.Redraw();
            RhinoApp.WriteLine("Circle Packing Finished");
            return Result.Success;
        }
    }
}
