// Stand-in of Rhino's dynamic draws and mouse picks (Rhino.Display DisplayPipeline, GetPointDrawEventArgs; ObjRef.SelectionPoint): no screen here; what a frame draws is kept in DisplayPipeline.LastFrame, a pick point is typed as id@x,y,z.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        /// <summary>Stand-in hook: what the last frame drew, in order (as drawn).</summary>
        public static List<GeometryBase> LastFrame { get; } = new List<GeometryBase>();
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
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

    public partial class GetObject
    {
        /// <summary>The kinds a filter may name for the object: a one-face brep is a surface and a brep, a many-face brep a brep and a polysurface (as Rhino's selection filter sees them).</summary>
        static ObjectType TypeForFilter(RhinoObject o)
        {
            if (o.Geometry is Brep b) return ObjectType.Brep | (b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.PolysrfFilter);
            return o.ObjectType;
        }
    }
}

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        /// <summary>Where the object was picked (typed as id@x,y,z); unset when it was picked by id alone.</summary>
        internal Point3d _pick = Point3d.Unset;
        public Point3d SelectionPoint() { return _pick; }
    }
}
