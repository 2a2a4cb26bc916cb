// Stand-in of Rhino's display conduits and dynamic draws (Rhino.Display): no screen here; each frame's draw calls are made and what they draw is kept in DisplayPipeline.LastFrame.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; }
    }

    /// <summary>Records the geometry drawn in the current frame (a redraw with conduits on, or a dynamic draw).</summary>
    public partial class DisplayPipeline
    {
        /// <summary>Stand-in hook: what the last frame drew, in order (curves, breps, meshes as drawn).</summary>
        public static List<GeometryBase> LastFrame { get; } = new List<GeometryBase>();
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { if (brep != null) LastFrame.Add(brep); }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { if (brep != null) LastFrame.Add(brep); }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { LastFrame.Add(new PolylineCurve(polyline)); }
        public void DrawCircle(Circle circle, Color color, int thickness) { LastFrame.Add(new ArcCurve(circle)); }
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;
        public BoundingBox BoundingBox => _box;
        public void IncludeBoundingBox(BoundingBox box) { _box.Union(box); }
    }

    public abstract partial class DisplayConduit
    {
        static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
        public bool Enabled
        {
            get { return s_enabled.Contains(this); }
            set { s_enabled.Remove(this); if (value) s_enabled.Add(this); }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One frame of every enabled conduit, in Rhino's order (called by the view table's Redraw).</summary>
        internal static void DrawFrame()
        {
            DisplayPipeline.LastFrame.Clear();
            foreach (var c in s_enabled.ToList())
            {
                c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
                var e = new DrawEventArgs();
                c.PreDrawObjects(e); c.PostDrawObjects(e); c.DrawForeground(e); c.DrawOverlay(e);
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPointDrawEventArgs : Rhino.Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(GetPoint source, Point3d currentPoint) { Source = source; CurrentPoint = currentPoint; }
        public GetPoint Source { get; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetPoint
    {
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { DynamicDraw?.Invoke(this, e); }

        /// <summary>The draw Rhino makes as the cursor reaches the point (called as a typed point is taken).</summary>
        internal void DrawAt(Point3d point)
        {
            Rhino.Display.DisplayPipeline.LastFrame.Clear();
            OnDynamicDraw(new GetPointDrawEventArgs(this, point));
        }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0, Menu = 1, TranslateFree = 2, TranslateX = 3, TranslateY = 4, TranslateZ = 5 }
}
