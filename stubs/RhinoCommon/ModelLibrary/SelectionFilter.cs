// Stand-in of Rhino's selection filter for picks (GetObject.GeometryFilter): breps count as surfaces or polysurfaces.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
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
