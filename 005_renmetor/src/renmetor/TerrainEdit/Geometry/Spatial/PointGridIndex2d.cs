/*
 * Uniform-grid buckets over 2D point positions, keyed by floor(x / cellSize) and floor(y /
 * cellSize). Each constructor stores the index of every mesh vertex or list point in its cell and
 * ignores Z. QueryByAabb adds each index whose cell overlaps a box to a set the caller owns. That
 * set can include points outside the box itself.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry.Spatial
{
    internal sealed class PointGridIndex2d
    {
        private readonly double _cellSize;
        private readonly double _invCellSize;
        private readonly Dictionary<long, List<int>> _cells;

        public PointGridIndex2d(Mesh mesh, double cellSize)
        {
            _cells = new Dictionary<long, List<int>>(8192);
            // The cell size is clamped to at least 1e-12 so the inverse stays finite. A null or
            // invalid mesh leaves the grid empty.
            _cellSize = Math.Max(cellSize, 1e-12);
            _invCellSize = 1.0 / _cellSize;

            if (mesh == null || !mesh.IsValid) return;

            var vh = mesh.Vertices;
            var count = vh.Count;
            for (var vi = 0; vi < count; vi++)
            {
                var p = vh.Point3dAt(vi);
                AddPoint(p.X, p.Y, vi);
            }
        }

        public PointGridIndex2d(IReadOnlyList<Point3d> points, double cellSize)
        {
            _cells = new Dictionary<long, List<int>>(8192);
            _cellSize = Math.Max(cellSize, 1e-12);
            _invCellSize = 1.0 / _cellSize;

            if (points == null) return;

            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                AddPoint(p.X, p.Y, i);
            }
        }

        private static long Key(int ix, int iy)
        {
            // Cell x goes in the high 32 bits and cell y in the low 32. Casting y to uint stops a
            // negative value from sign-extending, so distinct cells get distinct keys.
            return (((long)ix) << 32) | (uint)iy;
        }

        private void AddPoint(double x, double y, int index)
        {
            // Example: cellSize 2 puts x = 3.5 in cell 1 and x = -0.5 in cell -1.
            var ix = (int)Math.Floor(x * _invCellSize);
            var iy = (int)Math.Floor(y * _invCellSize);
            var k = Key(ix, iy);

            List<int> list;
            if (!_cells.TryGetValue(k, out list))
            {
                list = new List<int>(8);
                _cells[k] = list;
            }
            list.Add(index);
        }

        /// <summary>
        /// Hits are added to the given set without clearing it, so repeated calls build up a union.
        /// An inverted box adds nothing.
        /// </summary>
        public void QueryByAabb(double minX, double minY, double maxX, double maxY, HashSet<int> results)
        {
            if (results == null) return;
            if (_cells == null || _cells.Count == 0) return;
            if (maxX < minX || maxY < minY) return;

            var ix0 = (int)Math.Floor(minX * _invCellSize);
            var iy0 = (int)Math.Floor(minY * _invCellSize);
            var ix1 = (int)Math.Floor(maxX * _invCellSize);
            var iy1 = (int)Math.Floor(maxY * _invCellSize);

            for (var ix = ix0; ix <= ix1; ix++)
            {
                for (var iy = iy0; iy <= iy1; iy++)
                {
                    var k = Key(ix, iy);
                    List<int> list;
                    if (!_cells.TryGetValue(k, out list) || list == null) continue;
                    for (var i = 0; i < list.Count; i++)
                        results.Add(list[i]);
                }
            }
        }
    }
}
