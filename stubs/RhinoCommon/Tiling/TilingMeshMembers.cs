// Stand-in of mesh and surface members Rhino3dm lacks (closest points, normals, unweld, explode, naked edges, offset, meshing a brep): computed exactly on the mesh's triangles; surfaces and breps through grids over their domains.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Runtime.InteropWrappers;

namespace Rhino.Geometry
{
    public static class RhinoCommonTilingMeshExtensions
    {
        /// <summary>Nearest point on the mesh's triangles (quads split on A-C).</summary>
        public static Point3d ClosestPoint(this Mesh mesh, Point3d testPoint)
        {
            return Closest(mesh, testPoint, out _, out _);
        }

        /// <summary>The mesh point nearest the test point (face and barycentric weights), or null when farther than maximumDistance (0 = no limit).</summary>
        public static MeshPoint ClosestMeshPoint(this Mesh mesh, Point3d testPoint, double maximumDistance)
        {
            var p = Closest(mesh, testPoint, out int face, out double[] w);
            if (face < 0 || (maximumDistance > 0 && p.DistanceTo(testPoint) > maximumDistance)) return null;
            var ds = new MeshPointDataStruct { m_face_index = face, m_ci_type = (uint)ComponentIndexType.MeshFace, m_ci_index = face, m_edge_index = -1, m_et = RhinoMath.UnsetValue, m_t0 = w[0], m_t1 = w[1], m_t2 = w[2], m_t3 = w[3], m_Px = p.X, m_Py = p.Y, m_Pz = p.Z };
            return (MeshPoint)Activator.CreateInstance(typeof(MeshPoint), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { mesh, ds }, null);
        }

        /// <summary>The vertex normals blended by the mesh point's weights (face normal when the mesh has no vertex normals).</summary>
        public static Vector3d NormalAt(this Mesh mesh, MeshPoint meshPoint)
        {
            var f = mesh.Faces[meshPoint.FaceIndex];
            var t = meshPoint.T;
            Vector3d n;
            if (mesh.Normals.Count == mesh.Vertices.Count)
                n = new Vector3d(mesh.Normals[f.A]) * t[0] + new Vector3d(mesh.Normals[f.B]) * t[1] + new Vector3d(mesh.Normals[f.C]) * t[2] + new Vector3d(mesh.Normals[f.D]) * t[3];
            else
                n = Vector3d.CrossProduct(mesh.Vertices[f.B] - mesh.Vertices[f.A], mesh.Vertices[f.C] - mesh.Vertices[f.A]);
            n.Unitize();
            return n;
        }

        static Point3d Closest(Mesh mesh, Point3d p, out int face, out double[] weights)
        {
            face = -1; weights = new double[4];
            double best = double.MaxValue; var bestPt = Point3d.Unset;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var corners = f.IsQuad ? new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } } : new[] { new[] { 0, 1, 2 } };
                var idx = new[] { f.A, f.B, f.C, f.D };
                foreach (var c in corners)
                {
                    var q = TriClosest(p, mesh.Vertices[idx[c[0]]], mesh.Vertices[idx[c[1]]], mesh.Vertices[idx[c[2]]], out var w0, out var w1, out var w2);
                    var d = q.DistanceTo(p);
                    if (d >= best) continue;
                    best = d; bestPt = q; face = i;
                    weights = new double[4];
                    weights[c[0]] += w0; weights[c[1]] += w1; weights[c[2]] += w2;
                }
            }
            return bestPt;
        }

        /// <summary>Closest point of a triangle with its barycentric weights (regions of the triangle's plane, edges and corners).</summary>
        static Point3d TriClosest(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = wc = 0; return a; }
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wb = 1; wa = wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return a + ab * v; }
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wc = 1; wa = wb = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); wa = 1 - w; wc = w; wb = 0; return a + ac * w; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wb = 1 - w; wc = w; wa = 0; return b + (c - b) * w; }
            double denom = 1.0 / (va + vb + vc);
            wb = vb * denom; wc = vc * denom; wa = 1 - wb - wc;
            return a + ab * wb + ac * wc;
        }

        /// <summary>Splits the vertices along every edge whose two faces meet at more than the angle; each smooth fan keeps one shared vertex.</summary>
        public static void Unweld(this Mesh mesh, double angleToleranceRadians, bool modifyNormals)
        {
            mesh.FaceNormals.ComputeFaceNormals();
            int nf = mesh.Faces.Count;
            var corner = new List<int[]>();           // face corners: (face, mesh vertex)
            var parent = new List<int>();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var cornerOf = new Dictionary<(int, int), int>();
            for (int i = 0; i < nf; i++)
            {
                var f = mesh.Faces[i];
                foreach (var v in (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }))
                {
                    cornerOf[(i, v)] = parent.Count; parent.Add(parent.Count); corner.Add(new[] { i, v });
                }
            }
            var te = mesh.TopologyEdges; var tv = mesh.TopologyVertices;
            for (int e = 0; e < te.Count; e++)
            {
                var faces = te.GetConnectedFaces(e);
                if (faces.Length != 2) continue;
                if (Vector3d.VectorAngle(mesh.FaceNormals[faces[0]], mesh.FaceNormals[faces[1]]) > angleToleranceRadians) continue;
                var pair = te.GetTopologyVertices(e);
                foreach (var t in new[] { pair.I, pair.J })
                {
                    var vs = tv.MeshVertexIndices(t);
                    int c0 = vs.Select(v => cornerOf.TryGetValue((faces[0], v), out var c) ? c : -1).FirstOrDefault(c => c >= 0);
                    int c1 = vs.Select(v => cornerOf.TryGetValue((faces[1], v), out var c) ? c : -1).FirstOrDefault(c => c >= 0);
                    parent[Find(c0)] = Find(c1);
                }
            }
            var old = mesh.DuplicateMesh();
            var newIndex = new Dictionary<int, int>();
            mesh.Faces.Clear(); mesh.Vertices.Clear(); mesh.Normals.Clear();
            int VertexOf(int face, int v)
            {
                int root = Find(cornerOf[(face, v)]);
                if (!newIndex.TryGetValue(root, out var k)) { k = mesh.Vertices.Add(old.Vertices[v]); newIndex[root] = k; }
                return k;
            }
            for (int i = 0; i < nf; i++)
            {
                var f = old.Faces[i];
                if (f.IsQuad) mesh.Faces.AddFace(VertexOf(i, f.A), VertexOf(i, f.B), VertexOf(i, f.C), VertexOf(i, f.D));
                else mesh.Faces.AddFace(VertexOf(i, f.A), VertexOf(i, f.B), VertexOf(i, f.C));
            }
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
        }

        /// <summary>The pieces whose faces share mesh vertices (after Unweld: the smooth regions).</summary>
        public static Mesh[] ExplodeAtUnweldedEdges(this Mesh mesh)
        {
            int nf = mesh.Faces.Count;
            var parent = Enumerable.Range(0, mesh.Vertices.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            foreach (var f in mesh.Faces) { parent[Find(f.B)] = Find(f.A); parent[Find(f.C)] = Find(f.A); parent[Find(f.D)] = Find(f.A); }
            var pieces = new List<Mesh>();
            foreach (var g in Enumerable.Range(0, nf).GroupBy(i => Find(mesh.Faces[i].A)))
            {
                var m = new Mesh(); var map = new Dictionary<int, int>();
                int V(int v) { if (!map.TryGetValue(v, out var k)) { k = m.Vertices.Add(mesh.Vertices[v]); map[v] = k; } return k; }
                foreach (var i in g) { var f = mesh.Faces[i]; if (f.IsQuad) m.Faces.AddFace(V(f.A), V(f.B), V(f.C), V(f.D)); else m.Faces.AddFace(V(f.A), V(f.B), V(f.C)); }
                m.Normals.ComputeNormals();
                pieces.Add(m);
            }
            return pieces.ToArray();
        }

        /// <summary>The naked edges chained into polylines (null when the mesh has none).</summary>
        public static Polyline[] GetNakedEdges(this Mesh mesh)
        {
            var te = mesh.TopologyEdges;
            var segs = new List<Line>();
            for (int e = 0; e < te.Count; e++) if (te.GetConnectedFaces(e).Length == 1) segs.Add(te.EdgeLine(e));
            if (segs.Count == 0) return null;
            var chains = new List<Polyline>();
            while (segs.Count > 0)
            {
                var pl = new Polyline { segs[0].From, segs[0].To };
                segs.RemoveAt(0);
                for (bool grown = true; grown;)
                {
                    grown = false;
                    for (int i = 0; i < segs.Count; i++)
                    {
                        var s = segs[i];
                        if (s.From.DistanceTo(pl.Last) < 1e-9) pl.Add(s.To);
                        else if (s.To.DistanceTo(pl.Last) < 1e-9) pl.Add(s.From);
                        else continue;
                        segs.RemoveAt(i); grown = true; break;
                    }
                }
                chains.Add(pl);
            }
            return chains.ToArray();
        }

        /// <summary>A copy with every vertex moved along its vertex normal by the distance (vertex order kept); with solidify the two sides are joined by walls along the naked edges.</summary>
        public static Mesh Offset(this Mesh mesh, double distance, bool solidify)
        {
            var m = mesh.DuplicateMesh();
            if (m.Normals.Count != m.Vertices.Count) m.Normals.ComputeNormals();
            for (int i = 0; i < m.Vertices.Count; i++) m.Vertices.SetVertex(i, (Point3d)mesh.Vertices[i] + new Vector3d(m.Normals[i]) * distance);
            if (solidify)
            {
                int n = mesh.Vertices.Count;
                var back = mesh.DuplicateMesh(); back.Flip(true, true, true);
                m.Append(back);
                var te = mesh.TopologyEdges;
                for (int e = 0; e < te.Count; e++)
                {
                    if (te.GetConnectedFaces(e).Length != 1) continue;
                    var p = te.GetTopologyVertices(e);
                    int a = mesh.TopologyVertices.MeshVertexIndices(p.I)[0], b = mesh.TopologyVertices.MeshVertexIndices(p.J)[0];
                    m.Faces.AddFace(a, b, b + n, a + n);
                }
            }
            m.FaceNormals.ComputeFaceNormals();
            m.Normals.ComputeNormals();
            return m;
        }

        extension(Mesh)
        {
            /// <summary>One mesh per face: a grid over the face's domain with edges no longer than MaximumEdgeLength (8 to 64 divisions), keeping only cells inside a planar face's trims.</summary>
            public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            {
                if (brep == null) return new Mesh[0];
                var res = new List<Mesh>();
                double maxEdge = meshingParameters?.MaximumEdgeLength ?? 0;
                foreach (var face in brep.Faces)
                {
                    int n = 8;
                    if (maxEdge > 0)
                    {
                        var bb = face.GetBoundingBox(true);
                        n = (int)Math.Ceiling(bb.Diagonal.Length / maxEdge);
                        n = Math.Max(8, Math.Min(64, n));
                    }
                    var grid = GeometrySampling.SurfaceGrid(face, n);
                    var loops = GeometrySampling.PlanarLoops(face);
                    if (loops != null && !(face.Loops.Count == 1 && face.OuterLoop.IsSurfaceBoundary) && face.TryGetPlane(out var plane))
                    {
                        var keep = new Mesh();
                        keep.Vertices.AddVertices(grid.Vertices);
                        foreach (var f in grid.Faces)
                        {
                            var c = new Point3d((new Vector3d(grid.Vertices[f.A]) + new Vector3d(grid.Vertices[f.B]) + new Vector3d(grid.Vertices[f.C]) + new Vector3d(grid.Vertices[f.D])) * 0.25);
                            if (GeometrySampling.InsidePolygon(c, loops[0], plane) && !loops.Skip(1).Any(l => GeometrySampling.InsidePolygon(c, l, plane))) keep.Faces.AddFace(f);
                        }
                        keep.Compact();
                        grid = keep;
                    }
                    if (face.OrientationIsReversed) grid.Flip(true, true, true);
                    grid.Vertices.CombineIdentical(true, true);
                    grid.Normals.ComputeNormals();
                    res.Add(grid);
                }
                return res.ToArray();
            }
        }
    }

    public static class RhinoCommonTilingSurfaceExtensions
    {
        /// <summary>The surface parameters of the point nearest the test point.</summary>
        public static bool ClosestPoint(this Surface surface, Point3d testPoint, out double u, out double v)
        {
            GeometrySampling.SurfaceClosest(surface, testPoint, out u, out v, out _);
            return true;
        }
    }
}
