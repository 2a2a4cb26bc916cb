// Stand-in of the preview image Rhino keeps in a .3dm file (RhinoCommon File3dm.ReadPreviewImage): the file's model-space wireframe drawn in an isometric view.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public static class RhinoCommonModelLibraryFile3dmExtensions
    {
        extension(File3dm)
        {
            /// <summary>A 300 x 200 picture of the file's curves, edges and mesh edges; null when the file can't be read or draws nothing.</summary>
            public static Bitmap ReadPreviewImage(string path)
            {
                var file = File3dm.Read(path);
                if (file == null) return null;
                var lines = new List<Point3d[]>();
                foreach (var obj in file.Objects.Where(o => o.Attributes.Space == ActiveSpace.ModelSpace)) AddWires(obj.Geometry, lines);
                if (lines.Count == 0) return null;

                // Isometric view from the south-east, up is +Z.
                Func<Point3d, PointF> project = p => new PointF((float)((p.X - p.Y) * 0.866), (float)(-(p.X + p.Y) * 0.5 - p.Z));
                var flat = lines.Select(l => l.Select(project).ToArray()).ToList();
                float minX = flat.SelectMany(l => l).Min(p => p.X), maxX = flat.SelectMany(l => l).Max(p => p.X);
                float minY = flat.SelectMany(l => l).Min(p => p.Y), maxY = flat.SelectMany(l => l).Max(p => p.Y);
                float scale = Math.Min(280f / Math.Max(maxX - minX, 1e-6f), 180f / Math.Max(maxY - minY, 1e-6f));
                var bmp = new Bitmap(300, 200);
                using (var g = Graphics.FromImage(bmp))
                using (var pen = new Pen(Color.FromArgb(40, 40, 40)))
                {
                    g.Clear(Color.White);
                    foreach (var l in flat.Where(l => l.Length > 1))
                        g.DrawLines(pen, l.Select(p => new PointF(10 + (p.X - minX) * scale, 10 + (p.Y - minY) * scale)).ToArray());
                }
                return bmp;
            }
        }

        static void AddWires(GeometryBase geometry, List<Point3d[]> lines)
        {
            if (geometry is Curve curve) lines.Add(Enumerable.Range(0, 33).Select(i => curve.PointAt(curve.Domain.ParameterAt(i / 32.0))).ToArray());
            else if (geometry is Brep brep) foreach (var edge in brep.Edges) AddWires(edge, lines);
            else if (geometry is Extrusion extrusion) AddWires(extrusion.ToBrep(), lines);
            else if (geometry is Mesh mesh)
                for (int i = 0; i < mesh.TopologyEdges.Count; i++) { var l = mesh.TopologyEdges.EdgeLine(i); lines.Add(new[] { l.From, l.To }); }
        }
    }
}
