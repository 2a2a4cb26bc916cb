using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandsCreatedBehindTheCheckRunFromATypedLine()
        {
            var doc = RhinoTest.NewDoc();
            var id = doc.Objects.AddLine(new Point3d(5, 5, 0), new Point3d(6, 5, 0));

            RhinoTest.Run("_rsMoveToOrigin 5,5,0");

            var line = (LineCurve)doc.Objects.FindId(id).Geometry;
            Assert.Equal(Point3d.Origin, line.PointAtStart);
            Assert.Equal(new Point3d(1, 0, 0), line.PointAtEnd);
        }
    }
}
