using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>Object prompts as Rhino's, through the commands that rest on them.</summary>
    public class PickTests
    {
        [Fact]
        public void FadingStairAsksOnUntilTwoCurvesArePickedAndRefusesOneOnALockedLayer()
        {
            var doc = RhinoTest.MetreDoc();
            var a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(0, 5, -3), new Point3d(10, 5, -3));
            var locked = doc.Layers.Add("Locked", Color.Gray);
            doc.Layers[locked].IsLocked = true;
            var onLocked = doc.Objects.AddLine(new Line(new Point3d(0, 9, 0), new Point3d(10, 9, 0)), new ObjectAttributes { LayerIndex = locked });

            // _Enter with one curve asks again; with no input left the prompt cancels and nothing is built
            Assert.EndsWith("(no input: cancel)", RhinoTest.Run("_rsFadingStair " + a + " _Enter").TrimEnd());
            Assert.Equal(3, doc.Objects.Count);

            var output = RhinoTest.Run("_rsFadingStair " + onLocked + " " + a + " _Enter " + b);
            Assert.Contains("Object " + onLocked + " is not acceptable here.", output);
            var stair = (Brep)doc.Objects.Single(o => o.Geometry is Brep).Geometry;
            Assert.Equal(-3, stair.GetBoundingBox(true).Min.Z, 6);      // built between a and b
        }

        [Fact]
        public void RainFlowEndsWithItsMessageWhenNoTerrainIsPicked()
        {
            RhinoTest.NewDoc();
            var output = RhinoTest.Run("_rsRainFlowSimulation _Enter");
            Assert.Contains("No mesh to analyze.", output);
            Assert.DoesNotContain("Unhandled exception", output);
        }
    }
}
