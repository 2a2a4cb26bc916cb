/*
 * Builds a local frame in which a boundary curve's plane becomes world XY, and holds copies of the
 * mesh and boundary in that frame. TryCreate finds the plane, or falls back to world XY. It builds
 * transforms in both directions, transforms duplicates so the inputs stay unchanged, flattens the
 * boundary onto XY and turns it into a closed 2D polyline. ToWorld maps local coordinates back to
 * world coordinates.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace RenmeTor.TerrainEdit.Geometry
{
    internal sealed class WorkPlaneContext
    {
        public Transform ToLocal { get; private set; } = Transform.Identity;
        public Transform ToWorld { get; private set; } = Transform.Identity;
        public Mesh LocalMesh { get; private set; }
        public Curve Boundary2d { get; private set; }
        public List<Point2d> BoundaryPolyline2d { get; private set; }

        /// <summary>
        /// Instances come only from TryCreate, and every property has a private setter, so callers
        /// get a fully built context or none.
        /// </summary>
        private WorkPlaneContext()
        {
            LocalMesh = null;
            Boundary2d = null;
            BoundaryPolyline2d = null;
        }

        public static bool TryCreate(
            Mesh mesh,
            Curve boundaryCurve,
            double tolerance,
            double maxAngleStepDegrees,
            double maxSegmentLength,
            out WorkPlaneContext ctx)
        {
            // Any failure leaves ctx null and returns false. For example, a boundary that stays
            // open after flattening fails at the IsClosed check.
            ctx = null;
            if (mesh == null || boundaryCurve == null) return false;

            if (!WorkPlaneHelper.TryGetWorkPlane(boundaryCurve, tolerance, out var plane))
                plane = Plane.WorldXY;

            // world -> local
            var toLocal = Transform.PlaneToPlane(plane, Plane.WorldXY);

            // local -> world
            var toWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);

            var localMesh = mesh.DuplicateMesh();
            if (localMesh == null || !localMesh.IsValid) return false;
            if (!localMesh.Transform(toLocal)) return false;

            var localBoundary = boundaryCurve.DuplicateCurve();
            if (localBoundary == null || !localBoundary.IsValid) return false;
            localBoundary.Transform(toLocal);

            var localBoundaryOnXY = WorkPlaneHelper.CreateCurveOnWorldXY(localBoundary, tolerance);
            if (localBoundaryOnXY == null || !localBoundaryOnXY.IsValid || !localBoundaryOnXY.IsClosed) return false;

            if (!CurvePolyline2d.TryCreate(localBoundaryOnXY, tolerance, maxAngleStepDegrees, maxSegmentLength, out var poly2d))
                return false;

            ctx = new WorkPlaneContext
            {
                ToLocal = toLocal,
                ToWorld = toWorld,
                LocalMesh = localMesh,
                Boundary2d = localBoundaryOnXY,
                BoundaryPolyline2d = poly2d
            };

            return true;
        }
    }
}
