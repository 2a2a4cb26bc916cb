// Stand-in of Rhino's dynamic draw while a point is picked (RhinoCommon GetPoint.DynamicDraw, GetPointDrawEventArgs, DisplayPipeline.DrawLine): raised once at each typed point, what it draws is kept in DisplayPipeline.Drawn.
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        public void DrawLine(Point3d from, Point3d to, Color color) { Drawn.Add(("Line", new LineCurve(from, to), color)); }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(GetPoint source, Point3d currentPoint, DisplayPipeline display) : base(display) { Source = source; CurrentPoint = currentPoint; }
        public GetPoint Source { get; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetPoint
    {
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { DynamicDraw?.Invoke(this, e); }

        /// <summary>The frame Rhino draws with the cursor at the point, in the active view.</summary>
        internal void DrawDynamic(Point3d point)
        {
            if (DynamicDraw != null) OnDynamicDraw(new GetPointDrawEventArgs(this, point, new DisplayPipeline(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport)));
        }
    }
}
