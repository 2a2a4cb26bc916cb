using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>A library model made with Rhino3dm: in millimetres, a 1000 x 400 x 500 box at (1000..2000, 0..400, 200..700) on
    /// layer "Chairs" (render material "Wood", whose texture is embedded in the file) taking its material from the layer,
    /// and an instance of the nested block "Leg" (a line inside the box).</summary>
    static class LibraryModel
    {
        public static string Write(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var file = new File3dm();
            file.Settings.ModelUnitSystem = UnitSystem.Millimeters;

            string texture = Path.Combine(Path.GetTempPath(), "wood.png");
            using (var bmp = new Bitmap(4, 4)) bmp.Save(texture);
            file.EmbeddedFiles.Add(texture);
            File.Delete(texture);
            var wood = new Material { Name = "Wood" };
            wood.SetBitmapTexture("/nowhere/textures/wood.png");
            file.AllMaterials.Add(wood);
            file.AllLayers.Add(new Rhino.DocObjects.Layer { Name = "Default", Color = Color.Black });
            file.AllLayers.Add(new Rhino.DocObjects.Layer { Name = "Chairs", Color = Color.Red, RenderMaterialIndex = 0 });

            var box = new Box(new BoundingBox(1000, 0, 200, 2000, 400, 700)).ToBrep();
            file.Objects.AddBrep(box, new ObjectAttributes { LayerIndex = 1, MaterialSource = ObjectMaterialSource.MaterialFromLayer });
            int leg = file.AllInstanceDefinitions.Add("Leg", "leg", Point3d.Origin, new LineCurve(new Point3d(1500, 200, 200), new Point3d(1500, 200, 300)), new ObjectAttributes { LayerIndex = 1 });
            file.Objects.AddInstanceObject(leg, Transform.Identity);

            string path = Path.Combine(folder, name + ".3dm");
            file.Write(path, 7);
            return path;
        }
    }
}
