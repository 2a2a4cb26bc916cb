/*
 * Checks rsPickMaterial, which opens the material of the object that was clicked, including parts
 * nested inside block instances. Each test builds materials and geometry in a new document, then
 * runs the command with a typed point or an object id. It reads which material id
 * RenderMaterial.LastOpenedInEditor recorded. The boxes span y 0 to 1 and z 0 to 1, so a typed z
 * of 1 lands on their top faces.
 */
using System;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    public class PickMaterialTests
    {
        /// <summary>
        /// Returns the index of the new material, which serves both as a MaterialIndex and to look
        /// up the material's Id.
        /// </summary>
        static int AddMaterial(Rhino.RhinoDoc doc, string name) { return doc.Materials.Add(new Material { Name = name }); }
        static Brep Box(double x0, double x1) { return new Box(new BoundingBox(x0, 0, 0, x1, 1, 1)).ToBrep(); }

        /// <summary>A block of two boxes: one with its own material (Red), one taking its block's (MaterialFromParent); the
        /// instance at x = 10 carries Blue; a plain box stands beside it. A click on each box inside the block (a typed point)
        /// opens that box's material.</summary>
        [Fact]
        public void RsPickMaterialOpensTheMaterialOfThePartClickedInsideABlock()
        {
            var doc = RhinoTest.NewDoc();
            int red = AddMaterial(doc, "Red"), blue = AddMaterial(doc, "Blue");
            // The boxes at x 0–1 and 2–3 in the definition become 10–11 and 12–13 once the
            // instance is moved by 10; the plain box at 14–15 lies outside the block.
            int def = doc.InstanceDefinitions.Add("Pair", "", Point3d.Origin, new GeometryBase[] { Box(0, 1), Box(2, 3) }, new[]
            {
                new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = red },
                new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromParent }
            });
            doc.Objects.AddInstanceObject(def, Transform.Translation(10, 0, 0), new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = blue });
            doc.Objects.AddBrep(Box(14, 15));

            // 10.5 hits the first box, whose own Red material wins over the Blue carried by the
            // instance.
            string printed = RhinoTest.Run("_rsPickMaterial 10.5,0.5,1");
            Assert.Equal(doc.Materials[red].Id, RenderMaterial.LastOpenedInEditor);
            Assert.Contains("Successfully picked and jumped to material: Red", printed);

            // 12.5 hits the second box, which takes its material from its parent, so the
            // instance's Blue opens, and the Materials panel must be showing afterwards.
            RhinoTest.Run("_rsPickMaterial 12.5,0.5,1");
            Assert.Equal(doc.Materials[blue].Id, RenderMaterial.LastOpenedInEditor);
            Assert.True(Rhino.UI.Panels.IsPanelVisible(Rhino.UI.PanelIds.Materials));
        }

        [Fact]
        public void RsPickMaterialPassesOverACurveWhoseBoxHoldsTheClick()
        {
            var doc = RhinoTest.NewDoc();
            int red = AddMaterial(doc, "Red"), blue = AddMaterial(doc, "Blue");
            // The line runs from the origin to 1,1,1, so its bounding box is the same unit cube as
            // the box. A click at 10.5,0.5,1 falls inside both, and the command must pass over the
            // curve's Blue to reach the box's Red.
            int def = doc.InstanceDefinitions.Add("Boxed", "", Point3d.Origin, new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 1, 1)), Box(0, 1) }, new[]
            {
                new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = blue },
                new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = red }
            });
            doc.Objects.AddInstanceObject(def, Transform.Translation(10, 0, 0));

            RhinoTest.Run("_rsPickMaterial 10.5,0.5,1");
            Assert.Equal(doc.Materials[red].Id, RenderMaterial.LastOpenedInEditor);
        }

        [Fact]
        public void LayerMaterialsNoMaterialAndABlockPickedWithoutAClick()
        {
            var doc = RhinoTest.NewDoc();
            int green = AddMaterial(doc, "Green");
            int layer = doc.Layers.Add(new Rhino.DocObjects.Layer { Name = "Walls", Color = Color.Gray, RenderMaterialIndex = green });
            var onLayer = doc.Objects.AddBrep(Box(0, 1), new ObjectAttributes { LayerIndex = layer, MaterialSource = ObjectMaterialSource.MaterialFromLayer });
            var plain = doc.Objects.AddBrep(Box(5, 6));

            // Passing an id instead of a point picks the object directly, and the material is then
            // found through the layer.
            RhinoTest.Run("_rsPickMaterial " + onLayer);
            Assert.Equal(doc.Materials[green].Id, RenderMaterial.LastOpenedInEditor);

            // An object with default attributes has no material of its own to open, so a message
            // is printed.
            Assert.Contains("uses Rhino's default material", RhinoTest.Run("_rsPickMaterial " + plain));

            int def = doc.InstanceDefinitions.Add("One", "", Point3d.Origin, Box(0, 1), new ObjectAttributes());
            var block = doc.Objects.AddInstanceObject(def, Transform.Translation(20, 0, 0));
            // A block given by id carries no click point to choose a part with, and it gets a
            // message instead.
            Assert.Contains("do not use box selection", RhinoTest.Run("_rsPickMaterial " + block));
        }
    }
}
