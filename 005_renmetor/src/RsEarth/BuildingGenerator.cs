using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RsEarth
{
    /// <summary>
    /// Where the stitched tile image lies on the globe (Bounds, in Web Mercator pixels of
    /// ImageWidth x ImageHeight at Zoom) and which pixel rectangle of it became the terrain mesh.
    /// </summary>
    public class BuildingAlignmentData
    {
        public TerrainGenerator.GeoBounds Bounds { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public int Zoom { get; set; }
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropW { get; set; }
        public int CropH { get; set; }
        public double MetersPerPixel { get; set; }
    }

    /// <summary>
    /// Buildings of the box from OpenStreetMap (Overpass API), each footprint set on the terrain
    /// mesh and extruded by its height, or its levels, or a default height.
    /// </summary>
    public static class BuildingGenerator
    {
        private const double MetersPerLevel = 3.0;
        private const double DefaultHeightMeters = 6.0;

        // The Overpass endpoint; the environment variable RSEARTH_OVERPASS_URL points it at another server.
        internal static string OverpassUrl => Environment.GetEnvironmentVariable("RSEARTH_OVERPASS_URL") ?? "https://overpass-api.de/api/interpreter";

        public static async Task GenerateBuildings(RhinoDoc doc, EarthData data, Mesh terrainMesh, double scaleFactor, BuildingAlignmentData alignment, Action<int, int, string> progress, Action<string> status, CancellationToken cancellationToken)
        {
            status?.Invoke("正在下载建筑数据...");
            string query = string.Format(CultureInfo.InvariantCulture,
                "[out:json][timeout:25];way[\"building\"]({0},{1},{2},{3});(._;>;);out body;",
                data.South, data.West, data.North, data.East);
            JObject answer;
            try
            {
                var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("data", query) });
                using (var response = await TerrainNetwork.GetOverpassClient().PostAsync(OverpassUrl, content, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The terrain is already in the document; a failed building download only reports.
                RhinoApp.WriteLine("建筑数据下载失败: " + ex.Message);
                status?.Invoke("建筑数据下载失败");
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Nodes are kept as (lon, lat); only ways tagged building are footprints.
            var nodes = new Dictionary<long, Point2d>();
            var ways = new List<JObject>();
            foreach (var element in (answer["elements"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string type = (string)element["type"];
                if (type == "node") nodes[(long)element["id"]] = new Point2d((double)element["lon"], (double)element["lat"]);
                else if (type == "way" && element["tags"]?["building"] != null) ways.Add(element);
            }

            BoundingBox terrainBox = terrainMesh.GetBoundingBox(true);
            var buildings = new List<Extrusion>();
            for (int i = 0; i < ways.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(i, ways.Count, "buildings");
                var footprint = ((ways[i]["nodes"] as JArray) ?? new JArray())
                    .Select(id => nodes.TryGetValue((long)id, out var lonLat) ? ToModel(lonLat, alignment, terrainBox, scaleFactor) : Point3d.Unset)
                    .Where(p => p.IsValid).ToList();
                var building = Extrude(footprint, terrainMesh, terrainBox, GetHeightMeters(ways[i]["tags"] as JObject) * scaleFactor);
                if (building != null) buildings.Add(building);
            }
            cancellationToken.ThrowIfCancellationRequested();

            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                foreach (var building in buildings) doc.Objects.AddExtrusion(building);
                doc.Views.Redraw();
                RhinoApp.WriteLine($"建筑生成完毕: {buildings.Count} 栋");
            }));
            progress?.Invoke(ways.Count, ways.Count, "buildings");
            status?.Invoke($"建筑生成完毕: {buildings.Count} 栋");
        }

        /// <summary>
        /// (lon, lat) to the stitched image's pixels (x linear in longitude, y linear in Mercator y),
        /// then to the model the way the terrain mesh was built: its first sampled column (CropX) is
        /// the mesh's minimum X and its first row (CropY) the mesh's maximum Y.
        /// </summary>
        private static Point3d ToModel(Point2d lonLat, BuildingAlignmentData a, BoundingBox terrainBox, double scaleFactor)
        {
            double px = (lonLat.X - a.Bounds.West) / (a.Bounds.East - a.Bounds.West) * a.ImageWidth;
            double top = MercatorY(a.Bounds.North), bottom = MercatorY(a.Bounds.South);
            double py = (top - MercatorY(lonLat.Y)) / (top - bottom) * a.ImageHeight;
            double unitsPerPixel = a.MetersPerPixel * scaleFactor;
            return new Point3d(terrainBox.Min.X + (px - a.CropX) * unitsPerPixel, terrainBox.Max.Y - (py - a.CropY) * unitsPerPixel, 0);
        }

        private static double MercatorY(double lat) => Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0));

        /// <summary>
        /// The footprint stands on the lowest terrain point under its corners; a footprint with no
        /// corner over the terrain, or fewer than three corners, gives null.
        /// </summary>
        private static Extrusion Extrude(List<Point3d> footprint, Mesh terrain, BoundingBox terrainBox, double height)
        {
            if (footprint.Count > 1 && footprint[0].DistanceTo(footprint[footprint.Count - 1]) < RhinoMath.ZeroTolerance)
                footprint.RemoveAt(footprint.Count - 1);
            if (footprint.Count < 3 || height <= 0) return null;

            double baseZ = double.MaxValue;
            foreach (var p in footprint)
            {
                var ray = new Ray3d(new Point3d(p.X, p.Y, terrainBox.Max.Z + 1.0), -Vector3d.ZAxis);
                double t = Intersection.MeshRay(terrain, ray);
                if (t >= 0) baseZ = Math.Min(baseZ, ray.PointAt(t).Z);
            }
            if (baseZ == double.MaxValue) return null;

            // Counter-clockwise seen from above, so the extrusion goes up.
            double area2 = 0;
            for (int i = 0; i < footprint.Count; i++)
            {
                var a = footprint[i];
                var b = footprint[(i + 1) % footprint.Count];
                area2 += a.X * b.Y - b.X * a.Y;
            }
            if (area2 < 0) footprint.Reverse();

            var outline = new Polyline(footprint.Select(p => new Point3d(p.X, p.Y, baseZ)));
            outline.Add(outline[0]);
            return Extrusion.Create(new PolylineCurve(outline), height, true);
        }

        /// <summary>
        /// OSM "height" in metres (a leading number, e.g. "12 m"), else "building:levels" times
        /// three metres, else the default.
        /// </summary>
        private static double GetHeightMeters(JObject tags)
        {
            if (TryLeadingNumber((string)tags?["height"], out double height) && height > 0) return height;
            if (TryLeadingNumber((string)tags?["building:levels"], out double levels) && levels > 0) return levels * MetersPerLevel;
            return DefaultHeightMeters;
        }

        private static bool TryLeadingNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string number = new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
