/*
 * Checks the SmartWall commands by measuring the solids they leave and the data read back from
 * them. Walls are found by their Type user string, and WallInfo.FromObject reads the stored base
 * curve, width and internal cutters. Every wall is 200 wide and 3000 high, so a wall along the x
 * axis spans y -100 to 100, and the expected boxes follow from that half-width. An argument
 * written as id@x,y,z picks a wall at a given spot, which decides the end that the command moves.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SmartWallPlugin;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>SmartWall commands, typed through RunScript on a millimetre document.</summary>
    public class WallTests
    {
        /// <summary>
        /// Offset=0 centres the wall on the picked line, with half of the 200 width on each side.
        /// The trailing space lets points follow straight on.
        /// </summary>
        const string Size = "Width=200 Height=3000 Offset=0 Mode=Line ";

        static RhinoObject[] Walls(RhinoDoc doc) { return doc.Objects.FindByUserString("Type", "SmartWall", true); }
        static BoundingBox Box(RhinoDoc doc, Guid id) { return doc.Objects.FindId(id).Geometry.GetBoundingBox(true); }

        /// <summary>Draws one wall with rsWall and returns its id.</summary>
        static Guid Wall(RhinoDoc doc, string from, string to)
        {
            // Ids present before the run are remembered so the one new wall can be singled out;
            // Single fails if the command made none or several.
            var before = Walls(doc).Select(o => o.Id).ToList();
            RhinoTest.Run("_rsWall " + Size + from + " " + to + " _Enter");
            return Walls(doc).Single(o => !before.Contains(o.Id)).Id;
        }

        [Fact]
        public void RsWallDrawsChainedWallsMitredAtTheirCorner()
        {
            var doc = RhinoTest.NewDoc();
            // Two segments meeting at a right angle at 5000,0.
            RhinoTest.Run("_rsWall " + Size + "0,0,0 5000,0,0 5000,4000,0 _Enter");
            var walls = Walls(doc).OrderBy(o => o.Geometry.GetBoundingBox(true).Max.Y).ToArray();
            Assert.Equal(2, walls.Length);
            var first = walls[0].Geometry.GetBoundingBox(true);
            // 5100 is 5000 plus the 100 half-width of the second wall.
            Assert.Equal(new Point3d(0, -100, 0), first.Min, new PointComparer());
            Assert.Equal(new Point3d(5100, 100, 3000), first.Max, new PointComparer());   // grown to the outer corner of the joint
            // The second wall starts at x 4900, half its width left of its base line at x 5000.
            Assert.Equal(4900, walls[1].Geometry.GetBoundingBox(true).Min.X, 6);
            var info = WallInfo.FromObject(walls[1]);
            Assert.Equal(200, info.Width, 6);
            Assert.Equal(new Point3d(5000, 4000, 0), info.BaseCurve.PointAtEnd);
            Assert.Equal("W:200 H:3000", walls[1].Attributes.GetUserString("Info"));
        }

        [Fact]
        public void ArcSplineAndOffsetModesShapeTheBaseLine()
        {
            var doc = RhinoTest.NewDoc();
            // In Arc mode the third point lies on the arc; because the start and end are symmetric
            // about it, the domain midpoint lands exactly on 2000,1000.
            RhinoTest.Run("_rsWall " + Size + "Mode=Arc 0,0,0 4000,0,0 2000,1000,0 _Enter");
            var arc = WallInfo.FromObject(Walls(doc).Single()).BaseCurve;
            Assert.IsType<ArcCurve>(arc);
            Assert.Equal(0, arc.PointAt(arc.Domain.Mid).DistanceTo(new Point3d(2000, 1000, 0)), 6);

            doc = RhinoTest.NewDoc();
            RhinoTest.Run("_rsWall " + Size + "Mode=Spline 0,0,0 2000,1000,0 4000,0,0 _Enter");
            var spline = WallInfo.FromObject(Walls(doc).Single()).BaseCurve;
            Assert.Equal(new Point3d(4000, 0, 0), spline.PointAtEnd);
            Assert.True(spline.GetBoundingBox(true).Max.Y > 300);                             // bent toward the middle point

            doc = RhinoTest.NewDoc();
            // Offset=300 moves the wall's centre to |y| = 300, while its width stays 200.
            RhinoTest.Run("_rsWall " + Size + "Offset=300 0,0,0 4000,0,0 _Enter");
            var box = Walls(doc).Single().Geometry.GetBoundingBox(true);
            Assert.Equal(300, Math.Abs(box.Center.Y), 6);                                     // the wall runs 300 beside the picked line
            Assert.Equal(200, box.Max.Y - box.Min.Y, 6);

            doc = RhinoTest.NewDoc();
            // Three points give two chained segments, and both base lines must stay at |y| = 300.
            RhinoTest.Run("_rsWall " + Size + "Offset=300 0,0,0 4000,0,0 8000,0,0 _Enter");
            Assert.All(Walls(doc), o => Assert.Equal(300, Math.Abs(WallInfo.FromObject(o).BaseCurve.PointAtStart.Y), 6));   // a chained segment is offset once, from the picked corner
        }

        [Fact]
        public void ABranchMeetingAWallMidwayStopsAtItsNearSide()
        {
            var doc = RhinoTest.NewDoc();
            var host = Wall(doc, "0,0,0", "6000,0,0");
            // The branch is drawn down to y 50, inside the host's 100 half-width, and must be cut
            // back to y 100.
            var branch = Wall(doc, "3000,2000,0", "3000,50,0");
            Assert.Equal(100, Box(doc, branch).Min.Y, 6);                 // T joint: the branch runs to the host's near side, the host stays
            Assert.Equal(new Point3d(0, -100, 0), Box(doc, host).Min, new PointComparer());
        }

        [Fact]
        public void ConvertCurveTurnsPickedCurvesIntoWalls()
        {
            var doc = RhinoTest.NewDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(0, 3000, 0));
            // The line at x 0 from y 0 to 3000 gets a wall whose +x side lies at 100 and whose top
            // is at height 3000.
            RhinoTest.Run("_rsWall " + Size + "ConvertCurve " + line + " _Enter");
            var wall = Walls(doc).Single();
            Assert.Equal(new Point3d(100, 3000, 3000), wall.Geometry.GetBoundingBox(true).Max, new PointComparer());
        }

        [Fact]
        public void AddBooleanAbsorbsTheCutterIntoTheWall()
        {
            var doc = RhinoTest.NewDoc();
            var wall = Wall(doc, "0,0,0", "6000,0,0");
            var cutter = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(1000, -500, 0, 2000, 500, 2100)));
            // AddBoolean takes the wall and then the cutters; the cutter is removed from the
            // document and kept inside the wall.
            RhinoTest.Run("_rsWall AddBoolean " + wall + " " + cutter + " _Enter");
            Assert.Null(doc.Objects.FindId(cutter));
            var info = WallInfo.FromObject(doc.Objects.FindId(wall));
            Assert.Single(info.InternalCutters);
            Assert.Equal(1000, info.InternalCutters[0].GetBoundingBox(true).Min.X, 6);
        }

        [Fact]
        public void RsWallRemoveHoleDropsThePickedHole()
        {
            var doc = RhinoTest.NewDoc();
            var wall = Wall(doc, "0,0,0", "6000,0,0");
            var c1 = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(1000, -500, 0, 2000, 500, 2100)));
            var c2 = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(3000, -500, 0, 4000, 500, 2100)));
            // Two cutters are added, one at x 1000–2000 and one at 3000–4000.
            RhinoTest.Run("_rsWall AddBoolean " + wall + " " + c1 + " " + c2 + " _Enter");
            // The red copies of the holes appear during the command, ids unknown beforehand: a typed point picks the one nearest to it, as a click there does.
            Assert.Contains("Removed 1 holes.", RhinoTest.Run("_rsWallRemoveHole " + wall + " 3500,0,1000 _Enter"));
            // 3500,0,1000 lies inside the second cutter, so only the first remains.
            var info = WallInfo.FromObject(doc.Objects.FindId(wall));
            Assert.Equal(1000, info.InternalCutters.Single().GetBoundingBox(true).Min.X, 6);
            Assert.Single(doc.Objects);                                     // the red copies are gone
            Assert.Contains("Removed ALL holes.", RhinoTest.Run("_rsWallRemoveHole " + wall + " _Enter Yes"));   // Enter with no pick, then confirm
            Assert.Empty(WallInfo.FromObject(doc.Objects.FindId(wall)).InternalCutters);
        }

        [Fact]
        public void RsWallExtendRunsThePickedEndToTheBoundary()
        {
            var doc = RhinoTest.NewDoc();
            var bound = Wall(doc, "0,0,0", "6000,0,0");
            var target = Wall(doc, "3000,3000,0", "3000,1000,0");
            // The target is picked at 3000,1100, near its end at y 1000, so that end is moved and
            // the end at y 3000 stays.
            RhinoTest.Run("_rsWallExtend " + bound + " " + target + "@3000,1100,0 _Enter");
            var box = Box(doc, target);
            Assert.Equal(100, box.Min.Y, 6);                                 // down to the boundary's near side
            Assert.Equal(3000, box.Max.Y, 6);
            // The base curve ends on the boundary's centre line at y 0, while the solid stops at
            // the near side, y 100.
            Assert.Equal(new Point3d(3000, 0, 0), WallInfo.FromObject(doc.Objects.FindId(target)).BaseCurve.PointAtEnd);
            var plain = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1)));
            // A plain Brep given as the boundary is refused with a message.
            Assert.Contains("Boundary must created by rsWall", RhinoTest.Run("_rsWallExtend " + plain));
        }

        [Fact]
        public void RsWallJoinMeetsBothWallsAtTheirCrossing()
        {
            var doc = RhinoTest.NewDoc();
            var w1 = Wall(doc, "0,0,0", "3000,0,0");
            var w2 = Wall(doc, "5000,1000,0", "5000,4000,0");
            // Each wall is picked near the end to be moved: w1 near 3000,0 and w2 near 5000,1000.
            // Their base lines cross at 5000,0.
            RhinoTest.Run("_rsWallJoin " + w1 + "@2900,0,0 " + w2 + "@5000,1100,0");
            var info = WallInfo.FromObject(doc.Objects.FindId(w1));
            Assert.Equal(new Point3d(5000, 0, 0), info.BaseCurve.PointAtEnd);
            // 4899 leaves room for w1's solid stopping at w2's near side, x 4900.
            Assert.True(Box(doc, w1).Max.X > 4899);
            Assert.Equal(2, doc.Objects.Count());                            // only the two walls: no points or curves left behind
        }

        [Fact]
        public void WallInfoIsOnlyReadFromObjectsCarryingTheWallFlag()
        {
            var doc = RhinoTest.NewDoc();
            var plain = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1)));
            // A Brep without the wall flag gets a message rather than being read as a wall.
            Assert.Contains("Not a SmartWall.", RhinoTest.Run("_rsWallRemoveHole " + plain));
        }

        /// <summary>
        /// Treats points within 1e-6 of each other as equal. GetHashCode returns 0 for every point,
        /// so no pair is ruled unequal by its hash and every comparison falls to Equals.
        /// </summary>
        class PointComparer : System.Collections.Generic.IEqualityComparer<Point3d>
        {
            public bool Equals(Point3d a, Point3d b) { return a.DistanceTo(b) < 1e-6; }
            public int GetHashCode(Point3d p) { return 0; }
        }
    }
}
