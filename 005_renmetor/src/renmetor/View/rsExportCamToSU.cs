/*
 * Copies the active viewport's camera to the clipboard as a small JSON object, with positions
 * converted to millimetres. RunCommand reads the eye, target and up vector, then takes one of
 * three projection branches. Parallel views report the visible frustum height. Two-point views
 * report a vertical field of view and shift the target to the middle of an off-centre frustum.
 * Ordinary perspective views derive the field of view from the 35 mm lens length.
 * rsImportCamFromSU reads the numbers back in the same order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Runtime;

namespace RenmeTor.View
{
  public class rsExportCamToSU : Rhino.Commands.Command
  {
    protected override void OnHelp()
    {
      string url = "https://www.help-docs.example/detail/65";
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
    public rsExportCamToSU()
    {
            Instance = this;
    }

    public static rsExportCamToSU Instance { get; private set; }
    public override string EnglishName => "rsExportCamToSU";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      var vp = doc.Views.ActiveView.ActiveViewport;

      // Get data
      var rawLocation = vp.CameraLocation;
      var rawTarget = vp.CameraTarget;
      var rawUp = vp.CameraUp;

      // This factor converts model units to millimetres, e.g. 1000 for a metre model. It scales
      // points and the view height, but never the up vector or angles.
      var unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);

      string mode_str = "Perspective";
      double outputFov = 0;
      double outputViewHeight = 0;

      var finalTargetPoint = rawTarget;

      if (vp.IsParallelProjection)
      {
        mode_str = "Parallel";
        // Only the bottom and top of the frustum are kept. Their difference, scaled to
        // millimetres, is the height the parallel view shows.
        vp.GetFrustum(out double _, out double _, out double b_b, out double b_t, out double _, out double _);
        outputViewHeight = (b_t - b_b) * unitScale; // visible height
      }
      else if (vp.IsTwoPointPerspectiveProjection)
      {
        mode_str = "TwoPoint";
        vp.GetFrustum(out double b_l, out double b_r, out double b_b, out double b_t, out double near_plane, out double _);
        // Twice the larger of the absolute top and bottom values gives a symmetric vertical extent
        // on the near plane. For example, bottom -0.2 and top 0.6 give 1.2, and with a near
        // distance of 1 the field of view is 2·atan(0.6), about 62 degrees.
        var vertical_size = Math.Max(Math.Abs(b_t), Math.Abs(b_b)) * 2.0;
        outputFov = RhinoMath.ToDegrees(2.0 * Math.Atan(vertical_size / (2.0 * near_plane)));

        var center_horizontal_size = (b_l + b_r) / 2.0;
        var center_vertical_size = (b_t + b_b) / 2.0;
        var distance_to_target = rawLocation.DistanceTo(rawTarget);
        // Near-plane offsets of the frustum centre are scaled out to the target distance. With the
        // centre 0.2 up, near 1 and the target 10 away, the target moves 2 along the up vector.
        var near_to_target_scale = distance_to_target / near_plane;
        var target_horizontal_offset = center_horizontal_size * near_to_target_scale;
        var target_vertical_offset = center_vertical_size * near_to_target_scale;
        var camera_right = Vector3d.CrossProduct(vp.CameraDirection, rawUp);
        // The right vector is unitized so the horizontal offset is applied in model units.
        camera_right.Unitize();
        finalTargetPoint = rawTarget + (rawUp * target_vertical_offset) + (camera_right * target_horizontal_offset);
      }
      else
      {
        mode_str = "Perspective";
        var lens = vp.Camera35mmLensLength;
        // 24 is the height of a 35 mm frame, so this is the vertical field of view. A 50 mm lens
        // gives 2·atan(0.24), about 27 degrees.
        outputFov = RhinoMath.ToDegrees(2.0 * Math.Atan(24.0 / (2.0 * lens)));
      }

      // Generate JSON text manually
      
      var finalEye = rawLocation * unitScale;
      var finalTarget = finalTargetPoint * unitScale;
      var finalUp = rawUp;
      
      // Invariant culture keeps decimal points as dots, and doubled braces produce literal braces.
      // The field order eye, target, up, fov, viewHeight is the positional order the importer
      // relies on. Whichever of fov or viewHeight the branch did not set stays 0.
      var outPerspString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{\"mode\":\"{0}\",\"eye\":[{1},{2},{3}],\"target\":[{4},{5},{6}],\"up\":[{7},{8},{9}],\"fov\":{10},\"viewHeight\":{11}}}", 
        mode_str, 
        finalEye.X, finalEye.Y, finalEye.Z, 
        finalTarget.X, finalTarget.Y, finalTarget.Z, 
        finalUp.X, finalUp.Y, finalUp.Z, 
        outputFov, 
        outputViewHeight);

      try
      {
        // A clipboard error is reported on the command line, yet the command still returns
        // Success.
        Clipboard.SetText(outPerspString);
        RhinoApp.WriteLine(($"已复制 {mode_str} 数据 (安全修正版)。"));
      }
      catch (Exception ex)
      {
         RhinoApp.WriteLine(("剪贴板错误: ") + ex.Message);
      }
      
      return Result.Success;
    }
  }
}
