/*
 * Calls the private static CreateCroppedMesh through reflection on a blank 3 by 3 height map. It
 * checks that the mesh has four faces and that every normal points up.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using Rhino.Geometry;
using RsEarth;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>The terrain mesh built from a stitched Terrain-RGB height map (image rows run north to south).</summary>
    public class TerrainGeneratorTests
    {
        [Fact]
        public void TheTerrainMeshFacesUp()
        {
            using (var heights = new Bitmap(3, 3, PixelFormat.Format24bppRgb))
            {
                var crop = new TerrainGenerator.PixelRect { Width = 3, Height = 3 };
                var build = typeof(TerrainGenerator).GetMethod("CreateCroppedMesh", BindingFlags.NonPublic | BindingFlags.Static);
                // The argument array must match that method's parameters in order and type, or
                // Invoke throws.
                var mesh = (Mesh)build.Invoke(null, new object[] { heights, crop, 1.0, 1, 1.0, CancellationToken.None });
                // 3 by 3 pixels give 2 by 2 quads, so four faces.
                Assert.Equal(4, mesh.Faces.Count);
                Assert.All(mesh.Normals, n => Assert.True(n.Z > 0));
            }
        }
    }
}
