/*
 * Selects those user-picked surfaces and polysurfaces whose total edge count equals a number the
 * user enters. RunCommand chooses prompt strings by interface language, asks for the count and
 * rejects values below 1. It then collects objects and selects each one whose Brep edge count
 * matches. Finally it reports how many objects were selected.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Linq;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Globalization;
using System.Security.Claims;

namespace RenmeTor.Select
{
  public class rsSelectBySrfEdgeCount: Command
  {

        protected override void OnHelp()
        {
            // 2. 指向 Command Info 里的网页
            string url = "https://www.help-center.example/detail/76";
            OpenUrl(url);
        }

        /// <summary>
        /// 辅助方法：安全地打开 URL
        /// </summary>
        private void OpenUrl(string url)
        {
            // Exceptions from launching the help address are written to the command line instead
            // of escaping OnHelp.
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
    /// <summary>
    /// Initializes a new instance of the rsSelectBySrfEdgeCount class.
    /// </summary>
    public rsSelectBySrfEdgeCount()
    {
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static rsSelectBySrfEdgeCount Instance
    {
      get; private set;
    }

    /// <returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "rsSelectBySrfEdgeCount";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string Num_text;
      string min_text;
      string Sel_text;
      string getMsg_text;
      // The interface language identifier is turned into a culture, and a two-letter name of "zh"
      // chooses the Chinese strings.
      if (new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh"){
        Num_text = "请输入要选择的面的边数";
        min_text = "边数不能少于1";
        Sel_text = "选择要根据边数进行筛选的面";
        getMsg_text = "成功选择了{0} 个边数为{1}的面";
      }else{
        Num_text = "Number of edges for the surfaces to select";
        min_text = "The number of edges must be at least 1.";
        Sel_text = "Select surfaces to selected by edgecount";
        getMsg_text = "Selected {0} surfaces with {1} edges.";
      }
      int edgeCount = 3;
      // The default of 3 stays if the prompt is accepted unchanged; a cancel ends the command.
      if (RhinoGet.GetInteger(Num_text, true, ref edgeCount) == Result.Cancel) return Result.Cancel;
     // A zero or negative count ends the command with Failure before any selection prompt appears.
     if(edgeCount < 1)
     {
            RhinoApp.WriteLine(min_text);
            return Result.Failure;
     }

      var go = new Rhino.Input.Custom.GetObject();
      go.SetCommandPrompt(Sel_text);
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep;
      go.SubObjectSelect = false;
      // Picking one member of a group picks the whole group.
      go.GroupSelect = true;
      go.GetMultiple(1, 0);
      var objects = go.Objects();
      int c = 0;
      foreach (var obj in objects)
        {
              // Surfaces and polysurfaces both yield a Brep; a reference that yields none is
              // skipped.
              Rhino.Geometry.Brep brep = obj.Brep();
              if (brep is not null)
              {
                // Edges are counted over the whole Brep, so a polysurface is compared by all of
                // its edges; a closed box has 12 edges and matches only when 12 is entered.
                Curve[] edges = brep.DuplicateEdgeCurves(false);
                
                if (edges.Length == edgeCount)
                {
                  // Matches are selected by object id and counted in c for the final message.
                  Rhino.RhinoDoc.ActiveDoc.Objects.Select(obj.ObjectId);
                  c++;
                }
              }
        }
      Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
      // The format string takes c as {0} and the requested edge count as {1}.
      Rhino.RhinoApp.WriteLine(getMsg_text , c, edgeCount);
      return Result.Success;
 }

}

}    
