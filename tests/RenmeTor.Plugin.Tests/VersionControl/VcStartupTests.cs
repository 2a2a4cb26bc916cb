/*
 * Drives the plug-in's version-control startup against a local VersionControlServer. RunPlugin
 * writes a temporary config folder holding license.json, starts the server on a free loopback
 * port, and points the plug-in at both through environment variables. It then runs PluginRun in a
 * new AppDomain, where a background thread answers any message box. Finally it polls the server
 * log for a marker string. The tests check the questions and package-manager search in the
 * plug-in's console output, and the check-in and usage lines in the server log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MyAiRenderPlugin;
using Newtonsoft.Json;
using RenmeTor.VcApiServer;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>
    /// The plug-in's version-control jobs behind the licence check, against the server replacement on a free loopback port.
    /// Each run is in a fresh AppDomain: the startup report runs once per process, as in Rhino, and the usage reporter keeps its CDK.
    /// </summary>
    public class VcStartupTests
    {
        /// <summary>Runs inside the fresh domain: the state a verified licence leaves, the reporter started as the load starts it, questions answered.</summary>
        public sealed class PluginRun : MarshalByRefObject
        {
            /// <summary>
            /// PluginRun is a MarshalByRefObject, so this writer lives in the new domain, and the
            /// caller reads it through Output as a string.
            /// </summary>
            readonly StringWriter _out = new StringWriter();

            public void Start(string answer, string commandLine)
            {
                // Synchronized, because the answering thread and the startup reporter can write to
                // the console at the same time.
                Console.SetOut(TextWriter.Synchronized(_out));
                RhinoTest.NewDoc();
                // The answering thread starts before TryStart, so a box the reporter shows is
                // found; as a background thread it cannot keep the process alive.
                new Thread(() => AnswerQuestions(answer)) { IsBackground = true }.Start();
                VersionControlStartupReporter.TryStart();
                if (commandLine != null) RhinoTest.Run(commandLine);
            }

            public string Output => _out.ToString();

            // The user at the message box (on whatever thread it shows): prints it, then clicks the answer.
            internal static void AnswerQuestions(string answer, int seconds = 20)
            {
                // The box's message text is read through reflection from a non-public field; if
                // that type or field is not found, field is null and no form matches, so the loop
                // just runs until time is up.
                var field = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm")?.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
                {
                    Form box;
                    // OpenForms can change while it is enumerated from another thread; the
                    // resulting InvalidOperationException only skips to the next 100 ms poll.
                    try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && field?.DeclaringType == f.GetType()); } catch (InvalidOperationException) { continue; }
                    if (box == null) continue;
                    Console.WriteLine("Question: " + box.Text + ": " + field.GetValue(box));
                    // Invoke runs the click on the box's own thread; the answer is a DialogResult
                    // name, so "Cancel" becomes DialogResult.Cancel.
                    box.Invoke(new Action(() => { box.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), answer); box.Close(); }));
                    return;
                }
            }
        }

        /// <summary>
        /// until is the text awaited in the server log; policies is a comma-joined list of JSON
        /// policy objects, empty by default.
        /// </summary>
        static string RunPlugin(string releases, string answer, string commandLine, string until, out string serverLog, string policies = "")
        {
            var config = Path.Combine(Path.GetTempPath(), "renmetor-vc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(config, "RenmeTor"));
            // The key is padded with spaces, yet the server logs cdk=CDK-TEST-1, so the plug-in
            // sends it trimmed.
            File.WriteAllText(Path.Combine(config, "RenmeTor", "license.json"), "{ \"SecretKey\": \" CDK-TEST-1 \" }");
            var data = JsonConvert.DeserializeObject<ServerData>("{ \"users\": [], \"releases\": [" + releases + "], \"policies\": [" + policies + "] }");
            var log = new StringWriter();
            // Binding port 0 lets the OS choose a free port; the probe is stopped right away so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new VersionControlServer(data, TextWriter.Synchronized(log));
            server.Start(port);
            var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME sends the licence file lookup to the temporary folder, and
            // RENMETOR_VCAPI_BASE sends API calls to the local server; both are reset in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("RENMETOR_VCAPI_BASE", "http://127.0.0.1:" + port + "/api/v1/");
            try
            {
                var domain = AppDomain.CreateDomain("plugin-run", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                var run = (PluginRun)domain.CreateInstanceAndUnwrap(typeof(PluginRun).Assembly.FullName, typeof(PluginRun).FullName);
                run.Start(answer, commandLine);
                // The wait ends when the marker appears or after 20 s. A timeout does not fail
                // here; the assertions on the log fail instead.
                for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end && !log.ToString().Contains(until); ) Thread.Sleep(100);
                // The extra 300 ms lets log lines that arrive just after the marker be captured
                // too.
                Thread.Sleep(300);
                serverLog = log.ToString();
                Console.WriteLine(run.Output + serverLog);
                return run.Output;
            }
            finally
            {
                server.Stop();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Environment.SetEnvironmentVariable("RENMETOR_VCAPI_BASE", null);
                Directory.Delete(config, true);
            }
        }

        const string Release100 = "{ \"plugin_name\": \"renmetor\", \"version\": \"1.0.0\", \"changelog\": \"First release.\", \"is_active\": true }";
        const string Release110 = "{ \"plugin_name\": \"renmetor\", \"version\": \"1.1.0\", \"changelog\": \"New terrain tools.\", \"is_active\": true }";

        [Theory]
        [InlineData(false, "Yes", true)]  // Yes/No question: Yes searches the package manager
        [InlineData(false, "No", false)]
        [InlineData(true, "OK", true)]    // forced (older than the policy's minimum): OK/Cancel question
        [InlineData(true, "Cancel", false)]
        public void NewerVersionAsksAndAcceptingSearchesThePackageManagerThenTheStartIsCounted(bool forced, string answer, bool searched)
        {
            // The policy's minimum of 1.1.0 is above the running 1.0.0, so the update becomes
            // forced and the question switches to OK/Cancel.
            var policy = forced ? "{ \"plugin_name\": \"renmetor\", \"force_update_enabled\": true, \"min_force_version\": \"1.1.0\" }" : "";
            var output = RunPlugin(Release100 + "," + Release110, answer, null, "plugin.start", out var serverLog, policy);

            Assert.Contains("Question: RenmeTor 更新提示: ", output);
            Assert.Contains("当前版本: 1.0.0", output);
            Assert.Contains("最新版本: 1.1.0", output);
            Assert.Contains("New terrain tools.", output);
            Assert.Equal(forced, output.Contains("此更新为强制更新"));
            Assert.Equal(searched, output.Contains("PackageManager: searching packages for \"Renmetor\""));
            // The check-in must be logged before the start usage is counted; the whole log is
            // shown if this fails.
            var check = serverLog.IndexOf("check-in cdk=CDK-TEST-1 renmetor 1.0.0 ", StringComparison.Ordinal);
            var start = serverLog.IndexOf("usage cdk=CDK-TEST-1 renmetor 1.0.0: plugin.start use x1", StringComparison.Ordinal);
            Assert.True(check >= 0 && start > check, serverLog);
        }

        [Fact]
        public void SameVersionAsksNothingAndTheStartIsCounted()
        {
            var output = RunPlugin(Release100, "Yes", null, "plugin.start", out var serverLog);

            Assert.DoesNotContain("Question:", output);
            Assert.DoesNotContain("PackageManager", output);
            Assert.Contains("usage cdk=CDK-TEST-1 renmetor 1.0.0: plugin.start use x1", serverLog);
        }

        [Fact]
        public void TrackedCommandRunsArriveAsTheirCommandCount()
        {
            // The command runs twice in one script and is reported as a single usage line with
            // count x2.
            RunPlugin(Release100, "No", "_RsAutoEnglish _Exit _RsAutoEnglish _Exit", "cmd.rsautoenglish", out var serverLog);

            Assert.Contains("usage cdk=CDK-TEST-1 renmetor 1.0.0: cmd.rsautoenglish use x2", serverLog);
        }
    }
}
