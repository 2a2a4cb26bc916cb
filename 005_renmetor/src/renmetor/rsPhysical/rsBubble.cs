/*
 * Holds the particle-spring model used by rsBubble: each mesh vertex becomes a Particle, each
 * topology edge a Spring, and PhysicsSolver advances them with damped Verlet integration.
 * InitializeFromMesh must run first to build both lists from a mesh. Step then adds a constant Z
 * acceleration and the spring forces to each free particle and moves it. UpdateMesh writes the
 * positions back into a mesh with the same vertex layout. Accelerations are cleared after each
 * move, so forces are rebuilt from scratch on every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry.Collections;
namespace RenmeTor.rsPhysical
{
    public partial class rsBubble
    {
        public class Particle
        {
            public Point3d Position;
            public Point3d PreviousPosition;
            public Vector3d Acceleration;
            public bool IsAnchored;
            public double Mass = 1.0 * SysKernel.GeomoetryScale;

            public Particle(Point3d pos)
            {
                Position = pos;
                PreviousPosition = pos;
                Acceleration = Vector3d.Zero;
            }

            /// <summary>
            /// Velocity is implied by the last two positions. For example, Position z=1,
            /// PreviousPosition z=0, damping 0.01 and no acceleration give a next z of 1 + 0.99 =
            /// 1.99. Anchored particles return before moving.
            /// </summary>
            public void Update(double dt, double damping)
            {
                if (IsAnchored) return;

                // Verlet Integration
                Vector3d velocity = Position - PreviousPosition;
                velocity *= (1.0 - damping);
                Point3d nextPos = Position + velocity + Acceleration * (dt * dt);

                PreviousPosition = Position;
                Position = nextPos;
                Acceleration = Vector3d.Zero;
            }
        }

        public class Spring
        {
            public int P1_Index;
            public int P2_Index;
            public double RestLength;
            public double Stiffness;

            public Spring(int p1, int p2, double restLen, double k)
            {
                P1_Index = p1;
                P2_Index = p2;
                RestLength = restLen;
                Stiffness = k;
            }
        }

        public class PhysicsSolver
        {

            public List<Particle> Particles = new List<Particle>();
            public List<Spring> Springs = new List<Spring>();

            /// <summary>
            /// Gravity is added as a +Z acceleration to every free particle on each step. TimeStep
            /// enters as its square, and Damping removes that fraction of the velocity per step.
            /// </summary>
            public double Gravity = 9.8000 * SysKernel.GeomoetryScale;
            public double TimeStep = 0.005;
            public double Damping = 0.01;

            /// <summary>
            /// // 传入网格、锚点索引、弹簧刚度和是否零静止长度
            /// </summary>
            public void InitializeFromMesh(Mesh mesh, List<int> anchorIndices, double stiffness, bool restLengthZero)
            {
                Particles.Clear();
                Springs.Clear();
                // 创建粒子
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    Particle p = new Particle(mesh.Vertices[i]);
                    int tv = mesh.TopologyVertices.TopologyVertexIndex(i);
                    // A vertex is anchored when any mesh vertex sharing its topology vertex is in
                    // the list, so duplicated vertices at one location are pinned together.
                    if (mesh.TopologyVertices.MeshVertexIndices(tv).Any(anchorIndices.Contains)) p.IsAnchored = true;
                    Particles.Add(p);
                }

                // 创建弹簧
                var edges = mesh.TopologyEdges;
                for (int i = 0; i < edges.Count; i++)
                {
                    // Each topology edge gets one spring joining the first mesh vertex of each of
                    // its two topology vertices. Other duplicates at the same location get no
                    // springs, and UpdateMesh copies positions onto them.
                    IndexPair pair = edges.GetTopologyVertices(i);
                    int idxA = mesh.TopologyVertices.MeshVertexIndices(pair.I)[0];
                    int idxB = mesh.TopologyVertices.MeshVertexIndices(pair.J)[0];

                    // With restLengthZero the rest length is 0, so every spring pulls its ends
                    // together. Otherwise the current edge length is kept as the rest length.
                    double dist = restLengthZero ? 0.0 : Particles[idxA].Position.DistanceTo(Particles[idxB].Position);

                    Springs.Add(new Spring(idxA, idxB, dist, stiffness));
                }
            }

            public void Step()
            {
                foreach (var p in Particles)
                {
                    if (!p.IsAnchored)
                        p.Acceleration += new Vector3d(0, 0, Gravity);
                }

                // 4.2 计算弹簧力
                foreach (var s in Springs)
                {
                    Particle pA = Particles[s.P1_Index];
                    Particle pB = Particles[s.P2_Index];

                    Vector3d delta = pB.Position - pA.Position;
                    double currentLen = delta.Length;
                    // Coincident ends are skipped to avoid dividing by a zero length.
                    if (currentLen == 0) continue;

                    // 泡泡模型：力与伸长量成正比
                    double stretch = currentLen - s.RestLength;

                    // 但在零静止长度下，如果没有外部气压，单纯弹簧会坍缩成点。
                    // 这里的逻辑是：弹簧只负责 保持拓扑连接 和 传递"分布压力"。
                    // 我们假设我们施加的外力（如果有的话）或者内部已经平衡。

                    Vector3d forceVec = (delta / currentLen) * (s.Stiffness * stretch);

                    // The force lies along the edge with magnitude Stiffness * stretch, and no
                    // mass is applied. For example, length 2, rest 0 and stiffness 50 pull A
                    // toward B and B toward A by 100. A fixed end ignores the force, so only the
                    // free end moves.
                    if (!pA.IsAnchored) pA.Acceleration += forceVec;
                    if (!pB.IsAnchored) pB.Acceleration -= forceVec;
                }

                // 4.3 积分
                foreach (var p in Particles)
                {
                    p.Update(TimeStep, Damping);
                }
            }

            public void UpdateMesh(Mesh mesh)
            {
                // Each mesh vertex follows the first mesh vertex of its topology vertex.
                int[] canon = new int[Particles.Count];
                for (int i = 0; i < Particles.Count; i++)
                    canon[i] = mesh.TopologyVertices.MeshVertexIndices(mesh.TopologyVertices.TopologyVertexIndex(i))[0];
                // Each duplicate takes the position of the first particle at its location, because
                // only that particle receives spring forces; this keeps split vertices coincident.
                for (int i = 0; i < Particles.Count; i++)
                    mesh.Vertices.SetVertex(i, Particles[canon[i]].Position);

                // 表面起泡需要重新计算法向量以保持光影平滑
                mesh.FaceNormals.ComputeFaceNormals();
                mesh.Normals.ComputeNormals();
                mesh.Compact();
            }
        }
    }
}
