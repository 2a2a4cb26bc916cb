/*
 * Scatters a requested number of random points over the selected curves, thins them by a closeness
 * tolerance and adds the result to the document. RunCommand asks in turn for curves, a point count
 * and a tolerance. The last count and tolerance are remembered in static fields as defaults for
 * the next run. It then samples the points, passes them to Rs_Functions.RemoveClosePoints and adds
 * the returned list.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Rhino.DocObjects;

namespace RenmeTor.rsPoint
{
  public class rsRandomPtsOnCrv: Command
  {
        protected override void OnHelp()
        {
            // 2. 指向 Command Info 里的网页
            string url = "https://www.help-center.example/detail/94";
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
    public rsRandomPtsOnCrv()
    { Instance = this; }
    public static rsRandomPtsOnCrv Instance {get; private set;}
    /// <summary>
    /// These statics hold the last count and tolerance, which become the prompt defaults on the
    /// next run.
    /// </summary>
    public static int lastRandomPtNum = 100;
    public static double lastDelTolNum = 0.5;
    public override string EnglishName => "rsRandomPtsOnCrv";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string CN_start;
      string CN_input;
      string CN_drs;
      string CN_tol;
      if (new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh"){
        CN_start = "{0}命令将在选择的曲线上生成指定数量的随机点";
        CN_input = "选取要生成随机点的曲线";
        CN_drs = "请输入随机点的数量";
        CN_tol = "请设置删除接近点公差值";
      }else{
        CN_start = "The {0} command will generate random pts on selected crvs";
        CN_input = "Select the curve to generate random pts";
        CN_drs = "Please enter the number  of the rabdom points";
        CN_tol = "Please set the tolerance value for removing close points";
      }

      RhinoApp.WriteLine(CN_start, EnglishName);
      // 选取要随机生成的曲线
      var getObject = new GetObject();
      getObject.SetCommandPrompt(CN_input);
      getObject.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;//只导入曲线
      getObject.SubObjectSelect = false;
      // At least one curve is required, with no upper limit; if the prompt does not succeed, its
      // result is returned.
      getObject.GetMultiple(1, 0);//至少选取一个曲线对象

      if (getObject.CommandResult() != Rhino.Commands.Result.Success)
        return getObject.CommandResult();
      // 输入生成的随机数量
      int randomPtNum = lastRandomPtNum;
      GetInteger getInteger = new GetInteger();
      getInteger.SetCommandPrompt(CN_drs);
      getInteger.SetDefaultInteger(randomPtNum);
      getInteger.Get();
      // The number is read before the result check, but lastRandomPtNum is only updated once that
      // check passes.
      randomPtNum = getInteger.Number();
      if (getInteger.CommandResult() != Rhino.Commands.Result.Success)
        return getInteger.CommandResult();
      lastRandomPtNum = randomPtNum;
      // 输入需要移除接近点的公差
      double delTolNum = lastDelTolNum;
      GetNumber getNumber = new GetNumber();
      getNumber.SetCommandPrompt(CN_tol);
      getNumber.SetDefaultNumber(delTolNum);  // 设置默认值
      getNumber.Get();
      // Unlike the count, the tolerance is stored in lastDelTolNum before its result is checked.
      lastDelTolNum = getNumber.Number();
      if (getNumber.CommandResult() != Rhino.Commands.Result.Success)
        return getNumber.CommandResult();
      // 确定选取的曲线
      List<Curve> inputCurves = new List<Curve>();
      foreach (ObjRef objRef in getObject.Objects())
      {
        Curve curve = objRef.Curve();
        if (curve is not null)
          inputCurves.Add(curve);
      }
      // 生成随机点
      Random random = new Random();
      List<Point3d> ptList = new List<Point3d>();
      // The loop runs until exactly randomPtNum points are gathered; a count of 0 or less skips it
      // entirely.
      while (ptList.Count < randomPtNum)
      {
                // Each point first picks a curve uniformly by index, so on average a short curve
                // receives as many points as a long one.
                int curveNum = random.Next(inputCurves.Count);
                Curve curve = inputCurves[curveNum];
                // 设置曲线参数范围为 0.0 到 1.0
                curve.Domain = new Interval(0.0, 1.0);
                // With the domain set to 0 to 1, NextDouble maps directly to a curve parameter, so
                // points follow the curve's parameterization rather than its arc length.
                double randomfactor = random.NextDouble();
                Point3d factorPt = curve.PointAt(randomfactor);
                ptList.Add(factorPt);
      }

      // 移除近似点
      ptList=Rs_Functions.Rs_Functions.RemoveClosePoints(ptList, lastDelTolNum);
      // add points
      doc.Objects.AddPoints(ptList);
      doc.Views.Redraw();
      // The reported count is the size of the list returned by RemoveClosePoints, which is the
      // list added to the document, not the requested number.
      if (new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
                {
                    Rhino.RhinoApp.WriteLine($"在所选曲线上生成了 {ptList.Count} 个随机点。");
                }
                else
                {
                    Rhino.RhinoApp.WriteLine($"generate {ptList.Count} pts on selected crv。");
                }
      return Result.Success;
    }
  }
}
