// Stand-in of RhinoCommon mesh queries that Rhino3dm lacks (closest point, normal at a mesh point, line and ray hits), computed exactly on the mesh triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Geometry.Intersect;
using Rhino.Runtime.InteropWrappers;

namespace Rhino.Geometry
{
    public static class MeshAreaQueryMembers
    {
        /// <summary>The triangles of face fi as corner index triples (a quad is split along A-C).</summary>
        static IEnumerable<(int a, int b, int c, char tri)> Triangles(Mesh m, int fi)
        {
            MeshFace f = m.Faces[fi];
            yield return (f.A, f.B, f.C, 'A');
            if (f.IsQuad) yield return (f.A, f.C, f.D, 'B');
        }

        /// <summary>Closest point to p on triangle abc, with its barycentric weights.</summary>
        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = wc = 0; return a; }
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wb = 1; wa = wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return a + v * ab; }
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wc = 1; wa = wb = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); wa = 1 - w; wc = w; wb = 0; return a + w * ac; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                wb = 1 - w; wc = w; wa = 0;
                return b + w * (c - b);
            }
            double denom = 1.0 / (va + vb + vc);
            wb = vb * denom; wc = vc * denom; wa = 1 - wb - wc;
            return a + ab * wb + ac * wc;
        }

        public static Point3d ClosestPoint(this Mesh mesh, Point3d testPoint)
        {
            var mp = mesh.ClosestMeshPoint(testPoint, 0.0);
            return mp == null ? Point3d.Unset : mp.Point;
        }

        /// <summary>The closest point on the mesh as a MeshPoint (face index and corner weights); null when farther than maximumDistance (&gt; 0).</summary>
        public static MeshPoint ClosestMeshPoint(this Mesh mesh, Point3d testPoint, double maximumDistance)
        {
            double best = double.MaxValue;
            var data = new MeshPointDataStruct();
            bool found = false;
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                MeshFace f = mesh.Faces[fi];
                foreach (var (a, b, c, tri) in Triangles(mesh, fi))
                {
                    Point3d q = ClosestOnTriangle(testPoint, mesh.Vertices.Point3dAt(a), mesh.Vertices.Point3dAt(b), mesh.Vertices.Point3dAt(c), out double wa, out double wb, out double wc);
                    double d = q.DistanceTo(testPoint);
                    if (d >= best) continue;
                    best = d;
                    found = true;
                    var t = tri == 'A' ? new[] { wa, wb, wc, 0 } : new[] { wa, 0, wb, wc };
                    data = new MeshPointDataStruct { m_face_index = fi, m_edge_index = -1, m_ci_type = (uint)ComponentIndexType.MeshFace, m_ci_index = fi, m_Triangle = tri, m_t0 = t[0], m_t1 = t[1], m_t2 = t[2], m_t3 = t[3], m_Px = q.X, m_Py = q.Y, m_Pz = q.Z };
                }
            }
            if (!found || (maximumDistance > 0 && best > maximumDistance)) return null;
            var ctor = typeof(MeshPoint).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Mesh), typeof(MeshPointDataStruct) }, null);
            return (MeshPoint)ctor.Invoke(new object[] { mesh, data });
        }

        /// <summary>The vertex normals blended with the mesh point's corner weights (face normal when the mesh has no vertex normals).</summary>
        public static Vector3d NormalAt(this Mesh mesh, MeshPoint meshPoint)
        {
            if (meshPoint == null || meshPoint.FaceIndex < 0) return Vector3d.Unset;
            MeshFace f = mesh.Faces[meshPoint.FaceIndex];
            if (mesh.Normals.Count != mesh.Vertices.Count) mesh.Normals.ComputeNormals();
            int[] c = { f.A, f.B, f.C, f.D };
            var n = Vector3d.Zero;
            for (int k = 0; k < 4; k++) n += new Vector3d(mesh.Normals[c[k]]) * meshPoint.T[k];
            n.Unitize();
            return n;
        }

        /// <summary>Ray/segment parameter s at which the line from o along d crosses triangle abc (Moller-Trumbore); NaN when it misses.</summary>
        static double HitTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-14) return double.NaN;
            Vector3d s = o - a;
            double u = (s * p) / det;
            if (u < -1e-12 || u > 1 + 1e-12) return double.NaN;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) / det;
            if (v < -1e-12 || u + v > 1 + 1e-12) return double.NaN;
            return (e2 * q) / det;
        }

        static List<(double s, int face)> Hits(Mesh mesh, Point3d o, Vector3d d, double sMax)
        {
            var hits = new List<(double, int)>();
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
                foreach (var (a, b, c, _) in Triangles(mesh, fi))
                {
                    double s = HitTriangle(o, d, mesh.Vertices.Point3dAt(a), mesh.Vertices.Point3dAt(b), mesh.Vertices.Point3dAt(c));
                    if (s >= 0 && s <= sMax) { hits.Add((s, fi)); break; }
                }
            return hits.OrderBy(h => h.Item1).ToList();
        }

        /// <summary>Containment in a closed mesh by the parity of crossings along a ray; a point within tolerance of the mesh counts as inside unless strictlyIn.</summary>
        public static bool IsPointInside(this Mesh mesh, Point3d point, double tolerance, bool strictlyIn)
        {
            if (mesh == null || !mesh.IsClosed) return false;
            Point3d cp = mesh.ClosestPoint(point);
            if (cp.IsValid && cp.DistanceTo(point) <= tolerance) return !strictlyIn;
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            return Hits(mesh, point, dir, double.MaxValue).Select(h => Math.Round(h.s, 9)).Distinct().Count() % 2 == 1;
        }

        extension(Intersection)
        {
            /// <summary>Points where the segment crosses the mesh, from its start to its end.</summary>
            public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
            {
                var hits = Hits(mesh, line.From, line.Direction, 1.0);
                faceIds = hits.Select(h => h.face).ToArray();
                return hits.Select(h => line.PointAt(h.s)).ToArray();
            }

            /// <summary>Parameter of the first hit along the ray (in units of its direction vector); negative when it misses.</summary>
            public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
            {
                var hits = Hits(mesh, ray.Position, ray.Direction, double.MaxValue);
                if (hits.Count == 0) { meshFaceIndices = new int[0]; return -1.0; }
                meshFaceIndices = hits.Where(h => h.s == hits[0].s).Select(h => h.face).ToArray();
                return hits[0].s;
            }
        }
    }
}
