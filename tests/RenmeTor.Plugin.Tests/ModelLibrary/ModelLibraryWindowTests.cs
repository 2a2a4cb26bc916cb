/*
 * Runs the model library window from its command and drives it with page messages typed into the
 * open form, then checks the replies, the saved config, the thumbnail cache and the placed blocks.
 * Private handlers are reached by reflection through Call, which waits on any returned Task so
 * that async work finishes before the asserts. The first test reads the two config files under
 * LocalApplicationData before it starts and restores them afterwards, so the user's settings
 * outlive the run. Each test builds its library in a new temp folder named with a GUID, so runs
 * never share files.
 */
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
    /// <summary>The library window run from its command with typed page messages (the WebView2 stand-in's page); then rules of its
    /// handlers, called as the form's message switch calls them (their replies to the page dropped).</summary>
    public class ModelLibraryWindowTests
    {
        /// <summary>
        /// Looks up a non-public instance method by name and invokes it. A name that matches no
        /// such method gives a null lookup, and the Invoke then throws, so a renamed handler fails
        /// the test loudly.
        /// </summary>
        static object Call(object target, string method, params object[] args)
        {
            var result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            (result as Task)?.Wait();
            return result;
        }

        /// <summary>
        /// Builds the same {action, payload} shape that the typed page messages use, so a handler
        /// reads it as it would any message.
        /// </summary>
        static JObject Message(string action, object payload) { return JObject.FromObject(new { action, payload }); }

        static ModelLibraryWebForm NewForm()
        {
            var form = new ModelLibraryWebForm();
            // Clearing the context after the form exists makes awaited continuations in the
            // handlers resume on the thread pool. With a WinForms context left in place and no
            // message loop pumped, Call's Wait could block forever.
            SynchronizationContext.SetSynchronizationContext(null);
            return form;
        }

        [Fact]
        public void RsModelChoosesALibraryListsItShowsAThumbnailAndPlacesAModel()
        {
            var doc = RhinoTest.NewDoc();
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RenmeTor");
            string config = Path.Combine(dir, "RhinoModelLibrary_Config.json");
            // Both config files are read up front, and null marks one that did not exist, so the
            // finally block can delete it rather than write it back.
            var saved = new[] { config, Path.Combine(dir, "RenmeTor_GlobalConfig.json") }.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllText(p) : null);
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            string chairs = Path.Combine(lib, "Chairs");
            // The library holds one model in Chairs and an empty Modern subfolder, so the tree,
            // group and folder listings each have one entry to find.
            string path = LibraryModel.Write(chairs, "lamp");
            Directory.CreateDirectory(Path.Combine(chairs, "Modern"));
            // Answers are taken in order: first the folder handed back for selectFolder, then the
            // insertion point 2,3,0 used by the import; once the queue is empty the host input
            // returns null.
            var typed = new Queue<string>(new[] { lib, "2,3,0" });
            RhinoApp.HostInput = () => typed.Count > 0 ? typed.Dequeue() : null;
            TypedWindowInput.Enable();
            RhinoTest.Run("_rsModel");
            var form = Application.OpenForms.OfType<ModelLibraryWebForm>().Single();
            try
            {
                // A second run while the window is open must reuse it, which the Single count on
                // OpenForms checks.
                RhinoTest.Run("_rsModel");
                Assert.Single(Application.OpenForms.OfType<ModelLibraryWebForm>());
                // The page HTML must have every inline placeholder filled and must carry the dark
                // theme rule.
                string html = (string)Call(form, "BuildWebUiHtml");
                Assert.DoesNotContain("__INLINE", html);
                Assert.Contains("body[data-theme=\"Dark\"]", html);

                // selectFolder with an empty payload answers with the folder taken from the first
                // typed answer, lib.
                Assert.Contains("gets: {\"action\":\"selectFolder\",\"payload\":{\"path\":\"" + lib + "\"}}", RhinoTest.Type(new { action = "selectFolder", payload = new { } }));
                // configSave writes the view mode under the capitalised ViewMode key in the JSON
                // config, and it also stores lastRoot in the plug-in settings under
                // MyModelLibPath.
                RhinoTest.Type(new { action = "configSave", payload = new { lastRoot = lib, viewMode = "list", sortMode = "name", recentRoots = new[] { lib }, theme = "dark" } });
                Assert.Equal("list", (string)JObject.Parse(File.ReadAllText(config))["ViewMode"]);
                Assert.Equal(lib, rsModel.Instance.Settings.GetString("MyModelLibPath", ""));
                // The tree reply is rooted at the library, named by its folder name, with Chairs
                // as its first child.
                Assert.Contains("\"tree\":[{\"Name\":\"" + Path.GetFileName(lib) + "\",\"Path\":\"" + lib + "\",\"Children\":[{\"Name\":\"Chairs\"", RhinoTest.Type(new { action = "listFolderTree", payload = new { root = lib } }));
                Assert.Contains("\"groups\":[{\"name\":\"Chairs\",\"path\":\"" + chairs + "\",\"files\":[{\"Name\":\"lamp.3dm\"", RhinoTest.Type(new { action = "listFilesByFolder", payload = new { root = lib } }));
                Assert.Contains("\"folders\":[{\"name\":\"Modern\"", RhinoTest.Type(new { action = "listFolders", payload = new { path = chairs } }));
                Assert.Contains("\"files\":[{\"name\":\"lamp.3dm\"", RhinoTest.Type(new { action = "listFiles", payload = new { path = chairs } }));

                // The reply to a thumbnail request carries its image data in the data field; the
                // same image is then read back from the cache.
                Assert.Contains("\"data\":\"iVBORw0KGgo", RhinoTest.Type(new { action = "thumbnail", payload = new { path } }));
                var thumbs = Path.Combine(dir, "ModelLibraryThumbs");
                // Cache files end in the model's last-write time in UTC ticks, so a changed model
                // gets a new entry; Single fails if the request left no file or several.
                using (var thumb = new Bitmap(Directory.GetFiles(thumbs, "*_" + File.GetLastWriteTimeUtc(path).Ticks + ".png").Single()))
                {
                    // The thumbnail is drawn on a fixed 220 by 180 canvas, whatever the model's
                    // proportions.
                    Assert.Equal(new Size(220, 180), thumb.Size);
                    Assert.Equal(Color.FromArgb(35, 35, 38).ToArgb(), thumb.GetPixel(1, 1).ToArgb()); // letterbox
                    Assert.Equal(Color.White.ToArgb(), thumb.GetPixel(110, 20).ToArgb()); // the preview's paper
                }

                // Import places one block instance at the typed point and creates a _TextureCache
                // folder in the root passed in the payload.
                RhinoTest.Type(new { action = "import", payload = new { path, root = lib } });
                Assert.Equal(new Rhino.Geometry.Point3d(2, 3, 0), doc.Objects.OfType<InstanceObject>().Single().InsertionPoint);
                Assert.Equal(FormWindowState.Normal, form.WindowState); // minimised for picking, restored when the import ended
                Assert.True(Directory.Exists(Path.Combine(lib, "_TextureCache")));
            }
            finally
            {
                form.Close();
                RhinoApp.HostInput = null;
                // Each config file gets its saved text back, or is deleted if it was absent,
                // whether or not the asserts passed.
                foreach (var kv in saved) { if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllText(kv.Key, kv.Value); }
            }
        }

        [Fact]
        public void ImportMultiplePlacesUntilNoPointIsLeftAndAMissingFileIsRefused()
        {
            var doc = RhinoTest.NewDoc();
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            string path = LibraryModel.Write(lib, "lamp");
            // Import multiple places one instance per answer; when the queue runs dry the null
            // answer ends the loop, leaving exactly two instances.
            var typed = new Queue<string>(new[] { "5,0,0", "6,0,0" });
            RhinoApp.HostInput = () => typed.Count > 0 ? typed.Dequeue() : null;
            using (var form = NewForm())
            {
                Call(form, "HandleImportMultiple", Message("importMultiple", new { path, root = lib }));
                Assert.Equal(2, doc.Objects.OfType<InstanceObject>().Count());

                // A path to a file that does not exist adds nothing, so the count stays at two.
                Call(form, "HandleImport", Message("import", new { path = Path.Combine(lib, "none.3dm"), root = lib }));
                Assert.Equal(2, doc.Objects.OfType<InstanceObject>().Count());
            }
            RhinoApp.HostInput = null;
        }

        /// <summary>The folder tree the page gets (listFolderTree): sorted by name, texture caches left out.</summary>
        [Fact]
        public void TheFolderTreeLeavesOutTextureCaches()
        {
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            // Tables is created before Chairs to show that the children come out sorted rather
            // than in creation order; the cache folder is given a subfolder and must still be
            // dropped.
            foreach (var d in new[] { "Tables", "Chairs/Modern", "_TextureCache/chair_1" }) Directory.CreateDirectory(Path.Combine(lib, d));
            // BuildFolderNode is a private static method that takes the root path; its result is
            // turned into JSON to read Name, Path and Children.
            var build = typeof(ModelLibraryWebForm).GetMethod("BuildFolderNode", BindingFlags.NonPublic | BindingFlags.Static);
            var tree = JObject.FromObject(build.Invoke(null, new object[] { lib }));
            Assert.Equal(new[] { "Chairs", "Tables" }, tree["Children"].Select(c => (string)c["Name"]).ToArray());
            Assert.Equal(Path.Combine(lib, "Chairs", "Modern"), (string)tree["Children"][0]["Children"][0]["Path"]);
        }

        /// <summary>A linked folder picked as the library root lists its folders, as the file scan does.</summary>
        [Fact]
        public void TheFolderTreeListsALinkedRoot()
        {
            string lib = Path.Combine(Path.GetTempPath(), "rsLib_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(lib, "Chairs"));
            string link = lib + "_link";
            // The symbolic link is made with the ln tool, so the test needs ln to be found on the
            // path.
            System.Diagnostics.Process.Start("ln", "-s " + lib + " " + link).WaitForExit();
            var build = typeof(ModelLibraryWebForm).GetMethod("BuildFolderNode", BindingFlags.NonPublic | BindingFlags.Static);
            var tree = JObject.FromObject(build.Invoke(null, new object[] { link }));
            Assert.Equal(new[] { "Chairs" }, tree["Children"].Select(c => (string)c["Name"]).ToArray());
        }
    }
}
