// Stand-in of RhinoCommon's Rhino.UI.Gumball namespace (named by rsWindow's usings; no member of it is called).
namespace Rhino.UI.Gumball
{
    public class GumballObject { }
}
