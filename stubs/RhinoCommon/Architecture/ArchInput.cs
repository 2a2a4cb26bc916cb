// Stand-in of Rhino's point constraint (RhinoCommon GetPoint.Constrain): a typed point is moved to the closest point of the curve.
using System;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public partial class GetPoint
    {
        internal Func<Point3d, Point3d> _constraint;
        public bool Constrain(Curve curve, bool allowPickingPointOffObject)
        {
            if (curve == null) return false;
            _constraint = p => { curve.ClosestPoint(p, out double t); return curve.PointAt(t); };
            return true;
        }
    }
}
