// Stand-in of the RhinoCommon members the model library and material picking call: a block's objects drawn in a frame, the picked sub-object.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        /// <summary>The object's geometry, moved by the transform, is kept as drawn ("Object", geometry, transform).</summary>
        public void DrawObject(RhinoObject rhinoObject, Transform xform)
        {
            var g = rhinoObject?.Geometry?.Duplicate();
            if (g == null) return;
            g.Transform(xform);
            Drawn.Add(("Object", g, xform));
        }
    }
}

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        /// <summary>Picks here take whole objects: no sub-object.</summary>
        public ComponentIndex GeometryComponentIndex => ComponentIndex.Unset;
    }
}
