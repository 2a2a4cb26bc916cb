using System;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor
{
    public class rsJoinMeshesByMaterials : Command
    {
        public rsJoinMeshesByMaterials()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        // the only instance of the rsJoinMeshesByMaterials command.
        public static rsJoinMeshesByMaterials Instance { get; private set; }

        // The command name as it appears on the Rhino command line.
        public override string EnglishName => "rsJoinMeshesByMaterials";

        /// <summary>
        /// Meshes sharing the same render material hash are merged into one mesh, and the source
        /// objects are deleted.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Get all mesh objects in the Rhino document
            var rhinoDoc = doc;
            var meshes = rhinoDoc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.Mesh);

            // Group the meshes by their materials
            var meshGroups = meshes.GroupBy(m =>m.GetMaterial(true).RenderMaterial?.RenderHash);

            // Join meshes with the same material
            foreach (var group in meshGroups)
            {
                // Get materails
                var material = group.ElementAt(0).GetMaterial(true).RenderMaterial;

                // Create a new mesh with the first mesh in the group
                var joinedMesh = new Rhino.DocObjects.ObjRef(rhinoDoc, group.ElementAt(0).Id).Mesh();


                // Add the other meshes in the group to the joined mesh
                for (int i = 0; i < group.Count(); i++)
                {
                    // get tempMesh from Rhino Docment by ObjRef
                    var tempObjRef = new Rhino.DocObjects.ObjRef(rhinoDoc, group.ElementAt(i).Id);

                    // covert to MeshshObject
                    var tempMeshObject = tempObjRef.Mesh();
                    // sum Meshes
                    if (i > 0 && tempMeshObject != null && tempMeshObject.IsValid)
                        joinedMesh.Append(tempMeshObject);

                    // Delete old meshObject
                    rhinoDoc.Objects.Delete(tempObjRef, true, true);

                }

                // Add joineMesh Object to Rhino.Doc
                var newId = rhinoDoc.Objects.AddMesh(joinedMesh);

                // set joinedMesh's material
                rhinoDoc.Objects.ModifyRenderMaterial(newId, material);

                // Redraw
                rhinoDoc.Views.Redraw();
            }

            // Return Succeed
            return Result.Success;
        }
    }
}
