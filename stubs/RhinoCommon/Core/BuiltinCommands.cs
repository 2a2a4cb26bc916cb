// Stand-in of Rhino's own commands that plug-ins run through RunScript: each does the plainest thing (every Command class in this assembly is registered as a Rhino command).
using System.Linq;
using Rhino.Commands;
using Rhino.Input.Custom;

namespace Rhino.Commands.StandIn
{
    /// <summary>ShowToolbar: shows a toolbar of the opened toolbar files; prints its buttons.</summary>
    public class ShowToolbarCommand : Command
    {
        public override string EnglishName => "ShowToolbar";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Toolbar to show");
                if (gs.Get() != Input.GetResult.String) return gs.CommandResult();
                var bar = RhinoApp.ToolbarFiles.SelectMany(f => f.Toolbars).FirstOrDefault(t => string.Equals(t.Name, gs.StringResult(), System.StringComparison.OrdinalIgnoreCase));
                if (bar == null) { RhinoApp.WriteLine("Toolbar \"" + gs.StringResult() + "\" not found."); return Result.Failure; }
                RhinoApp.WriteLine("Toolbar " + bar.Name + " shown (" + bar.Macros.Length + " buttons).");
                return Result.Success;
            }
        }
    }
}
