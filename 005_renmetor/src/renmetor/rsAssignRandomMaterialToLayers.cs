/*
 * Gives each layer that has no render material a new material with a random diffuse colour. Each
 * such layer gets its own material, named "RM-" plus the layer's full path, which is added to the
 * document's material table and linked through the layer's material index. Layers that already
 * have a material are left alone. Afterwards the views are redrawn and two messages are printed.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor
{
    public class rsAssignRandomMaterialToLayers : Command
    {
        public rsAssignRandomMaterialToLayers()
        {
            Instance = this;
        }
        // The only instance of this command.
        // 为所有没有分配材质的图层随机赋予材质
        public static rsAssignRandomMaterialToLayers Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get
            {
                return "rsAssignRandomMaterialToLayers";
            }
        }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //output
            int LanguageIdentifier = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            // As in the other commands, Rhino's interface language chooses Chinese text for "zh"
            // and English for everything else.
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageIdentifier);
            string TwoLetterISOLanguageName = cultureInfo.TwoLetterISOLanguageName;
            string string_m;
            string string_d5;
            if (TwoLetterISOLanguageName == "zh")
            {
                string_m = "随机材质已经分配给所有未设置材质的图层";
                string_d5 = "如果D5不识别材质，请随便复制粘贴一个物体即可";
            }
            else
            {
                string_m = "Random material has been assigned to all layers with no material set";
                string_d5 = "If D5 doesn't recognize the material, just choose any object copy and paste it";
            }
            //获取图层
            Rhino.DocObjects.Tables.LayerTable layers= doc.Layers;

            //随机器初始化
            Random random = new Random();

            //有图层没有分配材质则生成随机材质并分配
            foreach (var layer in layers)
            {
                Rhino.DocObjects.Layer l =  layer as Rhino.DocObjects.Layer;
                // An index of -1 means the layer has no material, which is the only case handled
                // here. Each colour channel comes from Next(256), so it falls between 0 and 255,
                // and the three-argument FromArgb leaves alpha fully opaque. The unseeded Random
                // gives different colours on each run.
                if (l.RenderMaterialIndex == -1)
                {
                    //build random color
                    System.Drawing.Color randomColor = System.Drawing.Color.FromArgb(random.Next(256), random.Next(256), random.Next(256));
                    //build a layer material
                    int newIndex = doc.Materials.Add();
                    // The material is fetched back from the table by the index that Add returned.
                    // CommitChanges writes the new colour and name into that table entry before
                    // the layer is pointed at the index.
                    Rhino.DocObjects.Material newMaterial = doc.Materials[newIndex];
                    //set material color
                    newMaterial.DiffuseColor = randomColor;
                    //set material name
                    newMaterial.Name = "RM-" + l.FullPath;
                    //inform rhino the material has been changed
                    newMaterial.CommitChanges();
                    //assign material to layer
                    l.RenderMaterialIndex = newIndex;
                }
            }

            //redraw view port
            doc.Views.Redraw();
            
            RhinoApp.WriteLine(string_m);
            RhinoApp.WriteLine(string_d5);
            //output
            return Result.Success;
        }
    }

}
