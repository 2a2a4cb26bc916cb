// Stand-in of Rhino's render change queue namespace (RhinoCommon Rhino.Render.ChangeQueue): the namespace only, imported but not used by the callers.
namespace Rhino.Render.ChangeQueue
{
    public abstract partial class ChangeQueue { }
}
