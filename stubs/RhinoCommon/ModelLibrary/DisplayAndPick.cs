// Stand-in of Rhino's dynamic draws and mouse picks (GetPointDrawEventArgs, ObjRef.SelectionPoint): no screen here; a dynamic draw is made once as a typed point is taken, a pick point is typed as id@x,y,z.
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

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
        internal void DrawAt(Point3d point)
        {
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
