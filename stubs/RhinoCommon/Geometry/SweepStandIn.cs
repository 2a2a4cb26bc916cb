// Part of the Rhino stand-in (RhinoCommon): SweepOneRail / SweepTwoRail, carrying the shapes along the rails into point-grid NURBS surfaces.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public class SweepOneRail
{
    Vector3d m_up = Vector3d.Unset;
    public double AngleToleranceRadians { get; set; } = 0.0174532925199433;
    public double SweepTolerance { get; set; } = StandInGeo.Tol;
    public bool ClosedSweep { get; set; }
    public bool GlobalShapeBlending { get; set; }
    public int MiterType { get; set; }
    public void SetRoadlikeUpDirection(Vector3d up) => m_up = up;
    public Brep[] PerformSweep(Curve rail, Curve crossSection) => PerformSweep(rail, new[] { crossSection });
    /// <summary>
    /// AngleToleranceRadians, GlobalShapeBlending and MiterType never reach this sweep, unlike
    /// Rhino's sweeper, which uses them; SweepTwoRail likewise ignores AngleToleranceRadians.
    /// </summary>
    public Brep[] PerformSweep(Curve rail, IEnumerable<Curve> crossSections) => BrepStandInMembers.Sweep1(rail, crossSections.ToList(), m_up, ClosedSweep, SweepTolerance);
}

public class SweepTwoRail
{
    public double AngleToleranceRadians { get; set; } = 0.0174532925199433;
    public double SweepTolerance { get; set; } = StandInGeo.Tol;
    public bool ClosedSweep { get; set; }
    public Brep[] PerformSweep(Curve rail1, Curve rail2, Curve crossSection) => PerformSweep(rail1, rail2, new[] { crossSection });
    public Brep[] PerformSweep(Curve rail1, Curve rail2, IEnumerable<Curve> crossSections) => BrepStandInMembers.Sweep2(rail1, rail2, crossSections.ToList(), ClosedSweep, SweepTolerance);
}
