/*
 * Loads the plug-in the way the host does while the licence server cannot be reached, feeding one
 * typed key to the activation window and checking the refusal message and that no commands were
 * created.
 */
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    public class LoadTests
    {
        /// <summary>The host's load with the licence server unreachable: the activation dialog opens, the typed key is refused with the plug-in's message, and no command is created.</summary>
        [Fact]
        public void LoadEndsInTheActivationDialogAndRefusesTheTypedKey()
        {
            var typed = new Queue<string>(new[] { "renmetor-typed-key" });
            // The queue answers the first input request with the key and every later one with
            // null.
            RhinoApp.HostInput = () => typed.Count > 0 ? typed.Dequeue() : null;
            TypedWindowInput.Enable();
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            bool loaded;
            // Console output and HostInput are restored in finally even if the load throws, so
            // later tests neither lose output nor receive queued answers; the captured text is
            // echoed afterwards.
            try { loaded = PlugIn.LoadPlugIn(typeof(RenmeTorPlugin).Assembly.Location, out _); }
            finally { System.Console.SetOut(old); RhinoApp.HostInput = null; }
            old.Write(output);

            Assert.False(loaded);
            Assert.Contains("Window: RenmeTor Activation", output.ToString());
            Assert.Contains("renmetor-typed-key", output.ToString());
            Assert.Contains("Unable to load RenmeTor.dll plug-in: Activation failed: Unable to connect to the authentication server.", output.ToString());
            Assert.Empty(RenmeTorPlugin.Instance.GetCommands());
        }
    }
}
