using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RenmeTor.ModelLibrary;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>The library window and the page's messages as the form dispatches them (the WebView2 runtime is not here,
    /// so the handlers are called as the dispatcher calls them, and their replies to the page are dropped).</summary>
    public class ModelLibraryWindowTests
    {
        static object Call(object target, string method, params object[] args)
        {
            var result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            (result as Task)?.Wait();
            return result;
        }

        static JObject Message(string action, object payload) { return JObject.FromObject(new { action, payload }); }

        static ModelLibraryWebForm NewForm()
        {
            var form = new ModelLibraryWebForm();
            SynchronizationContext.SetSynchronizationContext(null);
            return form;
        }

        [Fact]
        public void RsModelOpensOneLibraryWindowOnThePage()
        {
            RhinoTest.NewDoc();
            TypedWindowInput.Enable();
            string printed = RhinoTest.Run("_rsModel");
            var form = Application.OpenForms.OfType<ModelLibraryWebForm>().Single();
            RhinoTest.Run("_rsModel");
            try
            {
                Assert.Single(Application.OpenForms.OfType<ModelLibraryWebForm>());
                Assert.True(form.Visible);
                Assert.Contains("WebView2", printed); // the runtime is missing: the form says so
                string html = (string)Call(form, "BuildWebUiHtml");
                Assert.DoesNotContain("__INLINE", html);
                Assert.Contains("body[data-theme=\"Dark\"]", html);
                Assert.Contains("post('configLoad')", html);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ImportAndImportMultipleRunInsertAssetOnTheChosenModel()
        {
            var doc = RhinoTest.NewDoc();
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            string path = LibraryModel.Write(lib, "lamp");
            var typed = new Queue<string>(new[] { "2,3,0", "5,0,0", "6,0,0" });
            RhinoApp.HostInput = () => typed.Count > 0 ? typed.Dequeue() : null;
            using (var form = NewForm())
            {
                Call(form, "HandleImport", Message("import", new { path, root = lib }));
                Assert.Equal(FormWindowState.Normal, form.WindowState); // minimised for picking, restored when the import ended
                var placed = doc.Objects.OfType<InstanceObject>().Single();
                Assert.Equal(new Rhino.Geometry.Point3d(2, 3, 0), placed.InsertionPoint);
                Assert.True(Directory.Exists(Path.Combine(lib, "_TextureCache")));

                Call(form, "HandleImportMultiple", Message("importMultiple", new { path, root = lib }));
                Assert.Equal(3, doc.Objects.OfType<InstanceObject>().Count());

                Call(form, "HandleImport", Message("import", new { path = Path.Combine(lib, "none.3dm"), root = lib }));
                Assert.Equal(3, doc.Objects.OfType<InstanceObject>().Count());
            }
            RhinoApp.HostInput = null;
        }

        [Fact]
        public void ConfigSaveKeepsTheLibrarySettingsAndThumbnailsShowTheModel()
        {
            RhinoTest.NewDoc();
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RenmeTor");
            string config = Path.Combine(dir, "RhinoModelLibrary_Config.json");
            string global = Path.Combine(dir, "RenmeTor_GlobalConfig.json");
            var saved = new[] { config, global }.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllText(p) : null);
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var form = NewForm())
                {
                    Call(form, "SaveConfig", Message("configSave", new { lastRoot = lib, viewMode = "list", sortMode = "modified", recentRoots = new[] { lib, "/old" }, theme = "dark" }));
                    var json = JObject.Parse(File.ReadAllText(config));
                    Assert.Equal(lib, (string)json["LastRoot"]);
                    Assert.Equal("list", (string)json["ViewMode"]);
                    Assert.Equal(new[] { lib, "/old" }, json["RecentRoots"].ToObject<string[]>());
                    Assert.Equal(lib, rsModel.Instance.Settings.GetString("MyModelLibPath", ""));
                    Assert.Equal("Dark", (string)JObject.Parse(File.ReadAllText(global))["Theme"]);

                    string data = (string)Call(form, "GetThumbnailBase64", LibraryModel.Write(lib, "vase"));
                    using (var thumb = new Bitmap(new MemoryStream(Convert.FromBase64String(data))))
                    {
                        Assert.Equal(new Size(220, 180), thumb.Size);
                        Assert.Equal(Color.FromArgb(35, 35, 38).ToArgb(), thumb.GetPixel(1, 1).ToArgb()); // letterbox
                        Assert.Equal(Color.White.ToArgb(), thumb.GetPixel(110, 20).ToArgb()); // the preview's paper
                    }
                }
            }
            finally
            {
                foreach (var kv in saved) { if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllText(kv.Key, kv.Value); }
            }
        }
        /// <summary>The folder tree the page gets (listFolderTree): sorted by name, texture caches left out.</summary>
        [Fact]
        public void TheFolderTreeLeavesOutTextureCaches()
        {
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            foreach (var d in new[] { "Tables", "Chairs/Modern", "_TextureCache/chair_1" }) Directory.CreateDirectory(Path.Combine(lib, d));
            var build = typeof(ModelLibraryWebForm).GetMethod("BuildFolderNode", BindingFlags.NonPublic | BindingFlags.Static);
            var tree = JObject.FromObject(build.Invoke(null, new object[] { lib }));
            Assert.Equal(new[] { "Chairs", "Tables" }, tree["Children"].Select(c => (string)c["Name"]).ToArray());
            Assert.Equal(Path.Combine(lib, "Chairs", "Modern"), (string)tree["Children"][0]["Children"][0]["Path"]);
        }
    }
}
