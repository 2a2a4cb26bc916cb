/*
 * Holds one process-wide mutable flag that starts as true.
 */
namespace MyAiRenderPlugin
{
    internal static class DevSwitches
    {
        internal static bool FocusClassLoggingEnabled = true;
    }
}
