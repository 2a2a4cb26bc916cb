// Stand-in of Rhino's one-call prompts (RhinoCommon Rhino.Input.RhinoGet), built on the stand-in Get classes.
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public static partial class RhinoGet
    {
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(prompt);
                gp.AcceptNothing(acceptNothing);
                gp.Get();
                point = gp.Result() == GetResult.Point ? gp.Point() : Point3d.Unset;
                return gp.CommandResult();
            }
        }

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(acceptNothing);
                go.GeometryFilter = filter;
                go.Get();
                rhObject = go.Result() == GetResult.Object ? go.Object(0) : null;
                return go.CommandResult();
            }
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(acceptNothing);
                go.GeometryFilter = filter;
                go.GetMultiple(1, 0);
                rhObjects = go.Result() == GetResult.Object ? go.Objects() : null;
                return go.CommandResult();
            }
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) { return GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue); }
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt(prompt);
                gn.AcceptNothing(acceptNothing);
                if (outputNumber != RhinoMath.UnsetValue) gn.SetDefaultNumber(outputNumber);
                gn.SetLowerLimit(lowerLimit, false);
                gn.SetUpperLimit(upperLimit, false);
                if (gn.Get() == GetResult.Number) outputNumber = gn.Number();
                return gn.CommandResult();
            }
        }

        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber) { return GetInteger(prompt, acceptNothing, ref outputNumber, int.MinValue, int.MaxValue); }
        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber, int lowerLimit, int upperLimit)
        {
            using (var gi = new GetInteger())
            {
                gi.SetCommandPrompt(prompt);
                gi.AcceptNothing(acceptNothing);
                gi.SetDefaultInteger(outputNumber);
                gi.SetLowerLimit(lowerLimit, false);
                gi.SetUpperLimit(upperLimit, false);
                if (gi.Get() == GetResult.Number) outputNumber = gi.Number();
                return gi.CommandResult();
            }
        }

        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt(prompt);
                gs.AcceptNothing(acceptNothing);
                if (!string.IsNullOrEmpty(outputString)) gs.SetDefaultString(outputString);
                if (gs.Get() == GetResult.String) outputString = gs.StringResult();
                return gs.CommandResult();
            }
        }

        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(acceptNothing);
                int off = go.AddOption(offPrompt), on = go.AddOption(onPrompt);
                if (go.Get() == GetResult.Option) boolValue = go.OptionIndex() == on;
                return go.CommandResult();
            }
        }
    }
}
