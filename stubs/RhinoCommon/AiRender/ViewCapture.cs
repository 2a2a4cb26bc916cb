// Stand-in of Rhino's view capture (RhinoView.CaptureToBitmap, ViewCapture): the shown objects' wireframes and mesh edges drawn through the view's camera on a white bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class RhinoView
    {
        /// <summary>The view drawn at the given size (the camera's frustum takes the bitmap's aspect).</summary>
        public Bitmap CaptureToBitmap(Size size) { return ViewCapture.Draw(this, size.Width, size.Height, false); }
        public Bitmap CaptureToBitmap() { return CaptureToBitmap(Size); }
    }

    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>
        /// ScaleScreenItems is ignored here, unlike Rhino, which scales screen items to the capture
        /// size; the capture is only the wireframe drawing below, not the view's display mode.
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView) { return Draw(sourceView, Width, Height, TransparentBackground); }

        internal static Bitmap Draw(RhinoView view, int width, int height, bool transparent)
        {
            var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            var camera = new ViewportInfo(view.ActiveViewport.Info);
            camera.SetScreenPort(0, bmp.Width, bmp.Height, 0, 0, 0);
            camera.FrustumAspect = (double)bmp.Width / bmp.Height;
            var toScreen = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Screen);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(Color.Black, 1))
            {
                g.Clear(transparent ? Color.Transparent : Color.White);
                foreach (var obj in view.Document.Objects.Where(o => o.Shown))
                {
                    pen.Color = obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject ? obj.Attributes.ObjectColor
                        : view.Document.Layers[obj.Attributes.LayerIndex]?.Color ?? Color.Black;
                    foreach (var line in Polylines(obj.Geometry))
                    {
                        var pts = line.Select(p => { var s = toScreen * p; return new PointF((float)s.X, (float)s.Y); }).ToArray();
                        if (pts.Length == 1) g.DrawRectangle(pen, pts[0].X - 1, pts[0].Y - 1, 3, 3);
                        else if (pts.All(p => Math.Abs(p.X) < 1e6 && Math.Abs(p.Y) < 1e6)) g.DrawLines(pen, pts);
                    }
                }
            }
            return bmp;
        }

        // The wireframe of a geometry as world-space polylines (one point = a point object).
        static IEnumerable<Point3d[]> Polylines(GeometryBase geometry)
        {
            // Geometry of any other type, such as surfaces, SubDs or texts, yields nothing and is
            // missing from the bitmap, unlike a Rhino capture.
            switch (geometry)
            {
                case Curve c: yield return GeometrySampling.Points(c); break;
                case Rhino.Geometry.Point p: yield return new[] { p.Location }; break;
                case Mesh m:
                    for (int i = 0; i < m.TopologyEdges.Count; i++) { var l = m.TopologyEdges.EdgeLine(i); yield return new[] { l.From, l.To }; }
                    break;
                case Extrusion e: foreach (var l in Polylines(e.ToBrep())) yield return l; break;
                case Brep b: foreach (var edge in b.Edges) yield return GeometrySampling.Points(edge.DuplicateCurve()); break;
            }
        }
    }
}
