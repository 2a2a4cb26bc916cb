// Stand-in of the display members the drafting commands call (RhinoCommon Rhino.Display, GetPoint's dynamic draw): no screen here; what they draw is kept in DisplayPipeline.Drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
    }

    public partial class DisplayPipeline
    {
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { Drawn.Add(("BrepShaded", brep, material)); }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { Drawn.Add(("BrepWires", brep, color)); }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { Drawn.Add(("Polyline", new PolylineCurve(polyline), color)); }
        public void DrawCircle(Circle circle, Color color, int thickness) { Drawn.Add(("Circle", new ArcCurve(circle), color)); }
    }

    public abstract partial class DisplayConduit
    {
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>The channels Rhino draws after the objects, in its order (called when the conduit is turned on).</summary>
        internal void DrawAfterObjects(DisplayPipeline pipeline)
        {
            var e = new DrawEventArgs(pipeline);
            PostDrawObjects(e); DrawForeground(e); DrawOverlay(e);
        }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPointDrawEventArgs : Rhino.Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(GetPoint source, Point3d currentPoint)
            : base(new Rhino.Display.DisplayPipeline(RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport)) { Source = source; CurrentPoint = currentPoint; }
        public GetPoint Source { get; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetPoint
    {
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { DynamicDraw?.Invoke(this, e); }

        /// <summary>The draw Rhino makes as the cursor reaches the point (called as a typed point is taken).</summary>
        internal void DrawAt(Point3d point) { OnDynamicDraw(new GetPointDrawEventArgs(this, point)); }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0, Menu = 1, TranslateFree = 2, TranslateX = 3, TranslateY = 4, TranslateZ = 5 }
}
