/*
 * Joins two existing SmartWalls that the user picks one after the other. Each pick is read as a
 * wall record through WallInfo.FromObject, and the point where each wall was clicked is kept. Both
 * records and both points then go to WallSolver.JoinTwoWalls inside one undo record. The click
 * points matter because the prompts ask the user to pick the side of each wall to keep. Prompts
 * switch to Chinese when Rhino's UI language code is "zh".
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input.Custom;


namespace SmartWallPlugin
{
    public class rsWallJoin : Rhino.Commands.Command
    {
        protected override void OnHelp() {

            string url = "https://docs.example/detail/51";
            OpenUrl(url);
        }
        private void OpenUrl(string url) {
            try {
                // UseShellExecute hands the address to the operating system's default handler; a
                // failure is only reported on the command line, so asking for help never throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public override string EnglishName => "rsWallJoin";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            var language = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            // Only the two-letter language code is compared, so any Chinese locale gets the
            // Chinese prompts and every other language gets English.
            var tip_Select_First_Wall = language.TwoLetterISOLanguageName=="zh" ? "选择第一个要延伸的墙体" : "Select first wall to join (Pick the side you want to KEEP)";
            var tip_This_Not_SmartWall = language.TwoLetterISOLanguageName == "zh" ? "墙体不是由rsWall创建的" : "This is not a SmartWall.";

            // 1. Select first wall
            GetObject go1 = new GetObject();
            go1.SetCommandPrompt(tip_Select_First_Wall);
            go1.GeometryFilter = ObjectType.Brep;
            go1.SubObjectSelect = false;
            // Objects already selected before the command starts are accepted as the first pick.
            go1.EnablePreSelect(true, true);
            go1.Get();
            if (go1.CommandResult() != Rhino.Commands.Result.Success) return Rhino.Commands.Result.Cancel;

            ObjRef objRef1 = go1.Object(0);
            // FromObject yields null for a Brep that carries no wall data, and the command then
            // ends with Failure rather than Cancel.
            WallInfo wall1 = WallInfo.FromObject(objRef1.Object());
            if (wall1 == null) {
                RhinoApp.WriteLine(tip_This_Not_SmartWall);
                return Rhino.Commands.Result.Failure;
            }

            // Capture Point 1
            Point3d p1 = objRef1.SelectionPoint();
            // A preselected object has no click point, so the midpoint of the wall's base curve
            // stands in as the side to keep.
            if (p1 == Point3d.Unset) {
                p1 = wall1.BaseCurve.PointAtNormalizedLength(0.5);
            }

            // 2. Select second wall
            string tip_Select_Second_Wall = language.TwoLetterISOLanguageName == "zh" ? "选择另一个要延伸的墙体" : "Select second wall to join (Pick the side you want to KEEP)";
            GetObject go2 = new GetObject();
            go2.SetCommandPrompt(tip_Select_Second_Wall);
            go2.GeometryFilter = ObjectType.Brep;
            // Preselection is off for this prompt, so the selection left over from the first pick
            // cannot be taken as the second wall.
            go2.EnablePreSelect(false, true);
            go2.DeselectAllBeforePostSelect = true;

            // Rejects the first wall by its object id so it cannot be picked again.
            go2.SetCustomGeometryFilter((rhObj, geo, ci) =>
            {
                return rhObj.Id != wall1.ObjectId;
            });

            go2.Get();
            if (go2.CommandResult() != Rhino.Commands.Result.Success) return Rhino.Commands.Result.Cancel;

            ObjRef objRef2 = go2.Object(0);
            WallInfo wall2 = WallInfo.FromObject(objRef2.Object());
            if (wall2 == null) 
            {
                RhinoApp.WriteLine(tip_This_Not_SmartWall);
                return Rhino.Commands.Result.Failure;
            }

            string tip_Cannot_ItSELF= language.TwoLetterISOLanguageName == "zh" ? "墙体无法和自己相交" : "Cannot join a wall to itself."; 
            // 安全检查：确保不是选到同一堵墙
            if (wall1.ObjectId == wall2.ObjectId) 
            {
                RhinoApp.WriteLine(tip_Cannot_ItSELF);
                return Rhino.Commands.Result.Failure;
            }

            // Capture Point 2
            Point3d p2 = objRef2.SelectionPoint();
            if (p2 == Point3d.Unset) {
                p2 = wall2.BaseCurve.PointAtNormalizedLength(0.5);
            }

            // 3. Execute Join
            string tip_Join_Wall = language.TwoLetterISOLanguageName == "zh" ? "延伸相交墙体" : "Join SmartWalls";
            // Grouping all of the solver's edits under one undo record lets a single Undo revert
            // the whole join.
            uint sn = doc.BeginUndoRecord(tip_Join_Wall);
            try
            {
                WallSolver solver = new WallSolver(doc);
                solver.JoinTwoWalls(wall1, wall2, p1, p2);
                doc.Views.Redraw();
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("An error occurred during join: " + ex.Message);
                return Rhino.Commands.Result.Failure;
            }
            finally
            {
                // Runs in finally so the undo record is closed even when the solver throws and the
                // command returns Failure.
                doc.EndUndoRecord(sn);
            }

            return Rhino.Commands.Result.Success;
        }
    }
}
