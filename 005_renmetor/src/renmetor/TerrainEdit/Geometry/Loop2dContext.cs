/*
 * Mutable holder for one 2D loop and its attached values: a width, a target Z, and a plane stored
 * as origin and normal components, together with the UsePlaneHeight flag.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal sealed class Loop2dContext
    {
        public double Width;
        public double ZTarget;

        public bool UsePlaneHeight;
        public double PlaneOriginX;
        public double PlaneOriginY;
        public double PlaneOriginZ;
        public double PlaneNormalX;
        public double PlaneNormalY;
        public double PlaneNormalZ;

        public List<Point2d> Polyline2d = new List<Point2d>();
    }
}
