/*
 * Defines drafting options: arrow curve shape, arrowhead style, which ends carry arrows, and line
 * pattern.
 */
namespace RenmeTor.Drafting
{
    public enum ArrowCurveType
    {
        Polyline,
        Smooth
    }

    public enum ArrowheadStyle
    {
        Triangle,
        OpenV
    }

    public enum ArrowLocation
    {
        None,
        Start,
        End,
        Both
    }

    public enum LineStyle
    {
        Continue,
        Dash,
        DashDot,
        Center
    }
}
