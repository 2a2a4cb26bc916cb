/*
 * Drives the layer commands through their command-line strings on fresh documents and checks the
 * resulting layer and object attributes. Each test sets up a few layers, objects or block
 * definitions, then runs one command through RhinoTest.Run. Any picked object ids are passed in
 * the command string, followed by _Enter. The asserts cover both what must change and what must be
 * left alone, such as locked layers, layers that already have a material, layers that match no
 * rule, and objects with their own material.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests.LayerView
{
    public class LayerCommandTests
    {
        /// <summary>
        /// Returns the new object's id so tests can pass it to a command as a pick or look it up
        /// again.
        /// </summary>
        static Guid AddPointOn(RhinoDoc doc, int layer, double x = 0)
        {
            return doc.Objects.AddPoint(new Point3d(x, 0, 0), new ObjectAttributes { LayerIndex = layer });
        }

        [Fact]
        public void RandomColourGoesOnlyToBlackLayers()
        {
            var doc = RhinoTest.NewDoc();
            int black = doc.Layers.Add("Black", Color.Black), red = doc.Layers.Add("Red", Color.Red);

            RhinoTest.Run("_rsAssignRandomColorToLayer");

            // The red layer must keep its exact colour. The black one only has to stop being
            // black, since the new colour is random.
            Assert.Equal(Color.Red.ToArgb(), doc.Layers[red].Color.ToArgb());
            Assert.NotEqual(Color.Black.ToArgb(), doc.Layers[black].Color.ToArgb());
        }

        [Fact]
        public void CloseObjLayerHidesThePickedObjectsUnlockedLayers()
        {
            var doc = RhinoTest.NewDoc();
            int open = doc.Layers.Add("Open", Color.Black), locked = doc.Layers.Add("Locked", Color.Black);
            doc.Layers[locked].IsLocked = true;
            var a = AddPointOn(doc, open);
            var b = AddPointOn(doc, locked);

            // Both objects are picked. Only the layer of the object on the unlocked layer is
            // expected to be hidden.
            RhinoTest.Run($"_rsCloseObjLayer {a} {b} _Enter");

            Assert.False(doc.Layers[open].IsVisible);
            Assert.True(doc.Layers[locked].IsVisible);
        }

        [Fact]
        public void SegColoursFollowTheFirstMatchingRule()
        {
            var doc = RhinoTest.NewDoc();
            int tree = doc.Layers.Add("Tree_01", Color.Black);
            int both = doc.Layers.Add("Building Wall", Color.Black); // "wall" is rule 1, "building" rule 2
            int none = doc.Layers.Add("xyz", Color.Black);

            var printed = RhinoTest.Run("_rsAutoSegColorToLayer");

            // Tree_01 gets the tree colour. Building Wall gets the grey expected from the wall
            // rule, since the first matching rule wins over building.
            Assert.Equal(Color.FromArgb(4, 200, 3).ToArgb(), doc.Layers[tree].Color.ToArgb());
            Assert.Equal(Color.FromArgb(120, 120, 120).ToArgb(), doc.Layers[both].Color.ToArgb());
            Assert.Equal(Color.Black.ToArgb(), doc.Layers[none].Color.ToArgb());
            // The count is 2: the two matched layers, with the unmatched xyz layer left out.
            Assert.Contains("Updated colors for 2 layers", printed);
        }

        [Fact]
        public void MergeLayersMovesObjectsAndBlockContentsThenDeletesTheSources()
        {
            var doc = RhinoTest.NewDoc();
            int a = doc.Layers.Add("A", Color.Black), b = doc.Layers.Add("B", Color.Black), c = doc.Layers.Add("C", Color.Black);
            var pa = AddPointOn(doc, a);
            var pb = AddPointOn(doc, b);
            // The block definition's only point sits on source layer B, so the merge must also
            // reach into block definitions.
            int def = doc.InstanceDefinitions.Add("Blk", "", Point3d.Origin, new GeometryBase[] { new Rhino.Geometry.Point(Point3d.Origin) }, new[] { new ObjectAttributes { LayerIndex = b } });

            // Source layers are comma-separated, followed by the target layer.
            RhinoTest.Run("_rsMergeLayers A,B C");

            Assert.Equal(c, doc.Objects.FindId(pa).Attributes.LayerIndex);
            Assert.Equal(c, doc.Objects.FindId(pb).Attributes.LayerIndex);
            Assert.Equal(c, doc.InstanceDefinitions[def].GetObjects()[0].Attributes.LayerIndex);
            // The target layer becomes current, and both source layers are expected to be gone, so
            // Find returns -1.
            Assert.Equal(c, doc.Layers.CurrentLayerIndex);
            Assert.Equal(-1, doc.Layers.Find("A", true));
            Assert.Equal(-1, doc.Layers.Find("B", true));
        }

        [Fact]
        public void LayerMaterialIsPinnedOnLayerDrivenObjectsAndBlockContents()
        {
            var doc = RhinoTest.NewDoc();
            int mat = doc.Materials.Add(new Material { Name = "Stone" });
            int lay = doc.Layers.Add("Walls", Color.Black);
            doc.Layers[lay].RenderMaterialIndex = mat;
            var byLayer = AddPointOn(doc, lay);
            // This object takes its material from itself with index -1. The test expects that
            // index to stay -1.
            var own = doc.Objects.AddPoint(new Point3d(1, 0, 0), new ObjectAttributes { LayerIndex = lay, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = -1 });
            int def = doc.InstanceDefinitions.Add("Blk", "", Point3d.Origin, new GeometryBase[] { new Rhino.Geometry.Point(Point3d.Origin) }, new[] { new ObjectAttributes { LayerIndex = lay } });
            var inst = doc.Objects.AddInstanceObject(def, Transform.Translation(5, 0, 0));

            // Only the block instance is picked. The asserts still expect the by-layer point to be
            // pinned to the layer's material, along with the point inside the block.
            RhinoTest.Run($"_rsAssignLayerMaterialToObj {inst} _Enter");

            var pinned = doc.Objects.FindId(byLayer).Attributes;
            Assert.Equal(ObjectMaterialSource.MaterialFromObject, pinned.MaterialSource);
            Assert.Equal(mat, pinned.MaterialIndex);
            Assert.Equal(-1, doc.Objects.FindId(own).Attributes.MaterialIndex);
            var inner = doc.InstanceDefinitions[def].GetObjects()[0].Attributes;
            Assert.Equal(ObjectMaterialSource.MaterialFromObject, inner.MaterialSource);
            Assert.Equal(mat, inner.MaterialIndex);
        }

        [Fact]
        public void RandomMaterialsGoOnlyToLayersWithoutOne()
        {
            var doc = RhinoTest.NewDoc();
            int mat = doc.Materials.Add(new Material { Name = "Kept" });
            int has = doc.Layers.Add("Has", Color.Black);
            doc.Layers[has].RenderMaterialIndex = mat;
            int bare = doc.Layers.Add("Bare", Color.Black);

            // Bare has no render material, while Has keeps the material it already had.
            RhinoTest.Run("_rsAssignRandomMaterialToLayers");

            Assert.Equal(mat, doc.Layers[has].RenderMaterialIndex);
            var given = doc.Materials[doc.Layers[bare].RenderMaterialIndex];
            // The new material is named after its layer with the RM- prefix, and it must be a
            // different material from the kept one.
            Assert.Equal("RM-Bare", given.Name);
            Assert.NotEqual(mat, doc.Layers[bare].RenderMaterialIndex);
        }
    }
}
