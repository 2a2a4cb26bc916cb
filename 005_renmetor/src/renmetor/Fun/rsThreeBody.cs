/*
 * Rhino command that runs a randomly started three-body animation and then draws each body's path.
 * A first run asks for a duration and a step count, places three spheres and starts RunSimulation
 * on a background task; running it again while active only cancels that task. Each step
 * SimulateThreeBodyMotion turns positions, velocities and masses into new velocities, the
 * positions move by them, and through calls on the UI thread each sphere moves and a small circle
 * marks its spot. _currentSimulation holds the state these methods share, while _isRunning and the
 * token source carry the stop request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor.Fun
{
    public class rsThreeBody : Rhino.Commands.Command
    {
        /// <summary>
        /// Opens the help page with the system's default handler.
        /// </summary>
        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/96";
            OpenUrl(url);
        }
        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system pick the program for the address; a
                // failure is caught and reported on the command line instead of thrown.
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
        public rsThreeBody()
        {
            Instance = this;
        }

        public static rsThreeBody Instance { get; private set; }

        public override string EnglishName => "rsThreeBody";

        /// <summary>
        /// Holds the latest run and is kept after it ends, so the next run can delete its spheres.
        /// </summary>
        private SimulationState _currentSimulation;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so it holds for the whole session; RunSimulation's finally block clears it once
        /// the task ends or is cancelled.
        /// </summary>
        private static bool _isRunning = false;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A second run while a simulation is active acts as a stop switch and asks for no
            // input.
            if (_isRunning && _cancellationTokenSource != null)
            {
                RhinoApp.WriteLine("检测到正在进行的模拟，正在停止...");
                _cancellationTokenSource.Cancel();
                return Result.Success;
            }
            // 获取用户输入
            double duration;
            using (var inputDuration = new GetNumber())
            {
                inputDuration.SetCommandPrompt("时间(seconds)");
                inputDuration.SetDefaultNumber(100);
                if (inputDuration.Get() != GetResult.Number)
                    return Result.Cancel;
                duration = inputDuration.Number();
            }

            int stepCount;
            using (var inputSteps = new GetNumber())
            {
                inputSteps.SetCommandPrompt("模拟步数");
                inputSteps.SetDefaultNumber(1000);
                if (inputSteps.Get() != GetResult.Number)
                    return Result.Cancel;
                // Truncated to an integer; with 0 or fewer steps the loop in RunSimulation never
                // runs and DrawFinalPaths finds no points.
                stepCount = (int)inputSteps.Number();
            }

            // 初始化模拟
            InitializeSimulation(duration, stepCount);
            _cancellationTokenSource = new CancellationTokenSource();
            _isRunning = true;
            RhinoApp.WriteLine("三体模拟开始。再次执行此命令可停止模拟。");

            // 执行模拟
            Task.Run(() => RunSimulation(_cancellationTokenSource.Token));
            return Result.Success;
        }

        private void InitializeSimulation(double duration, int steps)
        {
            // Position and velocity components fall in [0, 50) and masses in [10, 510), so every
            // body starts moving in the positive direction on all axes.
            Random random = new Random();
            Point3d[] positions = new Point3d[3];
            Vector3d[] speeds = new Vector3d[3];
            double[] masses = new double[3];

            // 随机初始化质量、初始位置和速度
            for (int i = 0; i < 3; i++)
            {
                positions[i] = new Point3d(random.NextDouble() * 50, random.NextDouble() * 50, random.NextDouble() * 50);
                speeds[i] = new Vector3d(random.NextDouble() * 50, random.NextDouble() * 50, random.NextDouble() * 50);
                masses[i] = random.NextDouble() * 500 + 10;
            }

            // Spheres of the previous run are deleted before the state is replaced, because
            // afterwards their ids are no longer known.
            ClearPreviousSimulation(RhinoDoc.ActiveDoc);
            _currentSimulation = new SimulationState
            {
                Positions = positions,
                Speeds = speeds,
                Masses = masses,
                CurrentStep = 0,
                TotalSteps = steps,
                Duration = duration
            };

            CreateBodies(RhinoDoc.ActiveDoc);
        }

        private void CreateBodies(RhinoDoc doc)
        {
            // Runs on the new state, whose id list is still empty, so nothing is deleted here.
            ClearPreviousSimulation(doc);

            for (int i = 0; i < 3; i++)
            {
                // Radius 10; ids are added in body order so index i in BodyGuids and in Positions
                // is the same body.
                Sphere sphere = new Sphere(_currentSimulation.Positions[i], 10);
                Guid id = doc.Objects.AddSphere(sphere);
                _currentSimulation.BodyGuids.Add(id);
            }

            doc.Views.Redraw();
        }

        private async Task RunSimulation(CancellationToken token)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            List<Point3d> ptlist = new List<Point3d>();
            try
            {
                // One pass per step: new velocities first, then each position moves by its new
                // velocity, so a step acts as a time step of 1.
                while (_currentSimulation.CurrentStep < _currentSimulation.TotalSteps)
                {
                    token.ThrowIfCancellationRequested();

                    // Velocities come from all positions before any body moves, so the three
                    // updates use the same snapshot.
                    var nextSpeeds = SimulateThreeBodyMotion(_currentSimulation.Positions, _currentSimulation.Speeds, _currentSimulation.Masses);
                    _currentSimulation.Speeds = nextSpeeds.ToArray();

                    for (int i = 0; i < 3; i++)
                    {
                        // Point3d is a struct, so o is a copy that must be written back. The
                        // UI-thread action captures this pass's o and bodyStep, which are fresh
                        // variables each pass, so a queued action still uses its own step's
                        // values.
                        var o = _currentSimulation.Positions[i];
                        var translationVector = nextSpeeds[i];
                        o.Transform(Transform.Translation(translationVector));
                        _currentSimulation.Positions[i] = o;
                        var bodyGuid = _currentSimulation.BodyGuids[i];
                        var bodyStep = nextSpeeds[i];
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            var obj = doc.Objects.Find(bodyGuid);

                            if (obj != null)
                            {
                                // The sphere moves by the same vector as the tracked position,
                                // keeping the object and the state in step.
                                obj.Geometry.Translate(bodyStep);
                                obj.CommitChanges();
                            }
                            var cir = new Circle(o, 0.1);
                            doc.Objects.AddCircle(cir);
                        }));
                        // Points are stored interleaved as body 0, 1, 2 per step, which
                        // DrawFinalPaths relies on.
                        ptlist.Add(o);
                    }

                    RhinoApp.InvokeOnUiThread(new Action(() => { doc.Views.Redraw(); }));
                    _currentSimulation.CurrentStep++;

                    // Waits so the whole run takes about the requested duration: 100 s over 1000
                    // steps waits 100 ms per step. The token also cuts a wait short when the run
                    // is stopped.
                    await Task.Delay((int)(_currentSimulation.Duration * 1000 / _currentSimulation.TotalSteps), token);
                }
                // 如果不是因为取消而退出循环，则绘制最终路径
                if (!token.IsCancellationRequested)
                {
                    DrawFinalPaths(doc, ptlist);
                }
            }
            catch (OperationCanceledException)
            {
                // 不需要绘制路径，直接退出
                RhinoApp.InvokeOnUiThread(new Action(() => { RhinoApp.WriteLine("模拟已由用户终止。"); }));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("模拟发生错误: " + ex.Message);
            }
            finally
            {
                // Runs on a stop, an error or a normal end alike, so the next run of the command
                // can start a new simulation.
                _isRunning = false;
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }
        private void DrawFinalPaths(RhinoDoc doc, List<Point3d> ptlist)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                List<Point3d> pt1 = new List<Point3d>();
                List<Point3d> pt2 = new List<Point3d>();
                List<Point3d> pt3 = new List<Point3d>();
                if (ptlist.Count < 3) return; // 确保至少有3个点（每个星体一个点）
                // Stride 3 splits the interleaved list back per body, and the bound Count - 2
                // keeps i + 2 in range; 1000 steps give 3000 points and 1000 per body.
                for (int i = 0; i < ptlist.Count - 2; i += 3)
                {
                    pt1.Add(ptlist[i]);    // 第一个星体的点
                    pt2.Add(ptlist[i + 1]);  // 第二个星体的点
                    pt3.Add(ptlist[i + 2]);  // 第三个星体的点
                }
                // A polyline needs at least two points, so a path appears only after two or more
                // steps.
                if (pt1.Count > 1)
                {
                    doc.Objects.AddPolyline(new Polyline(pt1));
                }
                if (pt2.Count > 1)
                {
                    doc.Objects.AddPolyline(new Polyline(pt2));
                }
                if (pt3.Count > 1)
                {
                    doc.Objects.AddPolyline(new Polyline(pt3));
                }
                doc.Views.Redraw();
                RhinoApp.WriteLine("模拟完成，路径已生成。");
            }));
        }

        private void ClearPreviousSimulation(RhinoDoc doc)
        {
            if (_currentSimulation != null)
            {
                foreach (Guid guid in _currentSimulation.BodyGuids)
                {
                    // Each sphere of the run is deleted by id without prompting.
                    doc.Objects.Delete(guid, true);
                }
            }
        }

        /// <summary>
        /// Mutable state of one run, shared by the command's methods and the background task.
        /// </summary>
        class SimulationState
        {
            public Point3d[] Positions { get; set; }
            public Vector3d[] Speeds { get; set; }
            public double[] Masses { get; set; }
            public int CurrentStep { get; set; }
            public int TotalSteps { get; set; }
            public double Duration { get; set; }
            public List<Guid> BodyGuids { get; set; } = new List<Guid>();
        }

        /// <summary>
        /// Returns the three new velocities in input order; positions are not changed here.
        /// </summary>
        private List<Vector3d> SimulateThreeBodyMotion(Point3d[] position, Vector3d[] speed, double[] mass)
        {
            // 解析输入参数
            var A = position[0];
            var B = position[1];
            var C = position[2];
            var AS = speed[0];
            var BS = speed[1];
            var CS = speed[2];
            double A1 = mass[0]; // 质量
            double B1 = mass[1];
            double C1 = mass[2];

            // 计算过程
            double K = 1;
            //AB、AC、BC 距离
            double AB = A.DistanceTo(B);
            double AC = A.DistanceTo(C);
            double BC = B.DistanceTo(C);

            // Distances are clamped to 0.001 so coinciding bodies never divide by zero; their pull
            // then becomes very large.
            if (AB < 0.001) AB = 0.001;
            if (AC < 0.001) AC = 0.001;
            if (BC < 0.001) BC = 0.001;

            //A受B和C引力造成的速度的变化量，方向由A指向B，大小为K乘B的质量除以AB的距离
            double AA1 = K * B1 / AB;
            double AA2 = K * C1 / AC;

            double AX = AA1 * (B.X - A.X) / AB + AA2 * (C.X - A.X) / AC;
            double AY = AA1 * (B.Y - A.Y) / AB + AA2 * (C.Y - A.Y) / AC;
            double AZ = AA1 * (B.Z - A.Z) / AB + AA2 * (C.Z - A.Z) / AC;
            var ACa = new Vector3d(AX, AY, AZ);

            var A2 = Vector3d.Add(AS, ACa);

            //B受A和C引力造成的速度的变化量，方向由B指向A，大小为K乘A的质量除以BA的距离
            double BA1 = K * A1 / AB;
            double BA2 = K * C1 / BC;
            double BX = BA1 * (A.X - B.X) / AB + BA2 * (C.X - B.X) / BC;
            double BY = BA1 * (A.Y - B.Y) / AB + BA2 * (C.Y - B.Y) / BC;
            double BZ = BA1 * (A.Z - B.Z) / AB + BA2 * (C.Z - B.Z) / BC;
            var BCa = new Vector3d(BX, BY, BZ);
            var B2 = Vector3d.Add(BS, BCa);
            //C受A和B引力造成的速度的变化量，方向由C指向A，大小为K乘A的质量除以CA的距离
            double CA1 = K * A1 / AC;
            double CA2 = K * B1 / BC;

            double CX = CA1 * (A.X - C.X) / AC + CA2 * (B.X - C.X) / BC;
            double CY = CA1 * (A.Y - C.Y) / AC + CA2 * (B.Y - C.Y) / BC;
            double CZ = CA1 * (A.Z - C.Z) / AC + CA2 * (B.Z - C.Z) / BC;
            var CCa = new Vector3d(CX, CY, CZ);

            var C2 = Vector3d.Add(CS, CCa);
            List<Vector3d> listNp = new List<Vector3d>()
            {
                A2, B2, C2
            };
            return listNp; // 返回速度
        }
    }
}
