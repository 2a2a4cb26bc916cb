/*
 * Runs an interactive Rhino command that relaxes a picked mesh toward a taut membrane held by
 * user-picked points. The mesh is copied and welded, vertices within ten times the model tolerance
 * of the picked points become fixed, and a stiffness is asked for. MinimalSurfaceSolver then puts
 * a spring on every edge with half the original edge length, so free vertices are pulled inward
 * until the fixed ones hold them. The solver runs 500 steps, writing positions into the mesh and
 * replacing the picked object every tenth step and once more at the end. The last stiffness
 * persists in a static field as the next default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Globalization;

namespace RenmeTor.rsPhysical
{
    public class rsMembrane : Command
    {

        // 添加处理帮助的重写方法
        protected override void OnHelp()
        {
            // 定义帮助文档的URL
            string helpUrl = "https://help.example/detail/42";

            // 打开默认浏览器显示帮助文档
            OpenUrl(helpUrl);
        }

        // 打开URL的辅助方法
        private void OpenUrl(string url)
        {
            // Shell execution hands the URL to the operating system. Any failure is caught and
            // printed instead of ending the command.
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
        /// These fields are static, so the last entered values are offered as defaults on the next
        /// run in the same process.
        /// </summary>
        public static double lastMeshPrecision = 1.0;
        public static double lastStiffness = 50.0;

        /// <summary>
        /// The constructor records the object in the static Instance property.
        /// </summary>
        public rsMembrane()
        {
            Instance = this;
        }
        public static rsMembrane Instance { get; private set; }
        public override string EnglishName => "rsMembrane";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double modelTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double modelAngleTol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;

            // RhinoMath.UnitScale gives the number of model units per meter, e.g. 1000 for
            // millimeters.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            // 使用固定的华夏 (zh-CN) 或英文 (en-US) 文化信息
            CultureInfo culture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);

            // 固定判断：如果是中文区域，就输出中文；否则输出英文
            string prompt;
            string prompt_1;
            string prompt_2;
            string prompt_3;
            // The two-letter code zh for the application language selects the Chinese prompts; any
            // other language uses English.
            if (culture.TwoLetterISOLanguageName == "zh")
            {
                prompt = "请选取膜结构找形的基础面/网格";
                prompt_1 = "弹力大小（0-1000）";
                prompt_2 = "选择锚固点";
                prompt_3 = "至少需要两个锚固点才能形成膜结构";
            }
            else
            {
                prompt = "Please select the surface/mesh to do membrance";
                prompt_1 = "Stiffness（0-1000）";
                prompt_2 = "Please select archor pts";
                prompt_3 = "At least two archor pts needed to do membrance";
            }

            // 1. 获取基础网格
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            // Only meshes can be picked here, and any non-success result is returned as is.
            go.GeometryFilter = ObjectType.Mesh;
            go.Get();

            if (go.CommandResult() != Result.Success) return go.CommandResult();

            // All work is done on a duplicate of the picked mesh, so the document object changes
            // only through the Replace calls below.
            Mesh mesh = go.Object(0).Mesh().DuplicateMesh();


            // Welding identical vertices while ignoring normals and other data leaves one mesh
            // vertex per location. This lets the springs and the writes back use mesh vertex
            // indices directly.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Normals.ComputeNormals();

            // 2. 获取锚固点 
            List<Point3d> archors = new List<Point3d>();
            using (var goPts = new GetObject())
            {
                goPts.SetCommandPrompt(prompt_2);
                // Preselected objects are ignored. At least two points must be picked, with no
                // upper limit; fewer than two collected points end the command with Failure.
                goPts.DisablePreSelect();
                goPts.GeometryFilter = ObjectType.Point;
                goPts.GetMultiple(2, 0);

                foreach (var objPoints in goPts.Objects())
                {
                    archors.Add(objPoints.Point().Location);
                }
            }

            if (archors.Count < 2) return Result.Failure;

            // 3. 匹配网格顶点
            List<int> anchorIndices = new List<int>();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Point3d vPos = mesh.Vertices[i];
                foreach (var archpt in archors)
                {
                    // A vertex is fixed when it lies closer than 10 times the model tolerance to
                    // any picked point; with a tolerance of 0.001 that means within 0.01. A vertex
                    // near two points is added twice, and the later Contains check still treats it
                    // as one.
                    if (vPos.DistanceTo(archpt) < modelTol * 10)
                    {
                        anchorIndices.Add(i);
                    }
                }
            }

            // 4. 询问刚度值
            double currentK = lastStiffness;

            using (var gnK = new GetNumber())
            {
                gnK.SetCommandPrompt(prompt_1); // 例如：弹力系数 (0-1000)
                gnK.SetDefaultNumber(currentK);
                // Stiffness accepts 0 to 1000 inclusive. Anything but a number returns Failure
                // before the anchor count is checked.
                gnK.SetLowerLimit(0.0, false);
                gnK.SetUpperLimit(1000.0, false);
                gnK.Get();
                if (gnK.Result() != GetResult.Number) return Result.Failure;
                currentK = gnK.Number();
            }
            lastStiffness = currentK;


            // Fewer than two matched vertices means the picked points lie too far from the mesh
            // vertices. The message is printed and the command returns Cancel.
            if (anchorIndices.Count < 2)
            {
                RhinoApp.WriteLine(prompt_3);
                return Result.Cancel;
            }

            // 5. 运行求解器
            var solver = new MinimalSurfaceSolver();
            solver.Initialize(mesh, anchorIndices, currentK);

            // The original ID is kept so that each Replace swaps the same document object.
            Guid originalId = go.Object(0).ObjectId;
            int iterations = 500;

            for (int k = 0; k < iterations; k++)
            {
                // Wait runs on every iteration and again after each redraw, so Rhino stays
                // responsive over all 500 steps.
                Rhino.RhinoApp.Wait();
                solver.Step();
                if (k % 10 == 0)
                {
                    solver.UpdateMeshGeometry(mesh);
                    doc.Objects.Replace(originalId, mesh);
                    doc.Views.Redraw();
                    Rhino.RhinoApp.Wait();
                }
            }

            // The last in-loop write happens at k = 490. This final write puts the state after all
            // 500 steps into the document.
            solver.UpdateMeshGeometry(mesh);
            doc.Objects.Replace(originalId, mesh);
            doc.Views.Redraw();

            RhinoApp.WriteLine("找形完成。");
            return Result.Success;
        }

        /// <summary>
        /// 内部求解器类，包含 Particle 和 Spring 定义
        /// </summary>
        public class MinimalSurfaceSolver
        {
            /// <summary>
            /// A particle keeps its previous position for Verlet integration. Step fills its
            /// acceleration and clears it after each move.
            /// </summary>
            public class Particle
            {
                public Point3d Position;
                public Point3d PreviousPosition;
                public Vector3d Acceleration;
                public bool IsAnchored;

                public Particle(Point3d pos)
                {
                    Position = pos;
                    PreviousPosition = pos;
                    Acceleration = Vector3d.Zero;
                    IsAnchored = false;
                }
            }

            public class Spring
            {
                public int P1, P2;
                public double Stiffness;
                public double RestLength;

                public Spring(int p1, int p2, double k, double restLength)
                {
                    P1 = p1;
                    P2 = p2;
                    Stiffness = k;
                    RestLength = restLength;
                }
            }

            public List<Particle> Particles = new List<Particle>();
            public List<Spring> Springs = new List<Spring>();

            /// <summary>
            /// Drag keeps 95 percent of the implied velocity each step. TimeStep enters as its
            /// square, so forces are scaled by 0.0004.
            /// </summary>
            public double Drag = 0.95;
            public double TimeStep = 0.02;

            public void Initialize(Mesh mesh, List<int> anchorIndices, double stiffness)
            {
                Particles.Clear();
                Springs.Clear();

                // 创建粒子
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    var p = new Particle(mesh.Vertices[i]);
                    // anchorIndices may hold duplicates, but Contains marks each vertex fixed only
                    // once either way.
                    if (anchorIndices.Contains(i)) p.IsAnchored = true;
                    Particles.Add(p);
                }

                // 创建弹簧
                var edges = mesh.TopologyEdges;
                for (int i = 0; i < edges.Count; i++)
                {
                    IndexPair pair = edges.GetTopologyVertices(i);
                    // Each topology edge becomes one spring between the first mesh vertex of each
                    // end. Its rest length is half the original edge, so every edge starts
                    // stretched and pulls inward.
                    int p1 = mesh.TopologyVertices.MeshVertexIndices(pair.I)[0];
                    int p2 = mesh.TopologyVertices.MeshVertexIndices(pair.J)[0];
                    double dist = mesh.Vertices[p1].DistanceTo(mesh.Vertices[p2]);

                    // 静止长度设为原长的0.5倍
                    Springs.Add(new Spring(p1, p2, stiffness, dist * 0.5));
                }
            }

            public void Step()
            {
                foreach (var spring in Springs)
                {
                    var v1 = Particles[spring.P1];
                    var v2 = Particles[spring.P2];

                    var delta = v2.Position - v1.Position;
                    double dist = delta.Length;
                    if (dist < 1.0e-9) continue;

                    // The factor k*(1 - rest/dist) times delta gives a force of magnitude k*(dist
                    // - rest) along the edge. For example, dist 2, rest 1 and k 50 give a factor
                    // of 25 and a pull of 50. When dist falls below rest, the factor turns
                    // negative and pushes the ends apart.
                    double stretch = spring.Stiffness * (1.0f - spring.RestLength / dist);
                    var forceVtr = delta * stretch;

                    if (!v1.IsAnchored) v1.Acceleration += forceVtr;
                    if (!v2.IsAnchored) v2.Acceleration -= forceVtr;
                }

                foreach (var p in Particles)
                {
                    if (p.IsAnchored) continue;
                    // In this damped Verlet step the velocity is the last displacement times Drag.
                    // Fixed particles are skipped and keep their positions.
                    var velocity = (p.Position - p.PreviousPosition) * Drag;
                    var next = p.Position + velocity + p.Acceleration * (TimeStep * TimeStep);
                    p.PreviousPosition = p.Position;
                    p.Position = next;
                    p.Acceleration = Vector3d.Zero;
                }

            }

            public void UpdateMeshGeometry(Mesh mesh)
            {
                // Particle i is written straight to vertex i, which relies on the welding done
                // before Initialize.
                for (int i = 0; i < Particles.Count; i++)
                    mesh.Vertices.SetVertex(i, Particles[i].Position);
                mesh.Normals.ComputeNormals();
                mesh.FaceNormals.ComputeFaceNormals();
                mesh.Compact();
            }





        }
    }



}
