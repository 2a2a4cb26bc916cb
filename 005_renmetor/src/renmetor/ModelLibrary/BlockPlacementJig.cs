/*
 * Point getter that previews an instance definition's objects at the cursor, rotated by
 * CurrentRotation about world Z, and exposes that same transform for final placement.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace RenmeTor.ModelLibrary
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class BlockPlacementJig : GetPoint
    {
        private readonly int _idefIndex;
        private readonly RhinoDoc _doc;

        // 当前旋转角度
        public double CurrentRotation { get; set; }

        public BlockPlacementJig(RhinoDoc doc, int idefIndex)
        {
            _doc = doc;
            _idefIndex = idefIndex;
            SetCommandPrompt("点击放置 (输入 R 旋转90度, 输入 A 指定角度)");
            // Lets Enter finish with no point, which the caller treats as the end of placement.
            AcceptNothing(true);
        }

        // --- 核心准确变换算法 ---
        public Transform GetTransform(Point3d currentPoint)
        {
            // The rotation is about the definition's origin (its base point) before the move. With
            // a rotation of π/2 and a cursor at (5,0,0), the local point (1,0,0) goes to (0,1,0)
            // and then to (5,1,0).
            var rot = Transform.Rotation(CurrentRotation, Vector3d.ZAxis, Point3d.Origin);
            var move = Transform.Translation(currentPoint - Point3d.Origin);
            return move * rot;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            var idef = _doc.InstanceDefinitions[_idefIndex];
            if (idef == null) return;

            var xform = GetTransform(e.CurrentPoint);

            foreach (var obj in idef.GetObjects())
            {
                e.Display.DrawObject(obj, xform);
            }
        }
    }
}
