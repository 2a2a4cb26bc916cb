// Stand-in of RhinoCommon's GetPoint mouse-move / dynamic-draw hooks and the display pipeline they draw on (what is drawn is kept).
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
    }

    /// <summary>Keeps what was drawn (geometry and colour) instead of rasterizing it.</summary>
    public partial class DisplayPipeline
    {
        public List<KeyValuePair<object, Color>> Drawn { get; } = new List<KeyValuePair<object, Color>>();
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { Drawn.Add(new KeyValuePair<object, Color>(brep, material?.Diffuse ?? Color.Empty)); }
        public void DrawLine(Line line, Color color) { Drawn.Add(new KeyValuePair<object, Color>(line, color)); }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { Drawn.Add(new KeyValuePair<object, Color>(new Polyline(polyline), color)); }
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; internal set; } = new DisplayPipeline();
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(Point3d point) { Point = point; }
        public Point3d Point { get; }
    }

    public partial class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(GetPoint source, Point3d currentPoint) { Source = source; CurrentPoint = currentPoint; }
        public GetPoint Source { get; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetPoint
    {
        public event EventHandler<GetPointMouseEventArgs> MouseMove;
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        /// <summary>What the last dynamic draw drew (the stand-in keeps it).</summary>
        public DisplayPipeline LastDynamicDisplay { get; private set; }
        protected virtual void OnMouseMove(GetPointMouseEventArgs e) { MouseMove?.Invoke(this, e); }
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { DynamicDraw?.Invoke(this, e); }

        /// <summary>Enter is pressed with the mouse resting where the last point was picked (the base point): the move and draw run there first.</summary>
        internal override bool OnEnter() { if (_basePoint.IsValid) MovedTo(_basePoint); return false; }

        /// <summary>A typed point is where the mouse went before the pick: the move and the dynamic draw run there, as in Rhino.</summary>
        internal void MovedTo(Point3d point)
        {
            OnMouseMove(new GetPointMouseEventArgs(point));
            var e = new GetPointDrawEventArgs(this, point);
            OnDynamicDraw(e);
            LastDynamicDisplay = e.Display;
        }
    }
}
