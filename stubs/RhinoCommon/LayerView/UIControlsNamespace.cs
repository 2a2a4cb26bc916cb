// Stand-in of Rhino's Rhino.UI.Controls namespace: rsCloseObjLayer names it in a using directive and calls nothing in it.
namespace Rhino.UI.Controls
{
    internal static class NamespaceAnchor { }
}
