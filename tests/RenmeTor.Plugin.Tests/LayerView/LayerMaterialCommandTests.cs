/*
 * Tests for two layer commands: each builds a headless document with layers, a render material set
 * on layer "A", loose points and a block, runs the command as a script line through RhinoTest.Run,
 * then checks each object's layer and material attributes and the printed summary.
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
    public class LayerMaterialCommandTests
    {
        [Fact]
        public void MoveLayerObjsMovesEverythingOnThePickedLayersKeepingTheLook()
        {
            var doc = RhinoTest.NewDoc();
            int mat = doc.Materials.Add(new Material { Name = "Stone" });
            // "A" is the only layer with a render material, "B" only holds the block's inner
            // geometry, "Other" is a control that must stay as it is, and "Target" is where moved
            // objects land.
            int a = doc.Layers.Add("A", Color.Black), b = doc.Layers.Add("B", Color.Black), other = doc.Layers.Add("Other", Color.Black), target = doc.Layers.Add("Target", Color.Black);
            doc.Layers[a].RenderMaterialIndex = mat;
            var onA = doc.Objects.AddPoint(Point3d.Origin, new ObjectAttributes { LayerIndex = a });
            var alsoA = doc.Objects.AddPoint(new Point3d(1, 0, 0), new ObjectAttributes { LayerIndex = a });
            var untouched = doc.Objects.AddPoint(new Point3d(2, 0, 0), new ObjectAttributes { LayerIndex = other });
            // The definition's single point lives on layer B while its instance is placed on A, so
            // picking the instance brings in both A and B as source layers.
            int def = doc.InstanceDefinitions.Add("Blk", "", Point3d.Origin, new GeometryBase[] { new Rhino.Geometry.Point(Point3d.Origin) }, new[] { new ObjectAttributes { LayerIndex = b } });
            var inst = doc.Objects.AddInstanceObject(def, Transform.Identity, new ObjectAttributes { LayerIndex = a });

            // The instance id picks the object, _Enter ends the selection, and "Target" answers
            // the destination-layer prompt.
            var printed = RhinoTest.Run($"_rsMoveLayerObjs {inst} _Enter Target");

            Assert.Contains("2 source layers identified.", printed);
            foreach (var id in new[] { onA, alsoA, inst })
            {
                var at = doc.Objects.FindId(id).Attributes;
                Assert.Equal(target, at.LayerIndex);
                // Moving off A would lose A's material, so the object now takes its material from
                // itself, using A's material index.
                Assert.Equal(ObjectMaterialSource.MaterialFromObject, at.MaterialSource);
                Assert.Equal(mat, at.MaterialIndex);
            }
            var inner = doc.InstanceDefinitions[def].GetObjects()[0].Attributes;
            Assert.Equal(target, inner.LayerIndex);
            // The inner point moves to Target but came from B, which has no material, so no index
            // is baked onto it.
            Assert.Equal(-1, inner.MaterialIndex);
            Assert.Equal(other, doc.Objects.FindId(untouched).Attributes.LayerIndex);
        }

        [Fact]
        public void BlockObjectsToLayerMovesBlockContentsAndInstancesBakingTheirMaterial()
        {
            var doc = RhinoTest.NewDoc();
            int mat = doc.Materials.Add(new Material { Name = "Wood" });
            int a = doc.Layers.Add("A", Color.Black), target = doc.Layers.Add("Target", Color.Black);
            doc.Layers[a].RenderMaterialIndex = mat;
            int def = doc.InstanceDefinitions.Add("Blk", "", Point3d.Origin, new GeometryBase[] { new Rhino.Geometry.Point(Point3d.Origin) }, new[] { new ObjectAttributes { LayerIndex = a } });
            // This instance is added with no attributes, so it does not sit on layer A.
            var inst = doc.Objects.AddInstanceObject(def, Transform.Identity);
            var loose = doc.Objects.AddPoint(new Point3d(3, 0, 0), new ObjectAttributes { LayerIndex = a });

            var printed = RhinoTest.Run("_rsBlockObjectsToLayer Target");

            var inner = doc.InstanceDefinitions[def].GetObjects()[0].Attributes;
            Assert.Equal(target, inner.LayerIndex);
            // The inner geometry was on A, so A's material is baked onto it.
            Assert.Equal(mat, inner.MaterialIndex);
            Assert.Equal(ObjectMaterialSource.MaterialFromObject, inner.MaterialSource);
            var instAttr = doc.Objects.FindId(inst).Attributes;
            Assert.Equal(target, instAttr.LayerIndex);
            // The instance never took its look from A, so it moves without a baked material.
            Assert.Equal(-1, instAttr.MaterialIndex);
            // The point is on A but outside any block, so this command leaves it where it is.
            Assert.Equal(a, doc.Objects.FindId(loose).Attributes.LayerIndex);
            Assert.Contains("已处理 1 个图块定义，1 个图块引例", printed);
        }
    }
}
