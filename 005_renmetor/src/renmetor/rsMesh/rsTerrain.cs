/*
 * Builds a terrain mesh from contour curves. RunCommand divides each picked curve into points
 * spaced no farther apart than a remembered length, and thins points that lie very close together
 * with Rs_Functions.RemoveClosePoints. When at least three points remain, it passes them to
 * CreateDelaunayMesh and adds the resulting mesh to the document. The spacing is kept in meters in
 * a static field and shown in model units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Input;

namespace RenmeTor.rsMesh
{
    public class rsTerrain : Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.terrain-tools.example/detail/30";
            OpenUrl(url);
        }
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
            catch (Exception e)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + e.Message);
            }
        }

        public rsTerrain()
        {
            Instance = this;
        }

        public static rsTerrain Instance { get; private set; }

        public override string EnglishName => "rsTerrain";
        /// <summary>
        /// Default spacing of 5 meters, stored in meters so it keeps its physical size across unit
        /// systems.
        /// </summary>
        public static double lastDivLength = 5;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double docTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double scaleFactor = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            string prompt, option_changeScale, prompt_fewPoints, prompt_fail;
            CultureInfo Language = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (Language.TwoLetterISOLanguageName == "zh")
            {
                prompt = "选择要等高线";
                option_changeScale = "地形网格精度";
                prompt_fewPoints = "需要至少3个点来生成网格";
                prompt_fail = "网格生成失败";
            }
            else
            {
                prompt = "Please select contour crvs";
                option_changeScale = "Set terrain mesh accuracy";
                prompt_fewPoints = "At least need three points to generate terrain mesh";
                prompt_fail = "Fail to generate terrain mesh";
            }

            // 1. 选择曲线
            if (RhinoGet.GetMultipleObjects(prompt, false, ObjectType.Curve, out ObjRef[] objRefs) != Result.Success || objRefs == null || objRefs.Length == 0)
                return Result.Cancel;

            // 2. 参数输入
            double curveDivideLength = lastDivLength * scaleFactor;
            // A cancelled prompt, or a value of zero or less, ends the command as Cancel.
            if (RhinoGet.GetNumber(option_changeScale, false, ref curveDivideLength) != Result.Success || curveDivideLength <= 0)
                return Result.Cancel;
            // Converted back to meters, for example 5000 entered in a millimeter model stores 5.
            lastDivLength = curveDivideLength / scaleFactor;

            // 3. 提取并处理点
            List<Point3d> rawPoints = new List<Point3d>();
            foreach (var objRef in objRefs)
            {
                var crv = objRef.Curve();
                if (crv == null) continue;

                // 高效计算：利用长度反推分段数
                int divisions = (int)Math.Floor(crv.GetLength() / curveDivideLength) + 1;
                // Floor of length over spacing plus one keeps each segment no longer than the
                // requested spacing; a 23-unit open curve with spacing 5 gives 5 segments of 4.6,
                // and with ends included 6 points.
                double[] parameters = crv.DivideByCount(divisions, true);

                if (parameters != null)
                {
                    foreach (double t in parameters)
                    {
                        rawPoints.Add(crv.PointAt(t));
                    }
                }
            }

            // The threshold is ten times the absolute tolerance, for example 0.01 for a tolerance
            // of 0.001.
            var points = Rs_Functions.Rs_Functions.RemoveClosePoints(rawPoints, docTolerance * 10.0);   //移除过近的点，提高网格生成效率

            if (points.Count < 3)
            {
                RhinoApp.WriteLine(prompt_fewPoints);
                return Result.Failure;
            }

            // 4. 构建 Delaunay Mesh
            Mesh resultMesh = CreateDelaunayMesh(points);

            if (resultMesh == null)
            {
                RhinoApp.WriteLine(prompt_fail);
                return Result.Failure;
            }

            doc.Objects.AddMesh(resultMesh);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Triangulates with no edge constraints and no added vertices, working on the points'
        /// positions in the world XY plane while each point keeps its own Z; the result can be
        /// null, which the caller reports as a failure.
        /// </summary>
        private Mesh CreateDelaunayMesh(List<Point3d> points)
        {
            // 直接生成 Mesh，它更适合后续的颜色填充和工程计算
            var resultMesh = Mesh.CreateFromTessellation(points, null, Plane.WorldXY, false);

            if (resultMesh != null)
            {
                resultMesh.Normals.ComputeNormals();
                // Compact removes unreferenced items and shrinks the mesh arrays after
                // triangulation.
                resultMesh.Compact();
            }

            return resultMesh;
        }
    }
}
