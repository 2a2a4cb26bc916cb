// Stand-in of RhinoCommon mesh members that Rhino3dm lacks (topology edits, naked edges, welding, pieces), computed from the mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public static class MeshAreaTopologyMembers
    {
        static readonly FieldInfo s_edgeListMesh = typeof(MeshTopologyEdgeList).GetField("m_mesh", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo s_faceListMesh = typeof(MeshFaceList).GetField("m_mesh", BindingFlags.NonPublic | BindingFlags.Instance);

        internal static int[] Corners(MeshFace f) => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };

        /// <summary>Adds a copy of vertex a moved t of the way to b, with the normal, colour and texture coordinate lists the mesh keeps.</summary>
        internal static int AddVertexBetween(Mesh m, int a, int b, double t)
        {
            int n = m.Vertices.Count;
            bool normals = m.Normals.Count == n, colors = m.VertexColors.Count == n, tcs = m.TextureCoordinates.Count == n;
            Point3d pa = m.Vertices.Point3dAt(a), pb = m.Vertices.Point3dAt(b);
            int i = m.Vertices.Add(pa + (pb - pa) * t);
            if (normals)
            {
                Vector3f na = m.Normals[a], nb = m.Normals[b];
                var v = new Vector3f((float)(na.X + (nb.X - na.X) * t), (float)(na.Y + (nb.Y - na.Y) * t), (float)(na.Z + (nb.Z - na.Z) * t));
                v.Unitize();
                m.Normals.Add(v);
            }
            if (colors)
            {
                System.Drawing.Color ca = m.VertexColors[a], cb = m.VertexColors[b];
                m.VertexColors.Add((int)Math.Round(ca.R + (cb.R - ca.R) * t), (int)Math.Round(ca.G + (cb.G - ca.G) * t), (int)Math.Round(ca.B + (cb.B - ca.B) * t));
            }
            if (tcs)
            {
                Point2f ta = m.TextureCoordinates[a], tb = m.TextureCoordinates[b];
                m.TextureCoordinates.Add(ta.X + (tb.X - ta.X) * t, ta.Y + (tb.Y - ta.Y) * t);
            }
            return i;
        }

        static void FacesChanged(Mesh m)
        {
            m.DestroyTopology();
            if (m.FaceNormals.Count > 0) { m.FaceNormals.Clear(); m.FaceNormals.ComputeFaceNormals(); }
        }

        /// <summary>Splits a topology edge at t (0..1 from its first topology vertex): every face on it is cut in two at the new point.</summary>
        public static bool SplitEdge(this MeshTopologyEdgeList edges, int topologyEdgeIndex, double t)
        {
            var m = (Mesh)s_edgeListMesh.GetValue(edges);
            if (m == null || topologyEdgeIndex < 0 || topologyEdgeIndex >= edges.Count || !(t > 0 && t < 1)) return false;
            IndexPair ends = edges.GetTopologyVertices(topologyEdgeIndex);
            int[] faces = edges.GetConnectedFaces(topologyEdgeIndex);
            if (faces == null || faces.Length == 0) return false;
            var tv = m.TopologyVertices;
            var plan = new List<(int face, int[] c, int k, int from, int to)>();
            foreach (int fi in faces)
            {
                int[] c = Corners(m.Faces[fi]);
                for (int k = 0; k < c.Length; k++)
                {
                    int ta = tv.TopologyVertexIndex(c[k]), tb = tv.TopologyVertexIndex(c[(k + 1) % c.Length]);
                    if (ta == ends.I && tb == ends.J) { plan.Add((fi, c, k, c[k], c[(k + 1) % c.Length])); break; }
                    if (ta == ends.J && tb == ends.I) { plan.Add((fi, c, k, c[(k + 1) % c.Length], c[k])); break; }
                }
            }
            if (plan.Count == 0) return false;
            var added = new Dictionary<(int, int), int>();
            foreach (var (fi, c, k, from, to) in plan)
            {
                if (!added.TryGetValue((from, to), out int p)) added[(from, to)] = p = AddVertexBetween(m, from, to, t);
                int a = c[k], b = c[(k + 1) % c.Length], x = c[(k + 2) % c.Length];
                if (c.Length == 3)
                {
                    m.Faces.SetFace(fi, a, p, x);
                    m.Faces.AddFace(p, b, x);
                }
                else
                {
                    int d = c[(k + 3) % 4];
                    m.Faces.SetFace(fi, a, p, d);
                    m.Faces.AddFace(p, b, x, d);
                }
            }
            FacesChanged(m);
            return true;
        }

        /// <summary>The naked edges (used by one face) chained into polylines; null when the mesh has none.</summary>
        public static Polyline[] GetNakedEdges(this Mesh mesh)
        {
            var te = mesh.TopologyEdges;
            var tv = mesh.TopologyVertices;
            var byVertex = new Dictionary<int, List<int>>();
            var naked = new List<int>();
            for (int e = 0; e < te.Count; e++)
            {
                if (te.GetConnectedFaces(e).Length != 1) continue;
                naked.Add(e);
                IndexPair ij = te.GetTopologyVertices(e);
                foreach (int v in new[] { ij.I, ij.J })
                {
                    if (!byVertex.TryGetValue(v, out var l)) byVertex[v] = l = new List<int>();
                    l.Add(e);
                }
            }
            if (naked.Count == 0) return null;
            var used = new HashSet<int>();
            var result = new List<Polyline>();
            // Open chains start at their ends (odd count of naked edges), closed loops anywhere.
            var starts = naked.OrderBy(e => { var ij = te.GetTopologyVertices(e); return byVertex[ij.I].Count % 2 == 1 || byVertex[ij.J].Count % 2 == 1 ? 0 : 1; }).ToList();
            foreach (int e0 in starts)
            {
                if (used.Contains(e0)) continue;
                IndexPair ij = te.GetTopologyVertices(e0);
                int start = byVertex[ij.J].Count % 2 == 1 && byVertex[ij.I].Count % 2 == 0 ? ij.J : ij.I;
                int cur = start == ij.I ? ij.J : ij.I;
                var pl = new Polyline { (Point3d)tv[start], (Point3d)tv[cur] };
                used.Add(e0);
                while (cur != start)
                {
                    int next = byVertex[cur].Where(e => !used.Contains(e)).DefaultIfEmpty(-1).First();
                    if (next < 0) break;
                    used.Add(next);
                    IndexPair nij = te.GetTopologyVertices(next);
                    cur = nij.I == cur ? nij.J : nij.I;
                    pl.Add((Point3d)tv[cur]);
                }
                result.Add(pl);
            }
            return result.ToArray();
        }

        /// <summary>Drops the vertex and face normals and computes them again from the faces.</summary>
        public static void RebuildNormals(this Mesh mesh)
        {
            mesh.Normals.Clear();
            mesh.FaceNormals.Clear();
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
        }

        /// <summary>One mesh per set of faces joined through shared (topological) vertices.</summary>
        public static Mesh[] SplitDisjointPieces(this Mesh mesh)
        {
            var tv = mesh.TopologyVertices;
            int fc = mesh.Faces.Count;
            var parent = Enumerable.Range(0, fc).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int v = 0; v < tv.Count; v++)
            {
                int[] f = tv.ConnectedFaces(v);
                for (int i = 1; i < f.Length; i++) parent[Find(f[i])] = Find(f[0]);
            }
            var groups = Enumerable.Range(0, fc).GroupBy(Find).Select(g => g.ToList()).ToList();
            if (groups.Count <= 1) return new[] { mesh.DuplicateMesh() };
            return groups.Select(g => CopyFaces(mesh, g)).ToArray();
        }

        /// <summary>A new mesh of the given faces, with the vertices (and their normals, colours, texture coordinates) they use.</summary>
        internal static Mesh CopyFaces(Mesh mesh, IEnumerable<int> faces)
        {
            int n = mesh.Vertices.Count;
            bool normals = mesh.Normals.Count == n, colors = mesh.VertexColors.Count == n, tcs = mesh.TextureCoordinates.Count == n;
            var piece = new Mesh();
            var map = new Dictionary<int, int>();
            int Map(int v)
            {
                if (map.TryGetValue(v, out int i)) return i;
                i = map[v] = piece.Vertices.Add(mesh.Vertices.Point3dAt(v));
                if (normals) piece.Normals.Add(mesh.Normals[v]);
                if (colors) piece.VertexColors.Add(mesh.VertexColors[v]);
                if (tcs) piece.TextureCoordinates.Add(mesh.TextureCoordinates[v]);
                return i;
            }
            foreach (int fi in faces)
            {
                var c = Corners(mesh.Faces[fi]).Select(Map).ToArray();
                if (c.Length == 4) piece.Faces.AddFace(c[0], c[1], c[2], c[3]); else piece.Faces.AddFace(c[0], c[1], c[2]);
            }
            return piece;
        }

        /// <summary>Gives faces on either side of an edge sharper than the angle their own vertices along it.</summary>
        public static void Unweld(this Mesh mesh, double angleToleranceRadians, bool modifyNormals)
        {
            mesh.FaceNormals.ComputeFaceNormals();
            var te = mesh.TopologyEdges;
            UnweldWhere(mesh, e =>
            {
                int[] f = te.GetConnectedFaces(e);
                return f.Length == 2 && Vector3d.VectorAngle(new Vector3d(mesh.FaceNormals[f[0]]), new Vector3d(mesh.FaceNormals[f[1]])) > angleToleranceRadians;
            }, modifyNormals);
        }

        /// <summary>Joins the vertices that share a position, then leaves unwelded the edges sharper than the angle; vertex normals are computed again.</summary>
        public static void Weld(this Mesh mesh, double angleToleranceRadians)
        {
            mesh.Normals.Clear();
            mesh.Vertices.CombineIdentical(true, true);
            mesh.DestroyTopology();
            if (angleToleranceRadians < Math.PI) mesh.Unweld(angleToleranceRadians, false);
            mesh.Normals.ComputeNormals();
        }

        /// <summary>Gives faces on either side of the given topology edges their own vertices along them.</summary>
        public static bool UnweldEdge(this Mesh mesh, IEnumerable<int> edgeIndices, bool modifyNormals)
        {
            var set = new HashSet<int>(edgeIndices);
            if (set.Count == 0) return false;
            UnweldWhere(mesh, set.Contains, modifyNormals);
            return true;
        }

        /// <summary>
        /// Around each topology vertex, the faces are grouped across the edges that are not cut; every group after the
        /// first gets its own copy of the vertex.
        /// </summary>
        static void UnweldWhere(Mesh mesh, Func<int, bool> isCut, bool modifyNormals)
        {
            var te = mesh.TopologyEdges;
            var tv = mesh.TopologyVertices;
            var cut = new bool[te.Count];
            for (int e = 0; e < te.Count; e++) cut[e] = isCut(e);
            var changes = new List<(int face, int corner, int oldVertex, int group)>();
            for (int v = 0; v < tv.Count; v++)
            {
                int[] faces = tv.ConnectedFaces(v);
                if (faces.Length < 2) continue;
                var parent = faces.ToDictionary(f => f, f => f);
                int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
                foreach (int e in tv.ConnectedEdges(v))
                {
                    if (cut[e]) continue;
                    int[] ef = te.GetConnectedFaces(e);
                    for (int i = 1; i < ef.Length; i++)
                        if (parent.ContainsKey(ef[i]) && parent.ContainsKey(ef[0])) parent[Find(ef[i])] = Find(ef[0]);
                }
                var groupOf = new Dictionary<int, int>();
                foreach (int f in faces)
                {
                    int root = Find(f);
                    if (!groupOf.ContainsKey(root)) groupOf[root] = groupOf.Count;
                    if (groupOf[root] == 0) continue;
                    int[] c = Corners(mesh.Faces[f]);
                    for (int k = 0; k < c.Length; k++)
                        if (tv.TopologyVertexIndex(c[k]) == v) changes.Add((f, k, c[k], v * 64 + groupOf[root]));
                }
            }
            if (changes.Count == 0) return;
            var copies = new Dictionary<(int, int), int>();
            foreach (var (face, corner, oldVertex, group) in changes)
            {
                if (!copies.TryGetValue((oldVertex, group), out int nv)) copies[(oldVertex, group)] = nv = AddVertexBetween(mesh, oldVertex, oldVertex, 0);
                int[] c = Corners(mesh.Faces[face]);
                c[corner] = nv;
                if (c.Length == 4) mesh.Faces.SetFace(face, c[0], c[1], c[2], c[3]); else mesh.Faces.SetFace(face, c[0], c[1], c[2]);
            }
            FacesChanged(mesh);
            if (modifyNormals) { mesh.Normals.Clear(); mesh.Normals.ComputeNormals(); }
        }

        /// <summary>Removes faces whose area is zero; returns how many were removed.</summary>
        public static int RemoveZeroAreaFaces(this MeshFaceList faces, ref int fixedFaceCount)
        {
            var m = (Mesh)s_faceListMesh.GetValue(faces);
            var zero = new List<int>();
            for (int i = 0; i < faces.Count; i++)
            {
                var c = Corners(faces[i]).Select(v => m.Vertices.Point3dAt(v)).ToArray();
                double area = Vector3d.CrossProduct(c[1] - c[0], c[2] - c[0]).Length;
                if (c.Length == 4) area += Vector3d.CrossProduct(c[2] - c[0], c[3] - c[0]).Length;
                if (area <= 1e-12) zero.Add(i);
            }
            if (zero.Count > 0) faces.DeleteFaces(zero);
            fixedFaceCount = 0;
            return zero.Count;
        }
    }
}
