// Stand-in of Rhino's PackageManager command: no package server here, so it prints what it would do.
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands.StandIn
{
    /// <summary>-PackageManager [Search text] _Enter: prints the search it would run on the package server.</summary>
    public class PackageManagerCommand : Command
    {
        public override string EnglishName => "PackageManager";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (mode != RunMode.Scripted) { RhinoApp.WriteLine("PackageManager: window opened (stand-in: no package server here)."); return Result.Success; }
            while (true)
            {
                var go = new GetOption();
                go.SetCommandPrompt("PackageManager option");
                int search = go.AddOption("Search");
                go.AcceptNothing(true);
                if (go.Get() != GetResult.Option) return go.CommandResult() == Result.Nothing ? Result.Success : go.CommandResult();
                if (go.OptionIndex() != search) continue;
                var gs = new GetString();
                gs.SetCommandPrompt("Search for");
                if (gs.Get() != GetResult.String) return gs.CommandResult();
                RhinoApp.WriteLine("PackageManager: searching packages for \"" + gs.StringResult() + "\" (stand-in: no package server here).");
            }
        }
    }
}
