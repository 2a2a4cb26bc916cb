/*
 * Drives the rsDoor and rsWindow commands through scripted command lines and checks the geometry
 * they leave behind. Most tests build a 6 m wall with SmartWall and draw a closed rectangular
 * outline with Outline, on the wall's near face or elsewhere. They then run the command with the
 * ids of the outline and of the objects to cut. The results are checked through the bounding boxes
 * of new breps, gathered by Added, and through the cutters the wall stores, read with WallInfo.
 * Most expected values follow from the 200 wall thickness and the frame sizes given as command
 * options.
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
    /// <summary>rsDoor and rsWindow: parts built in outlines drawn on a wall face, openings handed to the walls.</summary>
    public class OpeningTests
    {
        /// <summary>A 6 m SmartWall along x, 200 thick (faces at y = ±100), 3 m high.</summary>
        static Guid SmartWall(RhinoDoc doc)
        {
            RhinoTest.Run("_rsWall Width=200 Height=3000 Offset=0 Mode=Line 0,0,0 6000,0,0 _Enter");
            // Single throws unless exactly one object carries the SmartWall user string, so each
            // wall needs its own fresh document from NewDoc.
            return doc.Objects.FindByUserString("Type", "SmartWall", true).Single().Id;
        }

        static Guid Outline(RhinoDoc doc, double x0, double z0, double x1, double z1, double y = -100)
        {
            // The five points close the rectangle in the plane at the given y, spanning x0..x1
            // along the wall and z0..z1 in height; the default y of -100 puts it on the wall's
            // near face.
            return doc.Objects.AddPolyline(new[] { new Point3d(x0, y, z0), new Point3d(x1, y, z0), new Point3d(x1, y, z1), new Point3d(x0, y, z1), new Point3d(x0, y, z0) });
        }

        static BoundingBox[] Added(RhinoDoc doc, params Guid[] input)
        {
            // Keeps every brep except the ids passed in, so the result is what a command added
            // plus any brep not excluded; outline polylines never match because they are not
            // breps.
            return doc.Objects.Where(o => !input.Contains(o.Id) && o.Geometry is Brep).Select(o => o.Geometry.GetBoundingBox(true)).ToArray();
        }

        [Fact]
        public void RsDoorHangsASingleLeafInTheWallAndHandsItTheOpening()
        {
            var doc = RhinoTest.NewDoc();
            var wall = SmartWall(doc);
            var outline = Outline(doc, 1000, 0, 2000, 2100);
            // The first _Enter ends the selection of outlines and the second ends the selection of
            // walls or breps to cut.
            RhinoTest.Run("_rsDoor FrameWdith=50 DoorType=Single " + outline + " _Enter " + wall + " _Enter");
            // The wall gets one internal cutter whose depth starts at the near face y = -100 and
            // runs 1.1 × 200 = 220, ending at 120, past the far face at 100.
            var cutter = WallInfo.FromObject(doc.Objects.FindId(wall)).InternalCutters.Single().GetBoundingBox(true);
            Assert.Equal(1000, cutter.Min.X, 6); Assert.Equal(2000, cutter.Max.X, 6); Assert.Equal(2100, cutter.Max.Z, 6);
            Assert.Equal(-100, cutter.Min.Y, 6); Assert.Equal(120, cutter.Max.Y, 6);         // from the face through the wall (1.1 thicknesses)
            var parts = Added(doc, wall, outline);
            Assert.All(parts, b => Assert.True(b.Min.Y >= -100 - 1e-6 && b.Max.Y <= 100 + 1e-6));                // frame, leaf and handles in the wall
            // With a frame width of 50 the leaf starts at 1000 + 50 = 1050 and tops out at 2100 -
            // 50 = 2050; its box is flat at y = 0.
            Assert.Contains(parts, b => Math.Abs(b.Min.Y) < 1e-6 && Math.Abs(b.Max.Y) < 1e-6 && Math.Abs(b.Min.X - 1050) < 1e-6 && Math.Abs(b.Max.Z - 2050) < 1e-6);   // the leaf, inside the frame, at the wall's middle
            // Exactly three boxes narrower than 150 and lying between 1000 and 1200 in height must
            // be found.
            Assert.Equal(3, parts.Count(b => b.Max.X - b.Min.X < 150 && b.Min.Z > 1000 && b.Max.Z < 1200));       // handle: plate and two grips 1.1 m up
        }

        [Fact]
        public void DoorTypesSplitTheLeafOrLeaveOnlyTheOpening()
        {
            var doc = RhinoTest.NewDoc();
            var wall = SmartWall(doc);
            var outline = Outline(doc, 1000, 0, 2000, 2100);
            RhinoTest.Run("_rsDoor FrameWdith=50 DoorType=Double " + outline + " _Enter " + wall + " _Enter");
            // Leaves are told apart as boxes flat at y = 0 that reach from below 1 to above 2000
            // in height.
            var leaves = Added(doc, wall, outline).Where(b => Math.Abs(b.Max.Y) < 1e-6 && Math.Abs(b.Min.Y) < 1e-6 && b.Max.Z > 2000 && b.Min.Z < 1).ToList();
            Assert.Equal(2, leaves.Count);                                                   // two equal leaves, split at the middle
            // The outline's middle is (1000 + 2000) / 2 = 1500, so one leaf ends there and the
            // other starts there.
            Assert.Contains(leaves, b => Math.Abs(b.Max.X - 1500) < 1e-6);
            Assert.Contains(leaves, b => Math.Abs(b.Min.X - 1500) < 1e-6);

            doc = RhinoTest.NewDoc();
            wall = SmartWall(doc);
            outline = Outline(doc, 1000, 0, 2000, 2100);
            // Openning adds no parts but still hands the wall its single cutter.
            RhinoTest.Run("_rsDoor DoorType=Openning " + outline + " _Enter " + wall + " _Enter");
            Assert.Empty(Added(doc, wall, outline));
            Assert.Single(WallInfo.FromObject(doc.Objects.FindId(wall)).InternalCutters);
            var open = doc.Objects.AddLine(new Point3d(0, -100, 0), new Point3d(0, -100, 1000));
            // A lone straight line stands in for a closed outline, and the command's output must
            // contain this message.
            Assert.Contains("Crvs are not plannar", RhinoTest.Run("_rsDoor " + open + " _Enter " + wall + " _Enter"));
            var away = Outline(doc, 1000, 0, 2000, 2100, -2050);                             // the probe reaches only the wall's near face
            Assert.Contains("没有找到相交的面", RhinoTest.Run("_rsDoor " + away + " _Enter " + wall + " _Enter"));
        }

        [Fact]
        public void RsWindowFramesGlassAndMullionsInTheWall()
        {
            var doc = RhinoTest.NewDoc();
            var wall = SmartWall(doc);
            // This brep spans y 200..400, clear of the outline's x range of 1000..2500, so it is a
            // selected target that the opening misses.
            var other = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(3000, 200, 0, 6000, 400, 3000)));
            var outline = Outline(doc, 1000, 900, 2500, 2100);
            RhinoTest.Run("_rsWindow FrameWidth=50 FrameThick=50 竖向划分=1 横向划分=1 " + outline + " _Enter " + wall + " " + other + " _Enter");
            var parts = Added(doc, wall, outline, other);
            // The outline's height of 900..2100 has its middle at 1500; the 50 band is centred
            // there at 1475..1525 and starts at 1000 + 50.
            Assert.Contains(parts, b => Math.Abs(b.Min.Z - 1475) < 1e-6 && Math.Abs(b.Max.Z - 1525) < 1e-6 && Math.Abs(b.Min.X - 1050) < 1e-6);                // the transom at mid-height, between the frame's sides
            Assert.All(parts, b => Assert.True(b.Min.Y >= -25 - 1e-6 && b.Max.Y <= 25 + 1e-6));                 // frame, mullions and glass at the wall's middle
            // Only the glass carries a render material, so Single picks it out.
            var glass = doc.Objects.Single(o => o.RenderMaterial != null);
            var pane = glass.Geometry.GetBoundingBox(true);                                                     // inside the outline by the frame width
            // Each side moves in by 50: 1000 + 50, 2500 - 50, 900 + 50 and 2100 - 50.
            Assert.Equal(1050, pane.Min.X, 6); Assert.Equal(2450, pane.Max.X, 6); Assert.Equal(950, pane.Min.Z, 6); Assert.Equal(2050, pane.Max.Z, 6);
            Assert.Equal("RailingGlass", glass.RenderMaterial.Name);
            Assert.Equal(0.75, doc.Materials[glass.Attributes.MaterialIndex].Transparency, 6);
            Assert.Single(WallInfo.FromObject(doc.Objects.FindId(wall)).InternalCutters);
            Assert.Equal(200, doc.Objects.FindId(other).Geometry.GetBoundingBox(true).Min.Y, 6);                 // a brep the opening misses stays whole
        }

        [Fact]
        public void AWindowTheWallsMissStandsAtItsOutline()
        {
            var doc = RhinoTest.NewDoc();
            var outline = Outline(doc, 0, 0, 1000, 1000);
            var far = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 5000, 0, 1000, 5200, 3000)));
            // No wall is selected here, only a brep lying 5100 beyond the outline's plane.
            RhinoTest.Run("_rsWindow FrameThick=40 " + outline + " _Enter " + far + " _Enter");
            var parts = Added(doc, outline, far);
            Assert.NotEmpty(parts);
            // A FrameThick of 40 around the outline's plane at y = -100 gives -120..-80.
            Assert.All(parts, b => Assert.True(b.Min.Y >= -120 - 1e-6 && b.Max.Y <= -80 + 1e-6));               // centred on the outline's plane
            // The glass material is still created, and only once, even though nothing is cut.
            Assert.Single(doc.RenderMaterials);
            Assert.Equal(5000, doc.Objects.FindId(far).Geometry.GetBoundingBox(true).Min.Y, 6);

            doc = RhinoTest.NewDoc();
            var wall = SmartWall(doc);
            var away = Outline(doc, 1000, 900, 2500, 2100, -2050);                            // the probe reaches only the wall's near face
            // Two outlines go in one run: one on the near face at x 3000..4000 and one at y =
            // -2050.
            RhinoTest.Run("_rsWindow FrameThick=40 " + Outline(doc, 3000, 900, 4000, 2100) + " " + away + " _Enter " + wall + " _Enter");
            Assert.Single(WallInfo.FromObject(doc.Objects.FindId(wall)).InternalCutters);          // only the window in the wall cuts it
            // The far window's parts lie within -2050 ± 20, its 40 frame thickness centred on its
            // outline.
            Assert.Contains(Added(doc, wall), b => b.Min.Y >= -2070 - 1e-6 && b.Max.Y <= -2030 + 1e-6);   // the other stands at its outline
        }
    }
}
