/*
 * Removes chosen holes (cutter Breps) from a SmartWall and rebuilds the wall. The wall's cutters
 * are added to the document as temporary red Breps, and the prompt only lets the user select
 * those. Each temporary object is mapped back to its position in InternalCutters. Selected holes
 * are dropped from the list, while pressing Enter offers to clear them all after a confirmation
 * dialog. The temporary objects are then deleted, and a changed wall is passed to
 * WallSolver.UpdateNeighborInDoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Eto.Forms;

namespace SmartWallPlugin
{
    public class rsWallRemoveHole : Rhino.Commands.Command
    {
        protected override void OnHelp() {

            string url = "https://docs.example/detail/49";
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
        public override string EnglishName => "rsWallRemoveHole";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // 1. Pick Wall
            Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select SmartWall to remove holes");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Rhino.Commands.Result.Success) return Rhino.Commands.Result.Cancel;

            WallInfo wall = WallInfo.FromObject(go.Object(0).Object());
            if (wall == null) {
                RhinoApp.WriteLine("Not a SmartWall.");
                return Rhino.Commands.Result.Failure;
            }

            // A wall with a null or empty cutter list ends with Success because there is nothing
            // to remove.
            if (wall.InternalCutters == null || wall.InternalCutters.Count == 0) {
                RhinoApp.WriteLine("This wall has no holes/cuts.");
                return Rhino.Commands.Result.Success;
            }

            // 2. Temporarily Show Holes as RED Objects
            List<Guid> tempObjects = new List<Guid>();
            Rhino.DocObjects.ObjectAttributes attr = new Rhino.DocObjects.ObjectAttributes();
            attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            attr.ObjectColor = System.Drawing.Color.Red;

            // Use Mode Normal so they are visible
            attr.Mode = Rhino.DocObjects.ObjectMode.Normal;

            // Store the index of each temp object to map back
            Dictionary<Guid, int> guidToIndexMap = new Dictionary<Guid, int>();

            // Starts the hole prompt from an empty selection.
            doc.Objects.UnselectAll();

            // Each non-null cutter becomes a red, selectable Brep, and its new id is mapped to its
            // index; a null entry gets no object and so can never be chosen.
            for (int i = 0; i < wall.InternalCutters.Count; i++) {
                Brep b = wall.InternalCutters[i];
                if (b == null) continue;

                Guid tempGuid = doc.Objects.AddBrep(b, attr);
                tempObjects.Add(tempGuid);
                guidToIndexMap[tempGuid] = i; // Save index mapping
            }
            doc.Views.Redraw();

            // 3. Select Holes to Remove
            Rhino.Input.Custom.GetObject goHole = new Rhino.Input.Custom.GetObject();
            goHole.SetCommandPrompt("Select holes (red objects) to remove (Press Enter to delete all)");
            goHole.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;

            // Only allow selecting our temp holes
            goHole.SetCustomGeometryFilter((rhObject, geometry, componentIndex) => {
                return tempObjects.Contains(rhObject.Id);
            });

            // Allow pressing Enter to confirm or Select
            goHole.AcceptNothing(true);
            // Asks for at least one object with no upper limit; because of AcceptNothing, pressing
            // Enter returns Nothing instead, which leads to the remove-all branch.
            goHole.GetMultiple(1, 0);

            bool modified = false;

            if (goHole.Result() == Rhino.Input.GetResult.Object) {
                // Collect indices of the selected holes
                HashSet<int> removeIndices = new HashSet<int>();
                foreach (var objRef in goHole.Objects()) {
                    if (guidToIndexMap.TryGetValue(objRef.ObjectId, out int index)) {
                        removeIndices.Add(index);
                    }
                }

                // Keep only the holes that were not selected
                List<Brep> remaining = new List<Brep>();
                // Example: cutters [A, B, C] with B's red copy picked give removeIndices {1} and
                // remaining [A, C]; null entries never enter the set, so they stay in the list.
                for (int i = 0; i < wall.InternalCutters.Count; i++) {
                    if (!removeIndices.Contains(i)) {
                        remaining.Add(wall.InternalCutters[i]);
                    }
                }
                wall.InternalCutters = remaining;
                modified = true;
                RhinoApp.WriteLine(string.Format("Removed {0} holes.", removeIndices.Count));
            }
            else if (goHole.Result() == Rhino.Input.GetResult.Nothing) {
                // Confirm delete all
                DialogResult result = Eto.Forms.MessageBox.Show("Remove ALL holes on this wall?", "Confirm", Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Question);
                if (result == Eto.Forms.DialogResult.Yes) {
                    wall.InternalCutters.Clear();
                    modified = true;
                    RhinoApp.WriteLine("Removed ALL holes.");
                }
            }

            // 4. Cleanup and Update
            foreach (var guid in tempObjects) {
                doc.Objects.Delete(guid, true);
            }

            if (modified) {
                var solver = new WallSolver(doc);
                // Ensure profiles exist
                if (wall.LeftCurve == null) {
                    var tol = doc.ModelAbsoluteTolerance;
                    wall.LeftCurve = wall.BaseCurve.Offset(Plane.WorldXY, wall.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
                    wall.RightCurve = wall.BaseCurve.Offset(Plane.WorldXY, -wall.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
                }

                // The wall record, now holding the shortened cutter list and both side curves,
                // goes to the solver to update the document.
                solver.UpdateNeighborInDoc(wall, wall.LeftCurve, wall.RightCurve);
                doc.Views.Redraw();
            }

            return Rhino.Commands.Result.Success;
        }
    }
}
