/*
 * Uniform grid over mesh faces in XY, used to find faces whose 2D footprint may overlap a query
 * box. The constructor records each face's XY bounding box and lists the face index in every cell
 * that box touches. Cells are counted from the minimum corner of the mesh bounding box.
 * QueryByAabb walks the cells under the query box, skips repeats and filters by the stored face
 * boxes.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry.Spatial
{
    internal sealed class TriangleGridIndex2d
    {
        private readonly double _cellSize;
        private readonly double _invCellSize;
        private readonly Point2d _origin;

        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>(1024);
        private readonly BoundingBox[] _triBboxes;

        public TriangleGridIndex2d(Mesh mesh, double cellSize)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (cellSize <= 0) throw new ArgumentOutOfRangeException("cellSize");

            _cellSize = cellSize;
            _invCellSize = 1.0 / cellSize;

            // Origin at mesh bbox min (2D) to keep hashing stable
            var meshBbox = mesh.GetBoundingBox(true);
            _origin = new Point2d(meshBbox.Min.X, meshBbox.Min.Y);

            var faceCount = mesh.Faces.Count;
            _triBboxes = new BoundingBox[faceCount];

            var faces = mesh.Faces;
            var verts = mesh.Vertices;
            for (var fi = 0; fi < faceCount; fi++)
            {
                var f = faces[fi];

                var p0 = verts.Point3dAt(f.A);
                var p1 = verts.Point3dAt(f.B);
                var p2 = verts.Point3dAt(f.C);
                // For a triangle the fourth corner repeats C, so the min and max below work for
                // three or four vertices alike.
                var p3 = f.IsQuad ? verts.Point3dAt(f.D) : p2;

                var minX = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
                var minY = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
                var maxX = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
                var maxY = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));

                var bbox = new BoundingBox(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0));
                _triBboxes[fi] = bbox;

                // Example: origin (0,0), cellSize 5, and a face box spanning x 3..12 and y 1..4
                // give cells x 0..2 and y 0..0, so the face is listed in three cells.
                var (ix0, iy0) = ToCell(minX, minY);
                var (ix1, iy1) = ToCell(maxX, maxY);
                for (var iy = iy0; iy <= iy1; iy++)
                {
                    for (var ix = ix0; ix <= ix1; ix++)
                    {
                        var key = Hash(ix, iy);
                        List<int> list;
                        if (!_cells.TryGetValue(key, out list))
                        {
                            list = new List<int>(8);
                            _cells[key] = list;
                        }
                        list.Add(fi);
                    }
                }
            }
        }

        /// <summary>
        /// Query triangle indices by AABB. Results are unique.
        /// </summary>
        public IEnumerable<int> QueryByAabb(double minX, double minY, double maxX, double maxY)
        {
            // Runs lazily as the caller enumerates, and each enumeration gets its own seen set. A
            // face listed in several cells is yielded once, and only if its stored box overlaps
            // the query box.
            var (ix0, iy0) = ToCell(minX, minY);
            var (ix1, iy1) = ToCell(maxX, maxY);

            var seen = new HashSet<int>();
            for (var iy = iy0; iy <= iy1; iy++)
            {
                for (var ix = ix0; ix <= ix1; ix++)
                {
                    var key = Hash(ix, iy);
                    List<int> list;
                    if (!_cells.TryGetValue(key, out list)) continue;

                    for (var i = 0; i < list.Count; i++)
                    {
                        var fi = list[i];
                        if (!seen.Add(fi)) continue;

                        // quick bbox filter
                        var bb = _triBboxes[fi];
                        if (bb.Max.X < minX || bb.Min.X > maxX || bb.Max.Y < minY || bb.Min.Y > maxY) continue;

                        yield return fi;
                    }
                }
            }
        }

        private (int ix, int iy) ToCell(double x, double y)
        {
            var ix = (int)Math.Floor((x - _origin.X) * _invCellSize);
            var iy = (int)Math.Floor((y - _origin.Y) * _invCellSize);
            return (ix, iy);
        }

        private static long Hash(int ix, int iy)
        {
            // Shifting x leaves the low 32 bits zero, so XOR with the uint y acts like OR and
            // distinct cells get distinct keys.
            return ((long)ix << 32) ^ (uint)iy;
        }
    }
}
