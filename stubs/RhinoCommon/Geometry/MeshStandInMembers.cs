// Part of the Rhino stand-in (RhinoCommon): Mesh and mesh-collection members Rhino3dm lacks (computed on the mesh's own vertices and faces).
// Mesh.Reduce is a plain stand-in (no decimation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public static class MeshStandInMembers
{
    extension(Mesh)
    {
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            double tol = meshingParameters != null && meshingParameters.Tolerance > 0 ? meshingParameters.Tolerance : Math.Max(StandInGeo.Tol, brep.GetBoundingBox(false).Diagonal.Length * 0.001);
            return brep.Faces.Select(f => TilingGeometry.Refine(StandInGeo.FaceMesh(f, tol), meshingParameters)).ToArray();
        }

        public static Mesh[] CreateFromBrep(Brep brep) => Mesh.CreateFromBrep(brep, MeshingParameters.Default);

        /// <summary>Delaunay triangulation of the points projected to the plane (Bowyer-Watson); edges are not enforced.</summary>
        public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
        {
            var P = points.Distinct().ToList(); if (P.Count < 3) return null;
            var q = P.Select(p => { plane.ClosestParameter(p, out double s, out double t); return new Point2d(s, t); }).ToList();
            double minX = q.Min(p => p.X), minY = q.Min(p => p.Y), span = Math.Max(q.Max(p => p.X) - minX, q.Max(p => p.Y) - minY) + 1;
            int n = q.Count;
            q.Add(new Point2d(minX - 20 * span, minY - 20 * span)); q.Add(new Point2d(minX + 40 * span, minY - 20 * span)); q.Add(new Point2d(minX - 20 * span, minY + 40 * span));
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };   // counter-clockwise in the plane
            for (int i = 0; i < n; i++)
            {
                var p = q[i]; double Side(int a, int b) => (q[b].X - q[a].X) * (p.Y - q[a].Y) - (q[b].Y - q[a].Y) * (p.X - q[a].X);
                var badSet = new HashSet<int[]>(tris.Where(t => InCircle(q[t[0]], q[t[1]], q[t[2]], p)));
                if (badSet.Count == 0) badSet.Add(tris.First(t => Side(t[0], t[1]) >= 0 && Side(t[1], t[2]) >= 0 && Side(t[2], t[0]) >= 0));
                List<(int a, int b)> rim;
                while (true)
                {
                    // the cavity's rim (edges of one removed triangle, counter-clockwise); points on one circle can leave the
                    // in-circle test undecided, so the cavity grows over any rim edge the new point does not see from inside
                    var sides = badSet.SelectMany(t => new[] { (t[0], t[1]), (t[1], t[2]), (t[2], t[0]) }).ToList();
                    var inner = new HashSet<(int, int)>(sides);
                    rim = sides.Where(e => !inner.Contains((e.Item2, e.Item1))).ToList();
                    var hidden = rim.Where(e => Side(e.a, e.b) <= 0).Select(e => tris.FirstOrDefault(t => !badSet.Contains(t) && Enumerable.Range(0, 3).Any(k => t[k] == e.b && t[(k + 1) % 3] == e.a))).Where(t => t != null).ToList();
                    if (hidden.Count == 0) break;
                    foreach (var t in hidden) badSet.Add(t);
                }
                tris.RemoveAll(badSet.Contains);
                foreach (var e in rim) tris.Add(new[] { e.a, e.b, i });
            }
            var m = new Mesh(); foreach (var p in P) m.Vertices.Add(p);
            foreach (var t in tris.Where(t => t.All(k => k < n))) m.Faces.AddFace(t[0], t[1], t[2]);
            m.Normals.ComputeNormals(); return m;
        }
    }

    static bool InCircle(Point2d a, Point2d b, Point2d c, Point2d d)
    {
        if ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) < 0) { var s = b; b = c; c = s; }
        double ax = a.X - d.X, ay = a.Y - d.Y, bx = b.X - d.X, by = b.Y - d.Y, cx = c.X - d.X, cy = c.Y - d.Y;
        return (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay) > 0;
    }

    public static Point3d ClosestPoint(this Mesh mesh, Point3d testPoint) => StandInGeo.MeshClosest(mesh, testPoint, out _, out _);

    public static int ClosestPoint(this Mesh mesh, Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
    {
        pointOnMesh = StandInGeo.MeshClosest(mesh, testPoint, out int f, out _);
        return maximumDistance > 0 && pointOnMesh.DistanceTo(testPoint) > maximumDistance ? -1 : f;
    }

    public static int ClosestPoint(this Mesh mesh, Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance)
    {
        pointOnMesh = StandInGeo.MeshClosest(mesh, testPoint, out int f, out double[] w); normalAtPoint = Vector3d.Unset;
        if (f < 0 || (maximumDistance > 0 && pointOnMesh.DistanceTo(testPoint) > maximumDistance)) return -1;
        normalAtPoint = mesh.NormalAt(f, w[0], w[1], w[2], w[3]); return f;
    }

    public static bool IsPointInside(this Mesh mesh, Point3d point, double tolerance, bool strictlyIn)
    {
        if (mesh.Faces.Count == 0) return false;
        if (StandInGeo.MeshClosest(mesh, point, out _, out _).DistanceTo(point) <= StandInGeo.T(tolerance)) return !strictlyIn;
        return Inside(mesh, point);
    }

    /// <summary>Welds coincident vertices, then keeps them apart along edges whose faces meet at angleToleranceRadians or more.</summary>
    public static void Weld(this Mesh mesh, double angleToleranceRadians)
    {
        mesh.Vertices.CombineIdentical(true, true); mesh.Unweld(angleToleranceRadians, true);
    }

    public static MeshPoint ClosestMeshPoint(this Mesh mesh, Point3d testPoint, double maximumDistance)
    {
        var p = StandInGeo.MeshClosest(mesh, testPoint, out int f, out double[] w);
        if (f < 0 || (maximumDistance > 0 && p.DistanceTo(testPoint) > maximumDistance)) return null;
        var dsType = typeof(MeshPoint).Assembly.GetType("Rhino.Runtime.InteropWrappers.MeshPointDataStruct");
        object ds = Activator.CreateInstance(dsType);
        void Set(string n, object v) => dsType.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(ds, v);
        Set("m_ci_type", (uint)ComponentIndexType.MeshFace); Set("m_ci_index", f); Set("m_edge_index", -1); Set("m_face_index", f);
        Set("m_t0", w[0]); Set("m_t1", w[1]); Set("m_t2", w[2]); Set("m_t3", w[3]); Set("m_Px", p.X); Set("m_Py", p.Y); Set("m_Pz", p.Z);
        var ctor = typeof(MeshPoint).GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).First(c => c.GetParameters().Length == 2);
        return (MeshPoint)ctor.Invoke(new[] { mesh, ds });
    }

    public static Point3d PointAt(this Mesh mesh, int faceIndex, double t0, double t1, double t2, double t3)
    {
        var f = mesh.Faces[faceIndex]; var v = mesh.Vertices;
        return new Point3d(new Vector3d(v[f.A]) * t0 + new Vector3d(v[f.B]) * t1 + new Vector3d(v[f.C]) * t2 + new Vector3d(v[f.D]) * (f.IsQuad ? t3 : 0));
    }

    public static Point3d PointAt(this Mesh mesh, MeshPoint meshPoint) => mesh.PointAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);

    public static Vector3d NormalAt(this Mesh mesh, int faceIndex, double t0, double t1, double t2, double t3)
    {
        if (mesh.Normals.Count != mesh.Vertices.Count) mesh.Normals.ComputeNormals();
        var f = mesh.Faces[faceIndex]; var n = mesh.Normals;
        var r = new Vector3d(n[f.A]) * t0 + new Vector3d(n[f.B]) * t1 + new Vector3d(n[f.C]) * t2 + new Vector3d(n[f.D]) * (f.IsQuad ? t3 : 0);
        r.Unitize(); return r;
    }

    public static Vector3d NormalAt(this Mesh mesh, MeshPoint meshPoint) => mesh.NormalAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);

    public static void RebuildNormals(this Mesh mesh) { mesh.FaceNormals.ComputeFaceNormals(); mesh.Normals.Clear(); mesh.Normals.ComputeNormals(); }

    public static Polyline[] GetNakedEdges(this Mesh mesh)
    {
        var te = mesh.TopologyEdges; var segs = new List<Line>();
        for (int i = 0; i < te.Count; i++) if (te.GetConnectedFaces(i).Length == 1) segs.Add(te.EdgeLine(i));
        return segs.Count == 0 ? null : StandInGeo.Chain(segs, 1e-9).ToArray();
    }

    /// <summary>Silhouette (faces turning from and to the plane normal) and naked edges, projected to the plane.</summary>
    public static Polyline[] GetOutlines(this Mesh mesh, Plane plane)
    {
        var m = mesh.DuplicateMesh(); m.FaceNormals.ComputeFaceNormals(); var xf = Transform.PlanarProjection(plane);
        var te = m.TopologyEdges; var segs = new List<Line>();
        for (int i = 0; i < te.Count; i++)
        {
            var fs = te.GetConnectedFaces(i);
            bool sil = fs.Length == 1 || (fs.Length == 2 && (new Vector3d(m.FaceNormals[fs[0]]) * plane.ZAxis > 1e-12) != (new Vector3d(m.FaceNormals[fs[1]]) * plane.ZAxis > 1e-12));
            if (sil) { var l = te.EdgeLine(i); l.Transform(xf); if (l.Length > 1e-12) segs.Add(l); }
        }
        return StandInGeo.Chain(StandInGeo.Dedupe(segs, 1e-9), 1e-9).ToArray();
    }

    public static void Unweld(this Mesh mesh, double angleToleranceRadians, bool modifyNormals)
    {
        mesh.FaceNormals.ComputeFaceNormals(); var te = mesh.TopologyEdges; var cut = new HashSet<int>();
        for (int i = 0; i < te.Count; i++)
        {
            var fs = te.GetConnectedFaces(i);
            if (fs.Length == 2 && Vector3d.VectorAngle(new Vector3d(mesh.FaceNormals[fs[0]]), new Vector3d(mesh.FaceNormals[fs[1]])) > angleToleranceRadians) cut.Add(i);
        }
        Cut(mesh, cut, modifyNormals);
    }

    public static bool UnweldEdge(this Mesh mesh, IEnumerable<int> edgeIndices, bool modifyNormals) => Cut(mesh, new HashSet<int>(edgeIndices), modifyNormals);

    /// <summary>Gives each fan of faces around a vertex, separated by cut topology edges, its own copy of the vertex.</summary>
    static bool Cut(Mesh mesh, HashSet<int> cut, bool modifyNormals)
    {
        var te = mesh.TopologyEdges; var tv = mesh.TopologyVertices; var faces = new List<MeshFace>();
        for (int i = 0; i < mesh.Faces.Count; i++) faces.Add(mesh.Faces[i]);
        var nv = new Dictionary<(int face, int vertex), int>();
        for (int t = 0; t < tv.Count; t++)
        {
            var fs = tv.ConnectedFaces(t); if (fs.Length < 2) continue;
            var grp = fs.ToDictionary(f => f, f => f);
            int Find(int f) => grp[f] == f ? f : (grp[f] = Find(grp[f]));
            foreach (int e in tv.ConnectedEdges(t))
            {
                if (cut.Contains(e)) continue; var cf = te.GetConnectedFaces(e).Where(grp.ContainsKey).ToArray();
                for (int k = 1; k < cf.Length; k++) grp[Find(cf[k])] = Find(cf[0]);
            }
            var roots = fs.Select(Find).Distinct().ToList(); if (roots.Count < 2) continue;
            foreach (int f in fs)
            {
                if (Find(f) == roots[0]) continue;
                foreach (int vi in tv.MeshVertexIndices(t))
                {
                    var face = faces[f]; if (face.A != vi && face.B != vi && face.C != vi && face.D != vi) continue;
                    var key = (Find(f), vi);
                    if (!nv.TryGetValue(key, out int nvi)) { nvi = mesh.Vertices.Add(mesh.Vertices[vi]); nv[key] = nvi; }
                    faces[f] = new MeshFace(face.A == vi ? nvi : face.A, face.B == vi ? nvi : face.B, face.C == vi ? nvi : face.C, face.D == vi ? nvi : face.D);
                }
            }
        }
        for (int i = 0; i < faces.Count; i++) mesh.Faces.SetFace(i, faces[i]);
        if (modifyNormals) { mesh.Normals.Clear(); mesh.Normals.ComputeNormals(); }
        return true;
    }

    public static Mesh Offset(this Mesh mesh, double distance, bool solidify)
    {
        var m = mesh.DuplicateMesh(); if (m.Normals.Count != m.Vertices.Count) m.Normals.ComputeNormals();
        for (int i = 0; i < m.Vertices.Count; i++) m.Vertices.SetVertex(i, (Point3d)m.Vertices[i] + new Vector3d(m.Normals[i]) * distance);
        if (!solidify) return m;
        var back = mesh.DuplicateMesh(); back.Flip(true, true, true);
        var te = mesh.TopologyEdges; var walls = new Mesh();
        for (int i = 0; i < te.Count; i++)
        {
            if (te.GetConnectedFaces(i).Length != 1) continue;
            var ip = te.GetTopologyVertices(i); int a = mesh.TopologyVertices.MeshVertexIndices(ip.I)[0], b = mesh.TopologyVertices.MeshVertexIndices(ip.J)[0];
            int k = walls.Vertices.Count;
            walls.Vertices.Add(mesh.Vertices[a]); walls.Vertices.Add(mesh.Vertices[b]); walls.Vertices.Add(m.Vertices[b]); walls.Vertices.Add(m.Vertices[a]);
            walls.Faces.AddFace(k, k + 1, k + 2, k + 3);
        }
        m.Append(back); m.Append(walls); m.Normals.ComputeNormals(); return m;
    }

    public static Mesh[] SplitDisjointPieces(this Mesh mesh) => Pieces(mesh, true);
    public static Mesh[] ExplodeAtUnweldedEdges(this Mesh mesh) => Pieces(mesh, false);

    static Mesh[] Pieces(Mesh mesh, bool byTopology)
    {
        int nf = mesh.Faces.Count; var grp = Enumerable.Range(0, nf).ToArray();
        int Find(int i) => grp[i] == i ? i : (grp[i] = Find(grp[i]));
        var byVertex = new Dictionary<int, int>();
        for (int f = 0; f < nf; f++)
        {
            var fc = mesh.Faces[f];
            foreach (int vi in fc.IsQuad ? new[] { fc.A, fc.B, fc.C, fc.D } : new[] { fc.A, fc.B, fc.C })
            {
                int key = byTopology ? mesh.TopologyVertices.TopologyVertexIndex(vi) : vi;
                if (byVertex.TryGetValue(key, out int g)) grp[Find(f)] = Find(g); else byVertex[key] = f;
            }
        }
        var res = new List<Mesh>();
        foreach (var g in Enumerable.Range(0, nf).GroupBy(Find))
        {
            var m = new Mesh(); var map = new Dictionary<int, int>();
            int V(int vi) { if (!map.TryGetValue(vi, out int k)) { k = m.Vertices.Add(mesh.Vertices[vi]); map[vi] = k; } return k; }
            foreach (int f in g) { var fc = mesh.Faces[f]; if (fc.IsQuad) m.Faces.AddFace(V(fc.A), V(fc.B), V(fc.C), V(fc.D)); else m.Faces.AddFace(V(fc.A), V(fc.B), V(fc.C)); }
            m.Normals.ComputeNormals(); res.Add(m);
        }
        return res.ToArray();
    }

    // Stand-in: plain - no decimation; the mesh is left as it is and the call reports success.
    public static bool Reduce(this Mesh mesh, ReduceMeshParameters parameters) => true;

    /// <summary>Splits each listed face into a fan around its centre (conforming with its neighbours).</summary>
    public static bool Subdivide(this Mesh mesh, IEnumerable<int> faceIndices)
    {
        var idx = faceIndices.Distinct().Where(i => i >= 0 && i < mesh.Faces.Count).ToList(); if (idx.Count == 0) return false;
        foreach (int i in idx)
        {
            var f = mesh.Faces[i]; var cs = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            int c = mesh.Vertices.Add(mesh.Faces.GetFaceCenter(i));
            for (int k = 0; k < cs.Length; k++) { if (k == 0) mesh.Faces.SetFace(i, cs[0], cs[1], c); else mesh.Faces.AddFace(cs[k], cs[(k + 1) % cs.Length], c); }
        }
        mesh.Normals.Clear(); mesh.Normals.ComputeNormals(); return true;
    }

    public static bool SplitEdge(this MeshTopologyEdgeList edges, int topologyEdgeIndex, double t)
    {
        var mesh = (Mesh)StandInGeo.Field(edges, "m_mesh"); if (mesh == null || topologyEdgeIndex < 0 || topologyEdgeIndex >= edges.Count) return false;
        var ip = edges.GetTopologyVertices(topologyEdgeIndex); var tv = mesh.TopologyVertices;
        var ia = new HashSet<int>(tv.MeshVertexIndices(ip.I)); var ib = new HashSet<int>(tv.MeshVertexIndices(ip.J));
        var pos = edges.EdgeLine(topologyEdgeIndex).PointAt(t); var fs = edges.GetConnectedFaces(topologyEdgeIndex);
        var mids = new Dictionary<(int, int), int>(); var repl = new List<(int face, MeshFace nf)>(); var add = new List<MeshFace>();
        foreach (int fi in fs)
        {
            var f = mesh.Faces[fi]; var cs = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }; int n = cs.Length;
            int k = Enumerable.Range(0, n).FirstOrDefault(j => (ia.Contains(cs[j]) && ib.Contains(cs[(j + 1) % n])) || (ib.Contains(cs[j]) && ia.Contains(cs[(j + 1) % n])));
            int a = cs[k], b = cs[(k + 1) % n]; var key = (Math.Min(a, b), Math.Max(a, b));
            if (!mids.TryGetValue(key, out int m)) { m = mesh.Vertices.Add(pos); mids[key] = m; }
            var rest = Enumerable.Range(2, n - 2).Select(j => cs[(k + j) % n]).ToArray();
            if (n == 3) { repl.Add((fi, new MeshFace(a, m, rest[0]))); add.Add(new MeshFace(m, b, rest[0])); }
            else { repl.Add((fi, new MeshFace(a, m, rest[1]))); add.Add(new MeshFace(m, b, rest[0])); add.Add(new MeshFace(m, rest[0], rest[1])); }
        }
        foreach (var r in repl) mesh.Faces.SetFace(r.face, r.nf);
        foreach (var f in add) mesh.Faces.AddFace(f);
        mesh.Normals.Clear(); mesh.Normals.ComputeNormals();
        return repl.Count > 0;
    }

    public static int RemoveZeroAreaFaces(this MeshFaceList faces, ref int fixedFaceCount)
    {
        var mesh = (Mesh)StandInGeo.Field(faces, "m_mesh"); var v = mesh.Vertices; var del = new List<int>();
        double Area(int a, int b, int c) => Vector3d.CrossProduct(v[b] - v[a], v[c] - v[a]).Length;
        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            if (!f.IsQuad) { if (Area(f.A, f.B, f.C) <= 1e-12) del.Add(i); continue; }
            double a1 = Area(f.A, f.B, f.C), a2 = Area(f.A, f.C, f.D);
            if (a1 <= 1e-12 && a2 <= 1e-12) del.Add(i);
            else if (a1 <= 1e-12 || a2 <= 1e-12) { faces.SetFace(i, a1 <= 1e-12 ? new MeshFace(f.A, f.C, f.D) : new MeshFace(f.A, f.B, f.C)); fixedFaceCount++; }
        }
        if (del.Count > 0) faces.DeleteFaces(del);
        return del.Count;
    }

    /// <summary>Ray parity test for a closed mesh.</summary>
    internal static bool Inside(Mesh m, Point3d p)
    {
        var dir = new Vector3d(0.5773, 0.5774, 0.5775); int hits = 0; var v = m.Vertices; var seen = new List<double>();
        foreach (var t in StandInGeo.Triangles(m))
            if (StandInGeo.RayTri(p, dir, v[t.i0], v[t.i1], v[t.i2], out double s) && s > 1e-12 && !seen.Any(x => Math.Abs(x - s) < 1e-10)) { seen.Add(s); hits++; }
        return hits % 2 == 1;
    }
}
