// Stand-in of RhinoCommon mesh builders that Rhino3dm lacks (plan Delaunay tessellation, face subdivision, reduction by edge collapse, SubD from a mesh through Rhino3dm's own native SubD), computed from the input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.Geometry
{
    public static class MeshAreaBuildMembers
    {
        extension(Mesh)
        {
            /// <summary>Delaunay triangulation of the points seen in the plane (Bowyer-Watson); the vertices keep their own 3D positions.</summary>
            public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
            {
                var pts = new List<Point3d>();
                var uv = new List<Point2d>();
                foreach (var p in points)
                {
                    plane.ClosestParameter(p, out double u, out double v);
                    var q = new Point2d(u, v);
                    if (uv.Any(o => o.DistanceTo(q) <= 1e-12)) continue;
                    pts.Add(p);
                    uv.Add(q);
                }
                if (pts.Count < 3) return null;
                var tris = DelaunayTriangles(uv);
                if (tris.Count == 0) return null;
                var mesh = new Mesh();
                mesh.Vertices.AddVertices(pts);
                foreach (var t in tris) mesh.Faces.AddFace(t[0], t[1], t[2]);
                return mesh;
            }
        }

        extension(SubD)
        {
            /// <summary>The SubD whose control net is the mesh, made by Rhino3dm's native SubD code (its binding is internal to Rhino3dm).</summary>
            public static SubD CreateFromMesh(Mesh mesh)
            {
                if (mesh == null) return null;
                var constPointer = typeof(Rhino.Runtime.CommonObject).GetMethod("ConstPointer", BindingFlags.NonPublic | BindingFlags.Instance);
                var create = typeof(Mesh).Assembly.GetType("UnsafeNativeMethods").GetMethod("ON_SubD_CreateFromMesh", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var ptr = (IntPtr)create.Invoke(null, new object[] { constPointer.Invoke(mesh, null), IntPtr.Zero });
                if (ptr == IntPtr.Zero) return null;
                var ctor = typeof(SubD).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(object) }, null);
                return (SubD)ctor.Invoke(new object[] { ptr, null });
            }
        }

        /// <summary>Counter-clockwise triangles (indices into uv) of the Delaunay triangulation.</summary>
        static List<int[]> DelaunayTriangles(List<Point2d> uv)
        {
            var bb = new BoundingBox(uv.Select(p => new Point3d(p.X, p.Y, 0)));
            double size = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * 20 + 1;
            Point3d c = bb.Center;
            var all = new List<Point2d>(uv) { new Point2d(c.X - size, c.Y - size), new Point2d(c.X + size, c.Y - size), new Point2d(c.X, c.Y + size) };
            int n = uv.Count;
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
            for (int i = 0; i < n; i++)
            {
                var bad = tris.Where(t => InCircumcircle(all[t[0]], all[t[1]], all[t[2]], all[i])).ToList();
                var edgeCount = new Dictionary<(int, int), int>();
                foreach (var t in bad)
                    for (int k = 0; k < 3; k++)
                    {
                        var key = (Math.Min(t[k], t[(k + 1) % 3]), Math.Max(t[k], t[(k + 1) % 3]));
                        edgeCount[key] = edgeCount.TryGetValue(key, out int e) ? e + 1 : 1;
                    }
                foreach (var t in bad) tris.Remove(t);
                foreach (var t in bad)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = t[k], b = t[(k + 1) % 3];
                        if (edgeCount[(Math.Min(a, b), Math.Max(a, b))] == 1) tris.Add(new[] { a, b, i });
                    }
            }
            tris.RemoveAll(t => t.Any(v => v >= n));
            return tris;
        }

        // Triangles are kept counter-clockwise, so the circumcircle test is the sign of the usual determinant.
        static bool InCircumcircle(Point2d a, Point2d b, Point2d c, Point2d p)
        {
            double ax = a.X - p.X, ay = a.Y - p.Y, bx = b.X - p.X, by = b.Y - p.Y, cx = c.X - p.X, cy = c.Y - p.Y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return det > 0;
        }

        /// <summary>Splits each given face into four at its edge midpoints (a quad also at its centre); neighbours on a split edge are fanned from its midpoint so no crack is left.</summary>
        public static bool Subdivide(this Mesh mesh, IEnumerable<int> faceIndices)
        {
            var sel = new HashSet<int>(faceIndices.Where(i => i >= 0 && i < mesh.Faces.Count));
            if (sel.Count == 0) return false;
            var mids = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var key = (Math.Min(a, b), Math.Max(a, b));
                if (!mids.TryGetValue(key, out int m)) mids[key] = m = MeshAreaTopologyMembers.AddVertexBetween(mesh, key.Item1, key.Item2, 0.5);
                return m;
            }
            int faceCount = mesh.Faces.Count;
            foreach (int fi in sel)
            {
                int[] c = MeshAreaTopologyMembers.Corners(mesh.Faces[fi]);
                int[] m = Enumerable.Range(0, c.Length).Select(k => Mid(c[k], c[(k + 1) % c.Length])).ToArray();
                if (c.Length == 3)
                {
                    mesh.Faces.SetFace(fi, m[0], m[1], m[2]);
                    for (int k = 0; k < 3; k++) mesh.Faces.AddFace(c[k], m[k], m[(k + 2) % 3]);
                }
                else
                {
                    var f = mesh.Faces[fi];
                    int centre = MeshAreaTopologyMembers.AddVertexBetween(mesh, m[0], m[2], 0.5);
                    mesh.Vertices.SetVertex(centre, (Point3d)mesh.Faces.GetFaceCenter(fi));
                    mesh.Faces.SetFace(fi, c[0], m[0], centre, m[3]);
                    for (int k = 1; k < 4; k++) mesh.Faces.AddFace(c[k], m[k], centre, m[k - 1]);
                }
            }
            for (int fi = 0; fi < faceCount; fi++)
            {
                if (sel.Contains(fi)) continue;
                int[] c = MeshAreaTopologyMembers.Corners(mesh.Faces[fi]);
                var ring = new List<int>();
                int apex = -1;
                for (int k = 0; k < c.Length; k++)
                {
                    ring.Add(c[k]);
                    if (mids.TryGetValue((Math.Min(c[k], c[(k + 1) % c.Length]), Math.Max(c[k], c[(k + 1) % c.Length])), out int m))
                    {
                        if (apex < 0) apex = ring.Count;
                        ring.Add(m);
                    }
                }
                if (apex < 0) continue;
                var fan = Enumerable.Range(1, ring.Count - 2).Select(i => new[] { ring[apex], ring[(apex + i) % ring.Count], ring[(apex + i + 1) % ring.Count] }).ToList();
                mesh.Faces.SetFace(fi, fan[0][0], fan[0][1], fan[0][2]);
                foreach (var t in fan.Skip(1)) mesh.Faces.AddFace(t[0], t[1], t[2]);
            }
            mesh.DestroyTopology();
            if (mesh.FaceNormals.Count > 0) { mesh.FaceNormals.Clear(); mesh.FaceNormals.ComputeFaceNormals(); }
            return true;
        }

        /// <summary>
        /// Reduces the triangle count toward DesiredPolygonCount by collapsing the shortest interior edges onto an end
        /// vertex. Locked vertices and boundary vertices never move, and a collapse that would flip a face is skipped.
        /// </summary>
        public static bool Reduce(this Mesh mesh, ReduceMeshParameters parameters)
        {
            if (mesh == null || parameters == null) return false;
            var work = mesh.DuplicateMesh();
            work.Faces.ConvertQuadsToTriangles();
            var V = Enumerable.Range(0, work.Vertices.Count).Select(work.Vertices.Point3dAt).ToList();
            var F = Enumerable.Range(0, work.Faces.Count).Select(i => new[] { work.Faces[i].A, work.Faces[i].B, work.Faces[i].C }).ToList();
            var fixedV = new HashSet<int>((parameters.LockedComponents ?? new ComponentIndex[0]).Where(c => c.ComponentIndexType == ComponentIndexType.MeshVertex).Select(c => c.Index));
            int live = F.Count, target = Math.Max(1, parameters.DesiredPolygonCount);
            bool any = false;
            while (live > target)
            {
                var edgeUse = new Dictionary<(int, int), int>();
                var vFaces = new Dictionary<int, List<int>>();
                for (int f = 0; f < F.Count; f++)
                {
                    if (F[f] == null) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int a = F[f][k], b = F[f][(k + 1) % 3];
                        var key = (Math.Min(a, b), Math.Max(a, b));
                        edgeUse[key] = edgeUse.TryGetValue(key, out int u) ? u + 1 : 1;
                        if (!vFaces.TryGetValue(a, out var l)) vFaces[a] = l = new List<int>();
                        l.Add(f);
                    }
                }
                var boundary = new HashSet<int>(edgeUse.Where(kv => kv.Value != 2).SelectMany(kv => new[] { kv.Key.Item1, kv.Key.Item2 }));
                var touched = new HashSet<int>();
                bool progress = false;
                foreach (var e in edgeUse.Where(kv => kv.Value == 2).Select(kv => kv.Key).OrderBy(k => V[k.Item1].DistanceTo(V[k.Item2])))
                {
                    if (live <= target) break;
                    int a = e.Item1, b = e.Item2;
                    if (touched.Contains(a) || touched.Contains(b)) continue;
                    bool aFixed = fixedV.Contains(a) || boundary.Contains(a), bFixed = fixedV.Contains(b) || boundary.Contains(b);
                    if (aFixed && bFixed) continue;
                    int rm = aFixed ? b : a, keep = rm == a ? b : a;
                    // Link condition: the two ends share exactly the two opposite vertices of the edge's faces.
                    var nRm = new HashSet<int>(vFaces[rm].SelectMany(f => F[f]));
                    var nKeep = new HashSet<int>(vFaces[keep].SelectMany(f => F[f]));
                    nRm.IntersectWith(nKeep);
                    if (nRm.Count != 4) continue;
                    bool flips = false;
                    foreach (int f in vFaces[rm])
                    {
                        if (F[f].Contains(keep)) continue;
                        var before = Normal(V, F[f]);
                        var after = Normal(V, F[f].Select(x => x == rm ? keep : x).ToArray());
                        if (before * after <= 0) { flips = true; break; }
                    }
                    if (flips) continue;
                    foreach (int f in vFaces[rm])
                    {
                        if (F[f].Contains(keep)) { F[f] = null; live--; }
                        else F[f] = F[f].Select(x => x == rm ? keep : x).ToArray();
                        foreach (int x in F[f] ?? new int[0]) touched.Add(x);
                    }
                    touched.Add(rm);
                    touched.Add(keep);
                    progress = any = true;
                }
                if (!progress) break;
            }
            if (!any) return false;
            var faces = new List<MeshFace>(F.Where(f => f != null).Select(f => new MeshFace(f[0], f[1], f[2])));
            work.Faces.Clear();
            work.Faces.AddFaces(faces);
            work.Vertices.CullUnused();
            work.Normals.ComputeNormals();
            work.Compact();
            mesh.CopyFrom(work);
            return true;
        }

        static Vector3d Normal(List<Point3d> V, int[] f) => Vector3d.CrossProduct(V[f[1]] - V[f[0]], V[f[2]] - V[f[0]]);
    }
}
