/*
 * Exports picked objects to a .skp file, grouped by layer. Each object is wrapped in its own
 * block, and the blocks on one layer are gathered into a block named by that layer's full path.
 * One instance of every layer block is inserted and selected, and then ExportSelected writes to
 * the path chosen in a save dialog. Everything added for the export is removed in the finally
 * block, whether the dialog is cancelled, the export fails or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.FileIO;
using System.Globalization;
using System.Windows.Forms;

namespace RenmeTor
{
    public class rsSuExport : Command
    {
        protected override void OnHelp() {

            string url = "https://docs.example/detail/63";
            OpenUrl(url);
        }
        private void OpenUrl(string url) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsSuExport()
        {
            Instance = this;
        }

        ///<summary>The only instance of the rsSuExport command.</summary>
        public static rsSuExport Instance { get; private set; }

        public override string EnglishName => "rsSuExport";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string guideForSelecting;
            string guideForSelectCount;
            string guideForChoosePath;

            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            if (isZh)
            {
                guideForSelecting = "选择物件导出Su：";
                guideForSelectCount = "成功选择物件数量：{0}";
                guideForChoosePath = "选择导出路径";
            }
            else
            {
                guideForSelecting = "Please select objects to export su ";
                guideForSelectCount = "You successfully selected objects";
                guideForChoosePath = "Choose export file path";
            }

            List<ObjRef> objRefList = new List<ObjRef>();
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(guideForSelecting);
                go.GetMultiple(1, 0);
                go.DisablePreSelect();
                
                // Anything other than a pick of objects ends the command with Failure.
                if (go.Result() != GetResult.Object)
                    return Result.Failure;

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    objRefList.Add(go.Object(i));
                }
            }
            RhinoApp.WriteLine(guideForSelectCount, objRefList.Count.ToString());

            // Records the full path of every layer in the active document before any block is
            // added.
            List<string> layerPaths = new List<string>();
            for (int i = 0; i < RhinoDoc.ActiveDoc.Layers.Count; i++)
            {
                var layer = RhinoDoc.ActiveDoc.Layers[i];
                string layerPath = layer.FullPath;
                layerPaths.Add(layerPath);
            }

            List<int> tempInstanceDefinitionIndices = new List<int>();
            List<int> InternalInstanceDefinitionIndices = new List<int>();
            List<Guid> tempObjectIds = new List<Guid>();

            try
            {
                foreach (string path in layerPaths)
                {
                    int layerIndex = doc.Layers.FindByFullPath(path, -1);
                    List<GeometryBase> blockObjects = new List<GeometryBase>();
                    for (int i = 0; i < objRefList.Count; i++)
                    {
                        ObjRef objRef = objRefList[i];
                        // Each layer is compared with every picked object, so an object goes into
                        // the block of the layer it sits on.
                        if (objRef.Object().Attributes.LayerIndex == layerIndex)
                        {
                            // Each object becomes its own definition, named by its id string and
                            // carrying its geometry and attributes; a reference to it with the
                            // identity transform keeps the object in place.
                            int InternalIndex = doc.InstanceDefinitions.Add(objRef.ObjectId.ToString(), objRef.ObjectId.ToString(), Point3d.Origin, objRef.Geometry(), objRef.Object().Attributes);
                            InternalInstanceDefinitionIndices.Add(InternalIndex);

                            InstanceReferenceGeometry instance = new InstanceReferenceGeometry(doc.InstanceDefinitions[InternalIndex].Id, Transform.Identity);
                            blockObjects.Add(instance);
                        }
                    }

                    if (blockObjects.Count > 0)
                    {
                        // Layer blocks are made only for layers that hold picked objects. For
                        // example, three objects with two on one layer and one on another give
                        // three per-object definitions, two layer definitions and two inserted
                        // instances.
                        int instanceDefinitionIndex = doc.InstanceDefinitions.Add(path, path, new Point3d(0,0,0), blockObjects);
                        tempInstanceDefinitionIndices.Add(instanceDefinitionIndex);
                    }
                }

                for(int i = 0; i < tempInstanceDefinitionIndices.Count; i++)
                {
                    Guid newObjId = doc.Objects.AddInstanceObject(tempInstanceDefinitionIndices[i], Transform.Identity);
                    tempObjectIds.Add(newObjId);
                }


                doc.Objects.UnselectAll();
                // Only the new instances are selected, because ExportSelected writes just the
                // selection.
                doc.Objects.Select(tempObjectIds, true);

                using (var saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = "SKP Files (*.skp)|*.skp";
                    saveFileDialog.Title = guideForChoosePath;

                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        string exportPath = saveFileDialog.FileName;
                        try
                        {
                            doc.ExportSelected(exportPath);
                            RhinoApp.WriteLine("导出成功");
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"导出失败: {ex.Message}");
                        }
                    }
                }    
            }
            finally
            {
                // Cleanup runs in order: inserted instances first, then layer definitions, then
                // per-object definitions, each list from last to first. This way instances go
                // before the layer blocks they use, and those go before the blocks they contain.
                // Each failed delete is swallowed so the remaining deletes still run.
                foreach (var objId in tempObjectIds)
                {
                    try { doc.Objects.Delete(objId, true); } catch { }
                }

                for (int i = tempInstanceDefinitionIndices.Count - 1; i >= 0; i--)
                {
                    try { doc.InstanceDefinitions.Delete(tempInstanceDefinitionIndices[i], true, true); } catch { }
                }
                for (int i = InternalInstanceDefinitionIndices.Count - 1; i >= 0; i--)
                {
                    try { doc.InstanceDefinitions.Delete(InternalInstanceDefinitionIndices[i], true, true); } catch { }
                }

                // Clears the selection, so the original objects end up unselected after the
                // export.
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }    

            return Result.Success;
        }

    }
}
