// Stand-in of Rhino's status-bar progress meter and display modes (RhinoCommon Rhino.UI.StatusBar, Rhino.Display.DisplayModeDescription): kept in memory.
using System;
using System.Linq;

namespace Rhino.UI
{
    public static partial class StatusBar
    {
        /// <summary>The meter's state: shown, its range and position.</summary>
        public static bool ProgressMeterVisible { get; private set; }
        public static int ProgressMeterLower { get; private set; }
        public static int ProgressMeterUpper { get; private set; }
        public static int ProgressMeterPosition { get; private set; }

        /// <summary>
        /// Nothing is shown: the range is kept, the label goes to the command line, and 1 is
        /// returned whatever the arguments.
        /// </summary>
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            ProgressMeterVisible = true;
            ProgressMeterLower = lowerLimit; ProgressMeterUpper = upperLimit; ProgressMeterPosition = lowerLimit;
            RhinoApp.WriteLine(label);
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            ProgressMeterPosition = absolute ? position : ProgressMeterPosition + position;
            return 1;
        }

        public static void HideProgressMeter() { ProgressMeterVisible = false; }
    }
}

namespace Rhino.Display
{
    public partial class DisplayModeDescription
    {
        public string LocalName => EnglishName;
        /// <summary>
        /// Fresh on each run, where Rhino's built-in display modes keep fixed ids.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        static readonly DisplayModeDescription[] s_modes = new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic" }
            .Select(n => new DisplayModeDescription { EnglishName = n }).ToArray();

        public static DisplayModeDescription FindByName(string englishName)
        {
            return s_modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
