/*
 * Runs the building generator end to end against a fake Overpass server on loopback and checks
 * what it adds to a Rhino document. Serve finds a free port and answers every request with one
 * fixed status and body on a background thread. For the length of the run it points
 * RSEARTH_OVERPASS_URL at that server, then hands back the decoded request bodies. Terrain builds
 * a sloped mesh that matches the alignment data, so footprints and heights can be worked out by
 * hand. The tests check the query sent, placement, height, progress reporting, and that a failed
 * download or a cancellation leaves the document empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rhino.Geometry;
using RsEarth;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>
    /// The buildings of a box near (0, 0) from an Overpass answer served on this machine (RSEARTH_OVERPASS_URL). The stitched
    /// image is 1000 x 1000 pixels over lon 0..0.01, lat 0..0.01; the terrain is its pixels 100..900 at 0.125 m a pixel: a
    /// 100 m square centred on the origin, rising 0.1 m a metre eastwards.
    /// </summary>
    public class BuildingGeneratorTests
    {
        static readonly EarthData Box = new EarthData { North = 0.009, South = 0.001, East = 0.009, West = 0.001, IsValid = true };
        /// <summary>
        /// The crop of 800 pixels at 0.125 m gives the 100 m square. As an example, lon 0.004 falls
        /// on pixel 400, which is 300 pixels into the crop, or 37.5 m east of the western edge at x
        /// -50, so x is -12.5.
        /// </summary>
        static readonly BuildingAlignmentData Alignment = new BuildingAlignmentData
        {
            Bounds = new TerrainGenerator.GeoBounds { North = 0.01, South = 0, East = 0.01, West = 0 },
            ImageWidth = 1000, ImageHeight = 1000, Zoom = 16, CropX = 100, CropY = 100, CropW = 800, CropH = 800, MetersPerPixel = 0.125
        };

        /// <summary>
        /// Builds an 11 x 11 grid of vertices at 10 m spacing from -50 to 50, with z equal to the
        /// column index, so z runs from 0 at x -50 to 10 at x 50. Each quad joins neighbouring
        /// vertices with row stride 11.
        /// </summary>
        static Mesh Terrain()
        {
            var mesh = new Mesh();
            for (int j = 0; j <= 10; j++)
                for (int i = 0; i <= 10; i++) mesh.Vertices.Add(-50 + 10 * i, -50 + 10 * j, 0.1 * (10 * i));
            for (int j = 0; j < 10; j++)
                for (int i = 0; i < 10; i++) mesh.Faces.AddFace(j * 11 + i, j * 11 + i + 1, (j + 1) * 11 + i + 1, (j + 1) * 11 + i);
            return mesh;
        }

        /// <summary>
        /// Way 102 maps to x 60..61.25, east of the 100 m terrain. Way 103 carries no building tag.
        /// </summary>
        const string Answer = @"{ ""elements"": [
  { ""type"": ""node"", ""id"": 1, ""lat"": 0.005, ""lon"": 0.004 }, { ""type"": ""node"", ""id"": 2, ""lat"": 0.005, ""lon"": 0.005 },
  { ""type"": ""node"", ""id"": 3, ""lat"": 0.006, ""lon"": 0.005 }, { ""type"": ""node"", ""id"": 4, ""lat"": 0.006, ""lon"": 0.004 },
  { ""type"": ""node"", ""id"": 5, ""lat"": 0.002, ""lon"": 0.006 }, { ""type"": ""node"", ""id"": 6, ""lat"": 0.003, ""lon"": 0.006 },
  { ""type"": ""node"", ""id"": 7, ""lat"": 0.003, ""lon"": 0.007 }, { ""type"": ""node"", ""id"": 8, ""lat"": 0.002, ""lon"": 0.007 },
  { ""type"": ""node"", ""id"": 9, ""lat"": 0.005, ""lon"": 0.0098 }, { ""type"": ""node"", ""id"": 10, ""lat"": 0.005, ""lon"": 0.0099 },
  { ""type"": ""node"", ""id"": 11, ""lat"": 0.006, ""lon"": 0.0099 },
  { ""type"": ""way"", ""id"": 100, ""nodes"": [1, 2, 3, 4, 1], ""tags"": { ""building"": ""yes"", ""building:levels"": ""4"" } },
  { ""type"": ""way"", ""id"": 101, ""nodes"": [5, 6, 7, 8, 5], ""tags"": { ""building"": ""house"", ""height"": ""20 m"" } },
  { ""type"": ""way"", ""id"": 102, ""nodes"": [9, 10, 11, 9], ""tags"": { ""building"": ""yes"" } },
  { ""type"": ""way"", ""id"": 103, ""nodes"": [1, 2, 3], ""tags"": { ""highway"": ""path"" } }
] }";

        /// <summary>Serves one answer on a loopback port and points the generator at it; returns the request bodies.</summary>
        static List<string> Serve(int status, string body, Action run)
        {
            // Binding port 0 lets the OS pick a free port, which is read back and released so
            // HttpListener can claim it. Another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var requests = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serving = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives. Closing the listener in the finally
                        // below makes this throw, and the catches end the thread quietly.
                        var ctx = listener.GetContext();
                        using (var reader = new StreamReader(ctx.Request.InputStream)) requests.Add(WebUtility.UrlDecode(reader.ReadToEnd()));
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.StatusCode = status;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            serving.Start();
            // Set only after the server thread is running and cleared in the finally, so a failing
            // run does not leave later tests pointed at a dead port.
            Environment.SetEnvironmentVariable("RSEARTH_OVERPASS_URL", "http://127.0.0.1:" + port + "/api/interpreter");
            try { run(); }
            finally { Environment.SetEnvironmentVariable("RSEARTH_OVERPASS_URL", null); listener.Close(); }
            return requests;
        }

        [Fact]
        public void BuildingsStandOnTheTerrainAtTheirPlaceAndHeight()
        {
            var doc = RhinoTest.NewDoc();
            var stages = new List<string>();
            // GetResult blocks until the async run finishes, so every request and stage message is
            // in place before the asserts. Both the progress and the status callbacks write into
            // the same list.
            var requests = Serve(200, Answer, () => BuildingGenerator.GenerateBuildings(doc, Box, Terrain(), 1.0, Alignment,
                (current, total, stage) => stages.Add(current + "/" + total + " " + stage), s => stages.Add(s), CancellationToken.None).GetAwaiter().GetResult());

            // The bounding box in the query comes from Box, not from the wider image bounds in
            // Alignment.
            Assert.Contains("way[\"building\"](0.001,0.001,0.009,0.009)", requests.Single());
            // The accurate bounding box is used, and sorting by Min.X puts way 100 (x from -12.5)
            // before way 101 (x from 12.5).
            var boxes = doc.Objects.Select(o => o.Geometry).OfType<Extrusion>().Select(e => e.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();
            Assert.Equal(2, boxes.Count);
            // Way 100: lon 0.004..0.005, lat 0.005..0.006 -> x -12.5..0, y 0..12.5; on the terrain's lowest corner (z 3.75); 4 levels of 3 m.
            AssertBox(new Point3d(-12.5, 0, 3.75), new Point3d(0, 12.5, 15.75), boxes[0]);
            // Way 101: lon 0.006..0.007, lat 0.002..0.003 -> x 12.5..25, y -37.5..-25; "20 m" high.
            AssertBox(new Point3d(12.5, -37.5, 6.25), new Point3d(25, -25, 26.25), boxes[1]);
            // The count covers the three building ways, including way 102, which yields no
            // extrusion. The highway way is not counted. The last entry is a later message, so the
            // check reads the one before it.
            Assert.Equal("3/3 buildings", stages[stages.Count - 2]);
        }

        static void AssertBox(Point3d min, Point3d max, BoundingBox box)
        {
            // Both corners must lie within 1e-3 of the expected points.
            Assert.True(min.DistanceTo(box.Min) < 1e-3 && max.DistanceTo(box.Max) < 1e-3, "expected " + min + " - " + max + ", got " + box);
        }

        [Fact]
        public void AFailedDownloadAddsNothingAndCancellationStopsTheRun()
        {
            var doc = RhinoTest.NewDoc();
            string printed = null;
            // Both callbacks are null here, so the failure message is caught from the console
            // instead.
            Serve(500, "busy", () => printed = Capture(() => BuildingGenerator.GenerateBuildings(doc, Box, Terrain(), 1.0, Alignment, null, null, CancellationToken.None).GetAwaiter().GetResult()));
            Assert.Contains("建筑数据下载失败", printed);
            Assert.Empty(doc.Objects);

            var cancelled = new CancellationTokenSource();
            // The token is cancelled before the call starts, and ThrowsAny also accepts derived
            // types such as TaskCanceledException.
            cancelled.Cancel();
            Serve(200, Answer, () => Assert.ThrowsAny<OperationCanceledException>(() =>
                BuildingGenerator.GenerateBuildings(doc, Box, Terrain(), 1.0, Alignment, null, null, cancelled.Token).GetAwaiter().GetResult()));
            Assert.Empty(doc.Objects);
        }

        static string Capture(Action run)
        {
            // The previous writer is restored in the finally, so output returns to normal even if
            // run throws.
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { run(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
