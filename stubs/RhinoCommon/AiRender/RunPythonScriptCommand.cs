// Stand-in of Rhino's RunPythonScript command: Rhino's Python is not rebuilt, so it reports the script it did not run.
using System.IO;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands.StandIn
{
    public class RunPythonScriptCommand : Command
    {
        public override string EnglishName => "RunPythonScript";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Python script to run");
            if (gs.Get() != GetResult.String) return gs.CommandResult();
            var path = gs.StringResult();
            if (!File.Exists(path)) { RhinoApp.WriteLine("RunPythonScript: file not found: " + path); return Result.Failure; }
            RhinoApp.WriteLine("RunPythonScript: " + path + " (" + File.ReadAllLines(path).Length + " lines) not run: Rhino's Python is not here.");
            return Result.Failure;
        }
    }
}
