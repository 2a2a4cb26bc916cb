/*
 * Draws the solver's live circles as an orange overlay while the packing animates. It keeps a
 * reference to the solver, so each redraw shows the node list as the latest Step left it, and it
 * widens the view bounds to cover every node centre.
 */
using Rhino.Display;
using Rhino.Geometry;

namespace CirclePackingPlugin
{
    public class CirclePackingConduit : DisplayConduit
    {
        private MeshCirclePackingSolver _solver;

        public CirclePackingConduit(MeshCirclePackingSolver solver)
        {
            _solver = solver;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            foreach (var node in _solver.Nodes)
            {
                e.IncludeBoundingBox(new BoundingBox(node.Position, node.Position));
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // 在动画循环中实时绘制 3D 平面圆
            var orangeColor = System.Drawing.Color.Orange;
            foreach (var node in _solver.Nodes)
            {
                // 传入节点的平面 Orientation，还原表面圆圈的姿态和朝向
                Circle c = new Circle(node.Orientation, node.Radius);

                // Drawn in the overlay pass at thickness 2, so the circles stay visible over
                // shaded geometry.
                e.Display.DrawCircle(c, orangeColor, 2);
            }
        }
    }
}
