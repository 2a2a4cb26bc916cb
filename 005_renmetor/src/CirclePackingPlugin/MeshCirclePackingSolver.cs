/*
 * Packs circles on a mesh by relaxation. Each seed point becomes a node with a random radius,
 * projected onto the mesh and oriented to the mesh normal there. Each Step pushes overlapping
 * pairs apart, caps and applies the moves, then snaps the nodes back onto the mesh and refreshes
 * their planes. Initialize must run before Step or GetCurves, and the public Nodes list is read
 * directly by the display conduit.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CirclePackingPlugin
{
    public class MeshCirclePackingSolver
    {
        // 引用目标网格 (直接使用用户输入的网格)
        private Mesh _targetMesh;
        public List<CircleNode> Nodes = new List<CircleNode>();
        private Random _rnd = new Random();

        /// <summary>
        /// A class rather than a struct, so writes to MoveVec, Position and Orientation through a
        /// list element change the stored node.
        /// </summary>
        public class CircleNode
        {
            public Point3d Position;
            public double Radius;
            /// <summary>
            /// Accumulates the forces within one Step and is reset after they are applied, so no
            /// motion carries over between steps.
            /// </summary>
            public Vector3d MoveVec;

            // 存储圆的 3D 平面姿态 (原点 + 网格法线)
            public Plane Orientation;

            public CircleNode(Point3d pos, double r)
            {
                Position = pos;
                Radius = r;
                MoveVec = Vector3d.Zero;
                Orientation = Plane.WorldXY;
            }
        }

        public void Initialize(Mesh mesh, List<Point3d> startPoints, double minR, double maxR)
        {
            _targetMesh = mesh;
            Nodes.Clear();

            // Normals are computed up front because NormalAt, here and in Step, evaluates them.
            _targetMesh.Normals.ComputeNormals();
            _targetMesh.FaceNormals.ComputeFaceNormals();

            foreach (var pt in startPoints)
            {
                // Uniform over [minR, maxR): with minR 1 and maxR 3, a draw of 0.5 gives a radius
                // of 2.
                double r = minR + (_rnd.NextDouble() * (maxR - minR));

                // 1. 获取初始位置
                Point3d closestPt = _targetMesh.ClosestPoint(pt);

                // 2. 构建与网格相切的 3D 平面朝向 (Plane = 位置点 + 网格法线)
                CircleNode node = new CircleNode(closestPt, r);

                // 计算该点的网格法线朝向
                MeshPoint meshPt = _targetMesh.ClosestMeshPoint(closestPt, 0.01);
                // If no mesh point lies within 0.01 of the projected point, the circle lies in a
                // plane facing world Z.
                if (meshPt != null)
                {
                    Vector3d normal = _targetMesh.NormalAt(meshPt);
                    node.Orientation = new Plane(closestPt, normal);
                }
                else
                {
                    node.Orientation = new Plane(closestPt, Vector3d.ZAxis);
                }

                Nodes.Add(node);
            }
        }

        public void Step()
        {
            // 1. 内部圆与圆的弹性排斥
            for (int i = 0; i < Nodes.Count; i++)
            {
                for (int j = i + 1; j < Nodes.Count; j++)
                {
                    CircleNode a = Nodes[i], b = Nodes[j];

                    // Squared distances are compared, so pairs that do not touch need no square
                    // root.
                    double d2 = a.Position.DistanceToSquared(b.Position);
                    double minDist = a.Radius + b.Radius;
                    double minDist2 = minDist * minDist;

                    if (d2 < minDist2)
                    {
                        double d = Math.Sqrt(d2);
                        double overlap = (minDist - d);

                        Vector3d vec;
                        // Coincident centres give no direction, so a random one separates them.
                        if (d < 1e-6) vec = new Vector3d(_rnd.NextDouble() - 0.5, _rnd.NextDouble() - 0.5, _rnd.NextDouble() - 0.5);
                        else vec = a.Position - b.Position;
                        vec.Unitize();

                        // Each node of the pair moves 20 percent of the overlap: radii 1 and 2
                        // with centres 2 apart overlap by 1, so a moves 0.2 away from b and b
                        // moves 0.2 away from a.
                        Vector3d force = vec * (overlap * 0.2);
                        a.MoveVec += force;
                        b.MoveVec -= force;
                    }
                }
            }

            // 2. 更新并将点投影回网格 (同时更新平面法线朝向)
            for (int i = 0; i < Nodes.Count; i++)
            {
                CircleNode node = Nodes[i];
                if (node.MoveVec.Length < 1e-6) continue;

                // Moves are capped at half the radius: a node of radius 2 with a move of length 3
                // moves only 1.
                if (node.MoveVec.Length > node.Radius * 0.5)
                {
                    node.MoveVec.Unitize();
                    node.MoveVec *= (node.Radius * 0.5);
                }

                Point3d nextPt = node.Position + node.MoveVec;
                if (!nextPt.IsValid)
                {
                    node.MoveVec = Vector3d.Zero;
                    continue;
                }

                // 【核心】投影到曲面
                Point3d meshPt = _targetMesh.ClosestPoint(nextPt);
                // If the projection fails, the position and the plane stay unchanged, but the move
                // is still discarded below.
                if (meshPt.IsValid)
                {
                    node.Position = meshPt;

                    // 实时同步更新这个点的 3D 平面姿态
                    MeshPoint meshPoint = _targetMesh.ClosestMeshPoint(node.Position, 0.01);
                    if (meshPoint != null)
                    {
                        Vector3d normal = _targetMesh.NormalAt(meshPoint);
                        node.Orientation = new Plane(node.Position, normal);
                    }
                }

                node.MoveVec = Vector3d.Zero;
            }
        }

        public IEnumerable<Curve> GetCurves()
        {
            foreach (var node in Nodes)
            {
                // 直接使用节点的完整 3D 平面来生成圆
                yield return new Circle(node.Orientation, node.Radius).ToNurbsCurve();
            }
        }
    }
}
