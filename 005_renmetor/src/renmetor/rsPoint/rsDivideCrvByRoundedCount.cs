/*
 * Places points along selected curves, using a segment count made by rounding each curve's length
 * divided by a reference spacing. The result is an even division whose spacing stays near the
 * reference. RunCommand converts the remembered spacing from meters into model units and runs a
 * selection loop with spacing and grouping options. It then divides each curve by its rounded
 * count, adds a point at each parameter and, if requested, groups that curve's points. The spacing
 * is stored back in meters in the static lastDivLength, so the next run of the command starts from
 * it.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenmeTor.rsPoint
{
  public class rsDivideCrvByRoundedCount : Command
  {
        protected override void OnHelp()
        {
            // 2. 指向 Command Info 里的网页
            string url = "https://www.help-center.example/detail/93";
            OpenUrl(url);
        }

        /// <summary>
        /// 辅助方法：安全地打开 URL
        /// </summary>
        private void OpenUrl(string url)
        {
            // Exceptions from launching the help address are printed to the command line instead
            // of leaving OnHelp.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 建议加上这行报错，方便调试
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
    public rsDivideCrvByRoundedCount()
    {  Instance = this;}

    public static rsDivideCrvByRoundedCount Instance { get; private set; }

        public override string EnglishName
    {
      get { return "rsDivideCrvByRoundedCount"; }
    }

    /// <summary>
    /// This value stays in meters whatever the model units are; it is converted with unitScale on
    /// the way in and on the way out.
    /// </summary>
    public static double lastDivLength = 1.5; // 默认 1.5米

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

      double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
      double angle_tol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
      // UnitScale from meters to model units gives the conversion factor, for example 1000 in a
      // millimeter model, so the 1.5 default appears as 1500.
      double unitScale = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
      string EN_start;
      string EN_input;
      string EN_Div;
      string EN_Group;
      string EN_NO;
      string EN_Yes;
      if (new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh"){
        EN_start = "本命令将用曲线长度除以输入的长度得到的值取整进行等分点";
        EN_input = "选取要近似等分的曲线";
        EN_Div = "参考间距";
        EN_Group = "群组";
        EN_NO = "否";
        EN_Yes = "是";
      }else{
        EN_start = "This command will divide points by rounding the value";
        EN_input = "Select the curve to be approximately divided";
        EN_Div = "RefDistance";
        EN_Group = "group";
        EN_NO = "No";
        EN_Yes = "Yes";
      }
    
      RhinoApp.WriteLine(EN_start, EnglishName);
      double divideLenthdefault = lastDivLength * unitScale;
      bool grouped = true;
      List<ObjRef> refObjs = new List<ObjRef>();
      // 选择曲线要分段或近似分段
      var go = new GetObject();
      go.SetCommandPrompt(EN_input);
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
      // The spacing option starts at the converted value and has a lower limit of 0.01 in model
      // units.
      OptionDouble divideLengthdefault = new OptionDouble(divideLenthdefault, true, 0.01);
      OptionToggle groupNeeded = new OptionToggle(grouped, $"{EN_NO}", $"{EN_Yes}");
      go.AddOptionDouble(EN_Div,ref divideLengthdefault);
      go.AddOptionToggle(EN_Group,ref groupNeeded);
      go.GroupSelect = true;
      go.SubObjectSelect = false;
      go.EnableClearObjectsOnEntry(false);
      go.EnableUnselectObjectsOnExit(false);
      go.DeselectAllBeforePostSelect = false;
      bool needPostSelect = false;
      while (true)
      {
          var get_rc = go.GetMultiple(1, 0);

          // After an option is changed, the prompt repeats with preselection turned off.
          if (get_rc == GetResult.Option)
          {
              go.EnablePreSelect(false, true);
              continue;
          }

          // Any result other than an option or objects, such as Escape, ends the command with
          // Cancel.
          if (get_rc != GetResult.Object)
              return Result.Cancel;

          for (int i = 0; i < go.ObjectCount; i++)
          {
              refObjs.Add(go.Object(i));
          }

          // When the objects came from preselection, needPostSelect records it and the prompt runs
          // once more with preselection turned off.
          if (go.ObjectsWerePreselected)
          {
              needPostSelect = true;
              go.EnablePreSelect(false, true);
              continue;
          }

          break;
      }
      if (go.CommandResult() != Result.Success)
      {
          go.EnablePreSelect(false, true);   // 再兜底一次
          return go.CommandResult();
      }
      // When preselection was involved, the picked objects are deselected again and the view is
      // redrawn.
      if (needPostSelect)
      {
          for (int i = 0; i < go.ObjectCount; i++)
          {
              var ro = go.Object(i).Object();
              if (ro != null)
                  ro.Select(false);
          }

          doc.Views.Redraw();
      }
      // Option values are read only after the loop, so the last value shown at the prompt is the
      // one used.
      divideLenthdefault = divideLengthdefault.CurrentValue;
      grouped = groupNeeded.CurrentValue;
      List<Curve> baseCurves = new List<Curve>();
      foreach (ObjRef objRef in go.Objects())
      {
        Curve curve = objRef.Curve();
        if (curve is not null)
          baseCurves.Add(curve);
      }
      // 遍历每个选择的曲线分段
      lastDivLength = divideLenthdefault / unitScale;
      // The spacing has already been stored back in meters at this point; for example, 1500 in a
      // millimeter model is saved as 1.5.
      foreach (Curve curve in baseCurves)
      {
        List<Guid> newObjs = new List<Guid>();
        // Math.Round rounds halves to even by default: a curve of length 12 with spacing 3 gives 4
        // segments, while 7.5 over 3 gives 2.5, which rounds to 2.
        int div_count = (int)Math.Round(curve.GetLength() / divideLenthdefault, 0);
        // With includeEnds set, an open curve divided into 4 segments yields 5 parameters, both
        // ends included.
        double[] divParams = curve.DivideByCount(div_count, true);
        // A null or empty parameter array adds no points; this happens, for example, when a curve
        // shorter than half the spacing rounds to 0 segments.
        if ((divParams != null) && (divParams.Length != 0))
        {
          foreach (var Param in divParams)
                {
                    Point3d ptOnCurve = curve.PointAt(Param);
                    Guid newpt = RhinoDoc.ActiveDoc.Objects.AddPoint(ptOnCurve);
                    newObjs.Add(newpt);
                }
        }
        // When grouping is on, one group per curve holds that curve's points.
        if (grouped) {
            doc.Groups.Add(newObjs);}
            }
      return Result.Success;
    }
  }
}
