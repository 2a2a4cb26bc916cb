using System;
using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Rhino;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenmeTor.Plugin.Tests
{
    /// <summary>
    /// Shared start of the plug-in tests: the state a verified licence leaves (SysKernel's public fields),
    /// the plug-in's commands created as the host does after a successful load, a filled document, and
    /// command lines run through RhinoApp.RunScript with their typed answers.
    /// </summary>
    public static class RhinoTest
    {
        static RenmeTorPlugin s_plugin;

        /// <summary>The fields as LicenseManager's verification leaves them for a key (keys start with "renmetor").</summary>
        public static void SetVerifiedLicence()
        {
            SysKernel.IsVerified = true;
            SysKernel.GeomoetryScale = 651.0 / 675.0; // the Unicode values of "renmet" summed, divided by 675
        }

        /// <summary>The plug-in behind the check, with its commands created (once per test run).</summary>
        public static RenmeTorPlugin Plugin
        {
            get
            {
                SetVerifiedLicence();
                if (s_plugin == null)
                {
                    s_plugin = new RenmeTorPlugin();
                    PlugIn.HostCreateCommands(s_plugin);
                }
                return s_plugin;
            }
        }

        /// <summary>A new empty document, made the active one, with the plug-in's commands ready.</summary>
        public static RhinoDoc NewDoc()
        {
            var plugin = Plugin;
            RhinoApp.HostInput = null;
            return RhinoDoc.CreateHeadless(null);
        }

        /// <summary>A new document in metres.</summary>
        public static RhinoDoc MetreDoc()
        {
            var doc = NewDoc();
            doc.ModelUnitSystem = Rhino.UnitSystem.Meters;
            return doc;
        }

        /// <summary>Runs a command line (command name, then the answers to its prompts) and returns what it printed.</summary>
        public static string Run(string commandLine) => Printed(() => RhinoApp.RunScript(commandLine, true));

        /// <summary>Types a page message as the host takes a typed line (what the user does on the page in front) and returns what was printed.</summary>
        public static string Type(object pageMessage) => Printed(() => Assert.True(TypedPageInput.Type(JsonConvert.SerializeObject(pageMessage))));

        static string Printed(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            old.Write(sw.ToString());
            return sw.ToString();
        }
    }
}
