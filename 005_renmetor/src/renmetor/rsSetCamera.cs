/*
 * Places a perspective camera at eye height above a point picked on a surface and aims it at a
 * second picked point. RunCommand refuses parallel viewports and asks for a surface, then
 * constrains the first pick to that surface. It raises the picked point 1.7 times a unit factor
 * along world Z and takes the target with a rubber line drawn from the raised point. Only after
 * both picks succeed does it change the active viewport to a 30 mm perspective, move the camera
 * and set its direction.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;

namespace RenmeTor
{
    public class rsSetCamera : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.help-docs.example/detail/66";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsSetCamera()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsSetCamera Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "rsSetCamera";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string commandInfo, viewError, getPointSrfInfo, getPointSrfInfo1, getPointSrfInfo2, warning, completing;

            // Only a culture whose two-letter code is zh selects the Chinese prompts.
            if (new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                commandInfo = "本命令将根据你指定的位置放置摄像机";
                viewError = "平行视图无法设置人视视角";
                getPointSrfInfo = "请选取一个用来放置摄像机位置点的曲面";
                getPointSrfInfo1 = "请选取一个点作为摄像机位置点";
                getPointSrfInfo2 = "请选取一个点作为摄像机位置点";
                warning = "没选中任何点";
                completing = "命令成功放置了摄像机";
            }
            else
            {
                commandInfo = "This command will place the camera according to the position you specified";
                viewError = "Parallel view can't be set for human view.";
                getPointSrfInfo = "Please select a surface on which to place the camera position point";
                getPointSrfInfo1 = "Please select a point as the camera position point";
                getPointSrfInfo2 = "Please select a point as the target point";
                warning = "There's no point selected.";
                completing = "This command successfully placed the camera.";
            }

            RhinoApp.WriteLine(commandInfo, EnglishName);
            var activeVp = doc.Views.ActiveView.ActiveViewport;

            // A parallel viewport ends the command before any prompt appears.
            if (activeVp.IsParallelProjection)
            {
                RhinoApp.WriteLine(viewError);
                return Result.Failure;
            }


            RhinoGet.GetOneObject(getPointSrfInfo, false, ObjectType.Surface, out var objRef);
            // A cancelled or failed surface pick is recognised only by a null object reference.
            if (objRef == null) { return Result.Failure; }
            var srf = objRef.Surface();

            Point3d pt0;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(getPointSrfInfo1);
                // The camera point is held on the chosen surface, with picking off the surface
                // disabled.
                gp.Constrain(srf, false);
                if (gp.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine(warning);
                    // A cancelled pick returns the getter's own command result, so pressing Escape
                    // reports a cancel rather than Failure.
                    return gp.CommandResult();
                }
                pt0 = gp.Point();
            }
            //模型ScaleFactor，以各自单位计量。如果模型单位为m(=1)时，则高度为1.7米
            var tower_scale_factor = Rs_Functions.Rs_Functions.ConvertFromMeters(1.0);

            var p0 = pt0;
            // The offset goes straight up world Z regardless of the surface normal, so on a sloped
            // or vertical surface the eye still rises vertically.
            p0.Transform(Transform.Translation(Vector3d.ZAxis * 1.7 * tower_scale_factor));
            Point3d pt1;
            using (var gp1 = new GetPoint())
            {
                gp1.SetCommandPrompt(getPointSrfInfo2);
                gp1.SetBasePoint(p0, true);
                // While the target is being picked, a line from the raised eye point to the cursor
                // previews the viewing direction.
                gp1.DynamicDraw +=
                  (sender, e) => e.Display.DrawLine(p0, e.CurrentPoint, Color.DarkRed);
                if (gp1.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine(warning);
                    return gp1.CommandResult();
                }
                pt1 = gp1.Point();
            }

            // The viewport switches to a symmetric frustum with a 30 mm lens. The location is then
            // moved without touching the target, and the direction call updates the target to lie
            // along the new direction.
            activeVp.ChangeToPerspectiveProjection(true, 30.0);
            activeVp.SetCameraLocation(p0, false);
            activeVp.SetCameraDirection(new Vector3d(pt1 - p0), true);
            doc.Views.Redraw();

            RhinoApp.WriteLine(completing, EnglishName);
            return Result.Success;
        }
    }
}
