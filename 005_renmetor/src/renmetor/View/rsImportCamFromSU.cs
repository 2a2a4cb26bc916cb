/*
 * Applies a camera stored as text on the clipboard to the active viewport. RunCommand reads the
 * clipboard and takes the projection mode from a quoted mode word. It pulls every number out of
 * the text with a regular expression and uses the first eleven, by position, as eye, target, up,
 * field of view and view height, converting millimetre values back to model units. It then
 * rebuilds either a parallel camera or a perspective one, optionally turned into two-point
 * perspective.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Display;
using System.Diagnostics;

namespace RenmeTor.View
{
  public class rsImportCamFromSU : Rhino.Commands.Command
  {
    protected override void OnHelp()
    {
      string url = "https://www.help-docs.example/detail/64";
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
    public rsImportCamFromSU()
    {
            Instance = this;
    }

    public static rsImportCamFromSU Instance { get; private set; }
    public override string EnglishName => "rsImportCamFromSU";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      string t = "";
      // Any clipboard exception ends with Failure. Text that is blank or lacks the word eye is
      // treated as no data and cancels.
      try { t = Clipboard.GetText(); }
      catch { return Result.Failure; }

      if (string.IsNullOrWhiteSpace(t) || !t.Contains("eye"))
      {
        RhinoApp.WriteLine("无数据");
        return Result.Cancel;
      }

      // The pattern matches signed decimals with an optional exponent anywhere in the text. Values
      // are read purely by position, so the fields must arrive in the exporter's order.
      Regex rx = new Regex(@"[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?");

      Point3d eyePoint = Point3d.Origin;
      Point3d targetPoint = Point3d.Origin;
      Vector3d camUp = Vector3d.ZAxis;
      double fov = 35.0;
      double viewH = 0.0;
      string camMode = "Perspective"; 

      // If neither quoted mode word appears, Perspective is used, including for text with no mode
      // at all.
      if (t.Contains("\"Parallel\"")) camMode = "Parallel";
      else if (t.Contains("\"TwoPoint\"")) camMode = "TwoPoint";
      else camMode = "Perspective";

      MatchCollection matches = rx.Matches(t);

      try
      {
        int count = matches.Count;
        // Fewer than eleven numbers means an incomplete camera and returns Failure. Numbers after
        // the eleventh are ignored.
        if (count < 11) return Result.Failure;

        var nums = new double[count];
        for (int i = 0; i < count; i++) nums[i] = double.Parse(matches[i].Value, System.Globalization.CultureInfo.InvariantCulture);

        // 计算单位转换因子：导出数据以毫米(Millimeters)为单位，导入给 Rhino 必须还原成当前模型的单位！
        double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        
        // 坐标点严格应用单位换算
        eyePoint = new Point3d(nums[0], nums[1], nums[2]) * unitScale;
        targetPoint = new Point3d(nums[3], nums[4], nums[5]) * unitScale;
        
        // 方向向量不允许被缩放
        camUp = new Vector3d(nums[6], nums[7], nums[8]);
        
        // 视场角无需缩放，视区高度与坐标点同为毫米，需换算
        fov = nums[9];
        // For example, a 2000 mm height in a metre model becomes 2.
        viewH = nums[10] * unitScale;
      }
      catch 
      { 
        return Result.Failure; 
      }

      // --- 执行设置 ---
      var vp = doc.Views.ActiveView.ActiveViewport;
      
      var fovRads = RhinoMath.ToRadians(fov);
      // This inverts the exporter's field-of-view formula: 27 degrees gives 24/(2·tan 13.5°),
      // about 50 mm.
      var focalLength = 24.0 / (2.0 * Math.Tan(fovRads / 2.0));

      string vpName = vp.Name;

      if (camMode == "Parallel")
      {
          // The camera is placed while the viewport is in perspective, then switched to a
          // non-symmetric parallel frustum.
          vp.SetProjection(DefinedViewportProjection.Perspective, vpName, true);
          
          vp.SetCameraLocations(targetPoint, eyePoint);
          vp.CameraUp = camUp;
          vp.ChangeToParallelProjection(false);

          var vi = new Rhino.DocObjects.ViewportInfo(vp);
          double halfH = viewH / 2.0;
          // The half width follows the viewport's aspect. A height of 2 at aspect 1.5 gives a
          // frustum from -1.5 to 1.5 by -1 to 1, keeping the near and far distances.
          double halfW = halfH * vi.FrustumAspect;
          vi.SetFrustum(-halfW, halfW, -halfH, halfH, vi.FrustumNear, vi.FrustumFar);
          vp.SetViewProjection(vi, true);
      }
      else
      {
          vp.ChangeToPerspectiveProjection(true, focalLength);
          vp.SetCameraLocations(targetPoint, eyePoint);
          vp.CameraUp = camUp;
          vp.Camera35mmLensLength = focalLength;

          if (camMode == "TwoPoint")
          {
              var dist = eyePoint.DistanceTo(targetPoint);
              // Two-point mode is applied after the lens and camera are set, with world Z as the
              // vertical. The camera locations are set again afterwards, and a text dot marks the
              // target point in the document.
              vp.ChangeToTwoPointPerspectiveProjection(dist, Vector3d.ZAxis, focalLength);
              vp.SetCameraLocations(targetPoint, eyePoint);
              doc.Objects.AddTextDot("RealTargetHeight", targetPoint);
          }
      }

      doc.Views.ActiveView.Redraw();
      RhinoApp.WriteLine(("已同步相机: ") + camMode);

      return Result.Success;
    }
  }
}
