/*
 * Escalator inputs that rsEscalatorDialog edits in place; its labels give lengths in meters and
 * the angle in degrees.
 */
namespace RenmeTor.Architectrue
{
    internal class rsEscalatorArgs
    {
        public double FloorHeigt { get; set; } = 4.0;
        public double PitDepth { get; set; } = 1.1;
        public double PlatformLength { get; set; } = 2.0;

        public double EscalatorWidth { get; set; } = 1.2;
        public double EscalatorAngle { get; set; } = 30;

        public rsEscalatorArgs()
        {
        }

        /// <summary>
        /// True only when floor height, pit depth and platform length are positive and the angle is
        /// strictly between 0 and 90.
        /// </summary>
        public bool IsValid => FloorHeigt > 0 && PitDepth > 0 && PlatformLength > 0 && EscalatorAngle > 0 && EscalatorAngle < 90;

    }
}
