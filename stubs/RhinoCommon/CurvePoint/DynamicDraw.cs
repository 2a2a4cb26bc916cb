// Stand-in of Rhino's dynamic draw event while a point is picked (RhinoCommon GetPoint.DynamicDraw, DisplayPipeline.DrawLine from two points): raised where the typed point is taken, what it draws is kept in DisplayPipeline.Drawn.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        public void DrawLine(Point3d from, Point3d to, Color color) { DrawLine(new Line(from, to), color); }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPoint
    {
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
    }
}
