// Stand-in of RhinoCommon's Rhino.Display.Text3d alignment (the rest of the class: Analysis/AnalysisMembers.cs); the text object added takes it over.
using Rhino.DocObjects;

namespace Rhino.Display
{
    public partial class Text3d
    {
        public TextHorizontalAlignment HorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment VerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;
    }
}
