// Stand-in of RhinoCommon's GetPoint mouse-move / dynamic-draw hooks and the pipeline calls the wall jigs draw with (kept in DisplayPipeline.Drawn).
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
    }

    public partial class DisplayPipeline
    {
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { Drawn.Add(("BrepShaded", brep, material)); }
        public void DrawLine(Line line, Color color) { Drawn.Add(("Line", new LineCurve(line), color)); }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { Drawn.Add(("Polyline", new PolylineCurve(polyline), color)); }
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
        internal GetPointDrawEventArgs(Point3d currentPoint) : base(new DisplayPipeline(RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport)) { CurrentPoint = currentPoint; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetPoint
    {
        protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { DynamicDraw?.Invoke(this, e); }

        /// <summary>Enter is pressed with the mouse resting where the last point was picked (the base point): the move and draw run there first.</summary>
        internal override bool OnEnter() { if (_basePoint.IsValid) MovedTo(_basePoint); return false; }

        /// <summary>A typed point is where the mouse went before the pick: the move and the dynamic draw run there, as in Rhino.</summary>
        internal void MovedTo(Point3d point)
        {
            OnMouseMove(new GetPointMouseEventArgs(point));
            OnDynamicDraw(new GetPointDrawEventArgs(point));
        }
    }
}
