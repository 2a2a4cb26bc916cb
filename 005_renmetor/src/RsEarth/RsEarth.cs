/*
 * Builds a textured terrain mesh in a Rhino document from two sets of web map tiles that cover the
 * bounds in an EarthData. GenerateTerrain picks a zoom level and tile range, then downloads and
 * stitches "terrain-rgb" height tiles and "satellite" image tiles in parallel through
 * DownloadAndStitch, sharing one progress counter. It crops the height image to the requested
 * bounds, decodes each sampled pixel into a vertex scaled to model units, centres the mesh at the
 * origin and adds it with a material built from the satellite image. The buildings step then
 * optionally runs with the same alignment data. TerrainNetwork holds the shared HttpClients, and
 * Geometry2D offers small 2D polygon helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Shared.TerrainEdit;
using Rhino.FileIO;
using Rhino.UI;

namespace RsEarth
{
    public static class TerrainGenerator
    {
        // [核心配置] 下载线程数
        private const int MaxConcurrentDownloads = 8;

        // 贴图临时文件目录:按用户隔离,避免 \TEMP\ 共享权限问题
        private static readonly string TextureCacheRoot = InitTextureCacheRoot();

        /// <summary>
        /// Resolves a per-user folder under local application data and makes sure it exists, so
        /// texture files written later have a writable home.
        /// </summary>
        private static string InitTextureCacheRoot()
        {
            var root = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "RenmeTor", "TerrainTextures");
            // A failure to create the folder is ignored here, so a problem only shows up later,
            // when a texture is saved into it.
            try { Directory.CreateDirectory(root); } catch { }
            return root;
        }

        /// <summary>
        /// Convenience overload with no progress or status callbacks, which makes the main method
        /// fall back to Rhino's status bar meter, and with no way to cancel.
        /// </summary>
        public static Task GenerateTerrain(RhinoDoc doc, EarthData data, string token, int step, int maxTiles, bool generateBuildings)
        {
            return GenerateTerrain(doc, data, token, step, maxTiles, generateBuildings, null, null, CancellationToken.None);
        }

        // ================================================================
        // 用于存储几何定位信息的结构体
        // ================================================================
        public struct GeoBounds
        {
            /// <summary>
            /// All four edges are in degrees; they come from the tile-to-lat/lon conversions below.
            /// </summary>
            public double North;
            public double South;
            public double East;
            public double West;
        }

        /// <summary>
        /// A pixel rectangle inside the stitched heightmap: X and Y are offsets from its top-left
        /// corner, and Width and Height are never less than 1.
        /// </summary>
        public struct PixelRect
        {
            public int X;      // 像素左上角 X
            public int Y;      // 像素左上角 Y
            public int Width;  // 像素宽度
            public int Height; // 像素高度
        }

        // ================================================================
        // 主生成逻辑
        // ================================================================
        public static async Task GenerateTerrain(RhinoDoc doc, EarthData data, string token, int step, int maxTiles, bool generateBuildings, Action<int, int, string> progress, Action<string> status, CancellationToken cancellationToken)
        {
            try
            {
                // The steps run strictly in order: download both maps, crop and build the mesh,
                // add it on the UI thread, then optionally generate buildings using the same mesh
                // and alignment data.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(token)) { RhinoApp.WriteLine("错误: Token 为空。"); return; }

                // --- 1. 单位计算 ---
                double scaleFactor = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                string unitName = doc.ModelUnitSystem.ToString();
                
                // Picks the most detailed zoom from 16 down to 10 whose tile count fits maxTiles;
                // the check below catches areas that are still too big at zoom 10.
                int zoom = CalculateOptimalZoom(data, maxTiles);
                var tileRange = CalculateTileRange(data, zoom);
                int tilesX = tileRange.XMax - tileRange.XMin + 1;
                int tilesY = tileRange.YMax - tileRange.YMin + 1;
                int totalTiles = tilesX * tilesY;
                if (totalTiles > maxTiles)
                {
                    throw new Exception($"范围过大，瓦片数量 {totalTiles} 超过上限 {maxTiles}。请缩小范围或提高 Max Tiles。");
                }

                // 进度条总数: 2*(地形+卫星)
                int totalTasks = tilesX * tilesY * 2;
                
                RhinoApp.WriteLine($"[系统] 单位: {unitName} (x{scaleFactor}) | 缩放: Z{zoom} | 瓦片: {tilesX}x{tilesY}");
                // With no progress callback the Rhino status bar meter is used instead, and every
                // update to it is marshalled to the UI thread.
                bool useStatusBar = progress == null;
                if (useStatusBar)
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                        Rhino.UI.StatusBar.ShowProgressMeter(0, totalTasks, "正在下载地球数据...", true, true)));
                }
                else
                {
                    progress?.Invoke(0, totalTasks, "download");
                    status?.Invoke("正在下载地球数据...");
                }

                int finishedCount = 0;

                // Called from worker threads by both downloads; Interlocked keeps the shared count
                // exact, so it reaches totalTasks (tiles × 2) once every tile of both maps has
                // reported.
                var downloadProgress = new Action(() =>
                {
                    int current = Interlocked.Increment(ref finishedCount);
                    if (useStatusBar)
                    {
                        RhinoApp.InvokeOnUiThread((Action)(() => { Rhino.UI.StatusBar.UpdateProgressMeter(current, true); RhinoApp.Wait(); }));
                    }
                    else
                    {
                        progress?.Invoke(current, totalTasks, "download");
                    }
                });

                // Both maps download at the same time, and each call has its own throttle of 8, so
                // up to 16 requests can be in flight together.
                Task<Bitmap> heightMapTask = DownloadAndStitch(zoom, tileRange, "terrain-rgb", token, downloadProgress, cancellationToken);
                Task<Bitmap> textureMapTask = DownloadAndStitch(zoom, tileRange, "satellite", token, downloadProgress, cancellationToken);

                await Task.WhenAll(heightMapTask, textureMapTask);

                if (useStatusBar)
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        Rhino.UI.StatusBar.UpdateProgressMeter(totalTasks, true);
                        RhinoApp.WriteLine("下载完成，正在构建地形 Mesh...");
                    }));
                }
                else
                {
                    progress?.Invoke(totalTasks, totalTasks, "download");
                    status?.Invoke("下载完成，正在构建地形 Mesh...");
                }

                // Reading Result does not block here, because WhenAll has already completed both
                // tasks.
                Bitmap heightMap = heightMapTask.Result;
                Bitmap bigTextureMap = textureMapTask.Result;

                // DownloadAndStitch returns null whenever any tile is missing, so this stops
                // generation instead of building a terrain with gaps.
                if (heightMap == null || bigTextureMap == null)
                {
                    if (useStatusBar)
                    {
                        RhinoApp.InvokeOnUiThread((Action)(() => Rhino.UI.StatusBar.HideProgressMeter()));
                    }
                    throw new Exception("瓦片下载失败或不完整，请检查网络与 Token。");
                }

                // --- 4. 几何计算 ---
                var stitchedBounds = GetStitchedBounds(tileRange, zoom);
                // The tiles cover more ground than requested, so only the part of the stitched
                // image that falls inside data's bounds becomes mesh.
                var pixelCrop = CalculatePixelCrop(data, stitchedBounds, heightMap.Width, heightMap.Height);

                double avgLat = (data.North + data.South) / 2.0;
                double earthCircumference = 40075016.68;
                // Ground size of one 256-pixel tile pixel at the average latitude, e.g. zoom 16 at
                // latitude 0 gives 40075016.68 / 65536 / 256 ≈ 2.39 m, and at latitude 60 (cos
                // 0.5) about 1.19 m.
                double metersPerPixel = (earthCircumference * Math.Cos(avgLat * Math.PI / 180.0)) / Math.Pow(2, zoom) / 256.0;
                
                // --- 5. 生成地形 Mesh ---
                Mesh mesh = CreateCroppedMesh(heightMap, pixelCrop, metersPerPixel, step, scaleFactor, cancellationToken);
                if (useStatusBar)
                {
                    RhinoApp.InvokeOnUiThread((Action)(() => Rhino.UI.StatusBar.HideProgressMeter()));
                }
                // A null mesh means the crop yielded fewer than 2 rows or columns of samples;
                // generation then ends silently without adding anything.
                if (mesh == null) return;

                // 对齐原点
                BoundingBox finalBbox = mesh.GetBoundingBox(true);
                // 将中心点移动到 (0,0,0)
                Vector3d moveVec = Point3d.Origin - finalBbox.Center;
                // 执行移动
                mesh.Transform(Transform.Translation(moveVec));
                // 结果：地形中心现在位于 (0,0,0)。
                
                // --- 6. 构建建筑专用对齐数据 ---
                var alignData = new BuildingAlignmentData
                {
                    Bounds = stitchedBounds, // 瓦片拼接后的总边界 (WGS84)
                    ImageWidth = heightMap.Width,
                    ImageHeight = heightMap.Height,
                    Zoom = zoom,
                    // 地形裁剪后的有效区域
                    CropX = pixelCrop.X,
                    CropY = pixelCrop.Y,
                    CropW = pixelCrop.Width,
                    CropH = pixelCrop.Height,
                    MetersPerPixel = metersPerPixel
                };

                // --- 7. 添加到 Rhino ---
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    // Document changes happen on the UI thread: the mesh is added, then its object
                    // gets a new satellite material, set to take its material from the object.
                    var rhObjGuid = doc.Objects.AddMesh(mesh);
                    var rhObj = doc.Objects.FindId(rhObjGuid);
                    int matIndex = CreateSatelliteMaterial(doc, bigTextureMap, "RsEarth_Sat");
                    rhObj.Attributes.MaterialIndex = matIndex;
                    rhObj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    rhObj.CommitChanges();

                    var view = doc.Views.ActiveView;
                    if (view != null)
                    {
                        // Switches the active viewport to the display mode named "Rendered" so the
                        // texture is visible, then zooms to fit.
                        view.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Rendered");
                        view.ActiveViewport.ZoomExtents();
                        view.Redraw();
                    }
                    
                    double diffX = finalBbox.Max.X - finalBbox.Min.X;
                    double diffY = finalBbox.Max.Y - finalBbox.Min.Y;
                    RhinoApp.WriteLine($"✅ 地形生成完毕！尺寸: {diffX:F0} x {diffY:F0} {unitName}");
                    status?.Invoke("地形生成完成，正在处理后续...");
                }));

                // Building generation gets the mesh after it has been centred, together with
                // alignData, which ties the stitched tile bounds and crop to that same mesh.
                if (generateBuildings)
                {
                    await BuildingGenerator.GenerateBuildings(doc, data, mesh, scaleFactor, alignData, progress, status, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the run quietly with only a status message; any other
                // exception is shown in a message box.
                RhinoApp.InvokeOnUiThread((Action)(() => Rhino.UI.StatusBar.HideProgressMeter()));
                status?.Invoke("已取消");
            }
            catch (Exception ex)
            {
                RhinoApp.InvokeOnUiThread((Action)(() => Rhino.UI.StatusBar.HideProgressMeter()));
                RhinoApp.InvokeOnUiThread((Action)(() => System.Windows.Forms.MessageBox.Show("地形生成错误:\n" + ex.ToString())));
            }
        }

        // --- [裁剪逻辑] ---
        private static PixelRect CalculatePixelCrop(EarthData data, GeoBounds bounds, int imgW, int imgH)
        {
            // Longitude maps linearly across the stitched image, e.g. stitched West 0 and East 10
            // with requested 2.5..7.5 gives ratios 0.25 and 0.75, so on a 1024-pixel image the
            // crop spans x 256..768.
            double xRatio = (data.West - bounds.West) / (bounds.East - bounds.West);
            double xEndRatio = (data.East - bounds.West) / (bounds.East - bounds.West);

            double gridTop = LatToMercatorY(data.North);
            double gridBot = LatToMercatorY(data.South);
            double tileTop = LatToMercatorY(bounds.North);
            double tileBot = LatToMercatorY(bounds.South);

            // Latitude is not linear in tile images, so the ratios are taken in Mercator Y,
            // measured down from the top (north) edge.
            double yRatio = (tileTop - gridTop) / (tileTop - tileBot);
            double yEndRatio = (tileTop - gridBot) / (tileTop - tileBot);

            // Ratios are clamped to the image, and the width and height are forced to at least 1,
            // so the rectangle always stays inside the bitmap and is never empty.
            int startX = (int)(Math.Max(0, xRatio) * imgW);
            int endX = (int)(Math.Min(1.0, xEndRatio) * imgW);
            int startY = (int)(Math.Max(0, yRatio) * imgH);
            int endY = (int)(Math.Min(1.0, yEndRatio) * imgH);

            return new PixelRect
            {
                X = startX,
                Y = startY,
                Width = Math.Max(1, endX - startX),
                Height = Math.Max(1, endY - startY)
            };
        }

        // --- 基础工具 ---
        private static int CalculateOptimalZoom(EarthData d, int max)
        {
            // Counts the tiles at each zoom from the most detailed (16) down; if none fits, 10 is
            // returned anyway and the caller rejects it.
            for (int z = 16; z >= 10; z--)
            {
                var r = CalculateTileRange(d, z);
                if ((r.XMax - r.XMin + 1) * (r.YMax - r.YMin + 1) <= max) return z;
            }
            return 10;
        }

        private struct TileRange { public int XMin, XMax, YMin, YMax; }

        private static TileRange CalculateTileRange(EarthData d, int z)
        {
            // Standard slippy-map tile indices, e.g. z=1 (n=2), West -90 gives x=(int)(2×90/360)=0
            // and East 90 gives (int)(2×270/360)=1.
            int n = (int)Math.Pow(2, z);
            int x1 = (int)(n * ((d.West + 180) / 360.0));
            int x2 = (int)(n * ((d.East + 180) / 360.0));
            double latN = d.North * Math.PI / 180.0;
            double latS = d.South * Math.PI / 180.0;
            // Tile Y grows southward, so North gives the smaller index (YMin) and South the larger
            // (YMax).
            int y1 = (int)(n * (1 - Math.Log(Math.Tan(latN) + 1 / Math.Cos(latN)) / Math.PI) / 2.0);
            int y2 = (int)(n * (1 - Math.Log(Math.Tan(latS) + 1 / Math.Cos(latS)) / Math.PI) / 2.0);
            return new TileRange { XMin = x1, XMax = x2, YMin = y1, YMax = y2 };
        }

        private static GeoBounds GetStitchedBounds(TileRange r, int z)
        {
            // The north-west corner comes from the top-left tile and the south-east corner from
            // the far edges of the bottom-right tile.
            var tl = TileToLatLonBounds(r.XMin, r.YMin, z);
            var br = TileToLatLonBounds(r.XMax, r.YMax, z);
            return new GeoBounds {
                North = tl.North, West = tl.West,
                South = br.South, East = br.East
            };
        }

        private static GeoBounds TileToLatLonBounds(int x, int y, int z)
        {
            // A tile's south and east edges are the north and west edges of the next tile index,
            // y+1 and x+1.
            return new GeoBounds {
                North = TileToLat(y, z), South = TileToLat(y + 1, z),
                West = TileToLon(x, z), East = TileToLon(x + 1, z)
            };
        }

        /// <summary>
        /// x=0 gives -180 and x=2^z gives +180 degrees.
        /// </summary>
        private static double TileToLon(int x, int z) => x / Math.Pow(2, z) * 360.0 - 180.0;
        private static double TileToLat(int y, int z)
        {
            // Inverse Mercator: the Atan of 0.5·(e^n − e^−n), which is sinh(n), gives latitude;
            // y=0 gives n=π, about 85.05 degrees north.
            double n = Math.PI - 2.0 * Math.PI * y / Math.Pow(2, z);
            return 180.0 / Math.PI * Math.Atan(0.5 * (Math.Exp(n) - Math.Exp(-n)));
        }

        /// <summary>
        /// Mercator Y in radians-space, ln(tan(π/4 + φ/2)); latitude 0 gives 0 and it grows toward
        /// the north, which is why the crop ratios subtract from the top edge.
        /// </summary>
        private static double LatToMercatorY(double lat) => Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0));

        // --- [网格生成] ---
        private static Mesh CreateCroppedMesh(Bitmap bmp, PixelRect crop, double metersPerPixel, int userStep, double scaleFactor, CancellationToken cancellationToken)
        {
            Mesh mesh = new Mesh();
            int gridStep = userStep;
            // Large crops are sampled more sparsely, e.g. a 4000-pixel side forces a step of at
            // least 2 and a 6000-pixel side at least 4; a larger user step is kept.
            int maxDim = Math.Max(crop.Width, crop.Height);
            if (maxDim > 3000 && gridStep < 2) gridStep = 2;
            if (maxDim > 5000 && gridStep < 4) gridStep = 4;
            if (gridStep != userStep) RhinoApp.WriteLine($"[优化] 范围过大，自动调整精度至 Step {gridStep}");

            int countX = 0;
            int countY = 0;

            double imgW = bmp.Width - 1;
            double imgH = bmp.Height - 1;

            // 兼容处理：LockBits 在索引格式（如 Format8bppIndexed 灰度地形图）上会抛 ArgumentException
            // 转换为 24bpp 后再读取
            Bitmap workingBmp = null;
            try
            {
                // Formats other than 24bpp RGB and 32bpp ARGB are redrawn into a 24bpp copy so the
                // byte layout below is known; the copy is disposed in the outer finally.
                if (bmp.PixelFormat != PixelFormat.Format24bppRgb && bmp.PixelFormat != PixelFormat.Format32bppArgb)
                {
                    workingBmp = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(workingBmp))
                    {
                        g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                    }
                }
                else
                {
                    workingBmp = bmp;
                }

                Rectangle rect = new Rectangle(0, 0, workingBmp.Width, workingBmp.Height);
                BitmapData bmpData = workingBmp.LockBits(rect, ImageLockMode.ReadOnly, workingBmp.PixelFormat);
                try
                {
                    // 3 for 24bpp and 4 for 32bpp; in memory each pixel is stored B, G, R (then
                    // A), which the index reads below depend on.
                    int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;
                    int stride = bmpData.Stride;
                    int bytes = stride * bmpData.Height;
                    byte[] rgbValues = new byte[bytes];
                    Marshal.Copy(bmpData.Scan0, rgbValues, 0, bytes);

                    // 逐行生成坐标
                    for (int y = 0; y < crop.Height; y += gridStep)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        countX = 0;
                        for (int x = 0; x < crop.Width; x += gridStep)
                        {
                            // Loop positions are relative to the crop, while the pixel is read at
                            // its absolute position in the stitched image.
                            int currentX = crop.X + x;
                            int currentY = crop.Y + y;

                            // 边界保险：确保读取的是原图内部，不越界
                            if (currentX < workingBmp.Width && currentY < workingBmp.Height)
                            {
                                // 坐标计算直接使用米制单位，后续乘以 scaleFactor (来自外部)
                                double localX = x * metersPerPixel * scaleFactor;
                                // Y is flipped so image row 0 (north) gets the largest Y, which
                                // puts north along +Y in the model.
                                double localY = (crop.Height - y) * metersPerPixel * scaleFactor;

                                // The row offset uses stride rather than width × bytesPerPixel
                                // because bitmap rows can be padded.
                                int index = (currentY * stride) + (currentX * bytesPerPixel);
                                byte b = rgbValues[index];     // Blue
                                byte g = rgbValues[index + 1]; // Green
                                byte r = rgbValues[index + 2]; // Red

                                // Terrain-RGB 解码
                                double zVal = -10000.0 + ((r * 256 * 256 + g * 256 + b) * 0.1);
                                // Terrain-RGB height above is −10000 + (R·65536 + G·256 + B)·0.1
                                // metres, e.g. R=1, G=134, B=160 gives 100000·0.1 − 10000 = 0 m;
                                // it is then scaled to model units like X and Y.
                                double zMeters = zVal * scaleFactor;

                                // UVs are taken over the whole stitched image, not the crop, so
                                // the cropped mesh samples the matching part of the satellite
                                // image stitched from the same tile range.
                                double u = (double)currentX / imgW;
                                double v = 1.0 - ((double)currentY / imgH);

                                mesh.Vertices.Add(localX, localY, zMeters);
                                mesh.TextureCoordinates.Add(u, v);
                                countX++;
                            }
                        }
                        countY++;
                    }
                }
                finally
                {
                    // Unlocking sits in its own finally so the bits are released even when
                    // cancellation throws inside the loop.
                    workingBmp.UnlockBits(bmpData);
                }
            }
            finally
            {
                // Only a converted copy is disposed; the caller's bitmap is left alone.
                if (workingBmp != null && !ReferenceEquals(workingBmp, bmp)) workingBmp.Dispose();
            }

            // countX holds the sample count of the last row and countY the number of rows; a quad
            // grid needs at least 2 of each.
            if (countX < 2 || countY < 2) return null;

            // 面片连接
            for (int j = 0; j < countY - 1; j++)
            {
                for (int i = 0; i < countX - 1; i++)
                {
                    // Vertices are stored row by row, so with countX=3 the first quad is 0, 3, 4,
                    // 1: the current sample, the one below it, below-right, then right.
                    int p0 = j * countX + i;
                    mesh.Faces.AddFace(p0, p0 + countX, p0 + countX + 1, p0 + 1);
                }
            }

            // Compact drops unused parts of the mesh after the faces are added.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        // --- 网络与材质 ---
        private static async Task<Bitmap> DownloadAndStitch(int zoom, TileRange range, string type, string token, Action onProgress, CancellationToken cancellationToken)
        {
            // The tile grid size; the finished canvas is cols × rows tiles.
            int cols = range.XMax - range.XMin + 1;
            int rows = range.YMax - range.YMin + 1;
            // Tiles are keyed "x_y" by their absolute indices and filled in by concurrent tasks,
            // so a thread-safe dictionary is used.
            var tileCache = new ConcurrentDictionary<string, Bitmap>();
            var tasks = new List<Task>();
            using (var throttler = new SemaphoreSlim(MaxConcurrentDownloads))
            {
                for (int y = range.YMin; y <= range.YMax; y++)
                {
                    for (int x = range.XMin; x <= range.XMax; x++)
                    {
                        // For-loop variables are shared across iterations, so copies are taken for
                        // the lambda to capture.
                        int cx = x, cy = y;
                        tasks.Add(Task.Run(async () =>
                        {
                            // The wait happens before the try, so Release in finally only runs
                            // after a slot was actually taken.
                            await throttler.WaitAsync(cancellationToken);
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var b = await DownloadTile(zoom, cx, cy, type, token, cancellationToken);
                                // A failed tile is still counted as progress but is left out of
                                // the cache, and that later makes the whole stitch fail.
                                if (b != null) tileCache.TryAdd($"{cx}_{cy}", b);
                                onProgress?.Invoke();
                            }
                            finally
                            {
                                throttler.Release();
                            }
                        }, cancellationToken));
                    }
                }
                // Awaited inside the using block so the semaphore is not disposed while tasks
                // still use it.
                await Task.WhenAll(tasks);
            }

            int total = cols * rows;
            // 没有任何瓦片或瓦片不完整时整体返回空，避免拼接出带缺口的图
            if (tileCache.IsEmpty) return null;

            // A partial set is discarded, and its bitmaps disposed, rather than stitched with
            // holes.
            if (tileCache.Count < total)
            {
                RhinoApp.WriteLine($"错误: 瓦片下载不完整，已获取 {tileCache.Count}/{total}。");
                foreach (var v in tileCache.Values) v.Dispose();
                tileCache.Clear();
                return null;
            }

            // Every tile is assumed to share the first one's size; the canvas is laid out as a
            // grid of that size.
            int w = 0;
            int h = 0;
            var first = tileCache.Values.GetEnumerator();
            if (!first.MoveNext()) return null;
            w = first.Current.Width;
            h = first.Current.Height;

            // E.g. 3×2 tiles of 256 px give a 768×512 canvas, with each tile drawn at (x −
            // XMin)·w, (y − YMin)·h.
            Bitmap canvas = new Bitmap(cols * w, rows * h);
            using (var g = Graphics.FromImage(canvas))
            {
                for (int y = range.YMin; y <= range.YMax; y++)
                    for (int x = range.XMin; x <= range.XMax; x++)
                    {
                        if (tileCache.TryGetValue($"{x}_{y}", out var t))
                            g.DrawImage(t, (x - range.XMin) * w, (y - range.YMin) * h, w, h);
                    }
            }
            // Tiles have been drawn onto the canvas and are no longer needed; only the canvas goes
            // back to the caller, which owns it.
            foreach (var b in tileCache.Values) b.Dispose();
            tileCache.Clear();
            return canvas;
        }

        private static async Task<Bitmap> DownloadTile(int zoom, int x, int y, string type, string token, CancellationToken cancellationToken)
        {
            // Satellite tiles are fetched as JPEG, and other types (here terrain-rgb) as "pngraw",
            // the lossless PNG that the height decoding needs.
            string suffix = type.Contains("satellite") ? "jpg" : "pngraw";
            string url = $"https://api.mapbox.com/v4/mapbox.{type}/{zoom}/{x}/{y}.{suffix}?access_token={token}";
            // Every failure, whether network, HTTP, decoding or cancellation, returns null, so a
            // missing tile is the caller's only sign that something went wrong.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] d = await TerrainNetwork.GetTileClient().GetByteArrayAsync(url);
                cancellationToken.ThrowIfCancellationRequested();
                return new Bitmap(new MemoryStream(d));
            }
            catch { return null; }
        }

        private static int CreateSatelliteMaterial(RhinoDoc doc, Bitmap image, string name)
        {
            // A new GUID name is used each time because the material refers to this file path, so
            // earlier terrains keep their own textures.
            string p = Path.Combine(TextureCacheRoot, $"rsEarth_{Guid.NewGuid()}.jpg");
            image.Save(p, ImageFormat.Jpeg);
            // Pruning runs after each save, keeping the folder from growing without bound.
            CleanupOldTextures(TextureCacheRoot, 50);
            int i = doc.Materials.Add();
            var m = doc.Materials[i];
            m.Name = name;
            m.SetBitmapTexture(p);
            m.CommitChanges();
            return i;
        }
        private static void CleanupOldTextures(string folder, int keepCount)
        {
            try {
                // Files are sorted newest first; those from index keepCount on are deleted only if
                // they are 7 or more days old, e.g. of 60 files the 10 oldest go only when past
                // that age.
                var f = new DirectoryInfo(folder).GetFiles("rsEarth_*.jpg").OrderByDescending(file => file.CreationTimeUtc).ToList();
                var cutoff = DateTime.UtcNow.AddDays(-7);
                // 保留最近 keepCount 个,超出且 7 天以上才删
                for (int i = keepCount; i < f.Count; i++)
                    if (f[i].CreationTimeUtc <= cutoff) { try { f[i].Delete(); } catch { } }
            }
            catch { }
        }
    }

    // ==========================================
    // 核心网络客户端
    // ==========================================
    internal static class TerrainNetwork
    {
        /// <summary>
        /// One lock guards the proxy settings, the current proxy key and all three cached clients.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static bool _proxyEnabled;
        private static string _proxyUrl = "";
        private static bool _debugEnabled;
        private static string _proxyKey = "";
        private static HttpClient _tileClient;
        private static HttpClient _overpassClient;
        private static HttpClient _geoClient;

        /// <summary>
        /// New settings take effect lazily: the next GetClient call sees a different proxy key and
        /// rebuilds the clients.
        /// </summary>
        internal static void UpdateProxySettings(string proxyUrl, bool enabled, bool debugEnabled)
        {
            lock (SyncRoot)
            {
                _proxyUrl = proxyUrl ?? "";
                _proxyEnabled = enabled;
                _debugEnabled = debugEnabled;
            }
        }

        /// <summary>
        /// Tile and geocoding clients time out after 15 seconds, and the Overpass client after 30.
        /// </summary>
        internal static HttpClient GetTileClient()
        {
            return GetClient(ref _tileClient, 15);
        }

        internal static HttpClient GetOverpassClient()
        {
            return GetClient(ref _overpassClient, 30);
        }

        internal static HttpClient GetGeoClient()
        {
            return GetClient(ref _geoClient, 15);
        }

        /// <summary>
        /// A proxy is produced only when the debug flag and the enable flag are both set and a URL
        /// is given; otherwise false is returned with an empty error.
        /// </summary>
        internal static bool TryCreateProxy(out IWebProxy proxy, out string error)
        {
            proxy = null;
            error = "";
            string url;
            bool enabled;
            bool debugEnabled;
            lock (SyncRoot)
            {
                url = _proxyUrl;
                enabled = _proxyEnabled;
                debugEnabled = _debugEnabled;
            }

            // Settings are copied under the lock above, so the checks below run on one consistent
            // snapshot.
            if (!debugEnabled || !enabled || string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var proxyUri))
            {
                error = "代理地址无效。";
                return false;
            }
            // SOCKS URLs are rejected with an error message and no proxy.
            if (proxyUri.Scheme.StartsWith("socks", StringComparison.OrdinalIgnoreCase))
            {
                error = "当前 .NET Framework 目标不支持 SOCKS 代理。";
                return false;
            }
            proxy = new WebProxy(proxyUri);
            return true;
        }

        /// <summary>
        /// client is a ref to one of the static fields, so after a reset it reads null and is
        /// recreated with the new proxy settings.
        /// </summary>
        private static HttpClient GetClient(ref HttpClient client, int timeoutSeconds)
        {
            lock (SyncRoot)
            {
                var key = BuildProxyKey();
                // Any change to the debug flag, enable flag or URL disposes all three clients, not
                // just the one being requested.
                if (key != _proxyKey)
                {
                    _tileClient?.Dispose();
                    _overpassClient?.Dispose();
                    _geoClient?.Dispose();
                    _tileClient = _overpassClient = _geoClient = null;
                    _proxyKey = key;
                }
                if (client != null) return client;
                client = CreateHttpClient(timeoutSeconds);
                return client;
            }
        }

        private static string BuildProxyKey()
        {
            return $"{_debugEnabled}|{_proxyEnabled}|{_proxyUrl}";
        }

        /// <summary>
        /// Each client gets its own handler, with a proxy only when TryCreateProxy succeeds; a
        /// proxy error is ignored and the client connects directly.
        /// </summary>
        private static HttpClient CreateHttpClient(int timeoutSeconds)
        {
            var handler = new HttpClientHandler();
            if (TryCreateProxy(out var proxy, out _))
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            var client = new HttpClient(handler)
            {
                DefaultRequestHeaders = { { "User-Agent", "rsEarth" } },
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
            return client;
        }
    }
}

namespace Shared.TerrainEdit
{
    /// <summary>
    /// Small 2D helpers on System.Numerics vectors, for point-in-polygon and point-to-polyline
    /// distance tests.
    /// </summary>
    internal static class Geometry2D
    {
        internal static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // 射线法判断点是否在多边形内
        internal static bool PolygonContainsPoint(System.Numerics.Vector2[] polygon, System.Numerics.Vector2 p)
        {
            // Null or fewer than 3 vertices counts as not containing the point.
            if (polygon == null) return false;
            int n = polygon.Length;
            if (n < 3) return false;
            bool inside = false;
            var q = polygon[n - 1];
            for (int i = 0; i < n; i++)
            {
                var a = polygon[i];
                // Ray casting: an edge counts only if it straddles p's horizontal line, and a
                // crossing to the right of p flips inside; q starts at the last vertex so the
                // closing edge is included.
                if ((a.Y > p.Y) != (q.Y > p.Y))
                {
                    float t = (p.Y - q.Y) / (a.Y - q.Y);
                    float x = q.X + t * (a.X - q.X);
                    if (x > p.X) inside = !inside;
                }
                q = a;
            }
            return inside;
        }

        // 计算点到折线的最近距离；closed=true 时把折线收尾（首尾相连）
        internal static float DistancePointToPolyline(System.Numerics.Vector2[] polyline, System.Numerics.Vector2 p, bool closed)
        {
            // Null or empty returns +Infinity, so any real distance compares as smaller.
            if (polyline == null) return float.PositiveInfinity;
            int n = polyline.Length;
            if (n == 0) return float.PositiveInfinity;
            if (n == 1) return System.Numerics.Vector2.Distance(polyline[0], p);
            float best = float.PositiveInfinity;
            // Closed polylines also test the segment from the last point back to the first, which
            // the modulo below picks out.
            int segEnd = closed ? n : n - 1;
            for (int i = 0; i < segEnd; i++)
            {
                var a = polyline[i];
                var b = polyline[(i + 1) % n];
                float d = DistancePointToSegment(a, b, p);
                if (d < best) best = d;
            }
            return best;
        }

        private static float DistancePointToSegment(System.Numerics.Vector2 a, System.Numerics.Vector2 b, System.Numerics.Vector2 p)
        {
            var ab = b - a;
            float len2 = System.Numerics.Vector2.Dot(ab, ab);
            // A zero-length segment falls back to the distance to its single point, avoiding a
            // division by zero.
            if (len2 <= 1e-20f) return System.Numerics.Vector2.Distance(a, p);
            // Projects p onto the segment and clamps, e.g. a=(0,0), b=(10,0), p=(15,3) gives
            // t=1.5, clamped to 1, so the distance is to (10,0): √34 ≈ 5.83.
            float t = System.Numerics.Vector2.Dot(p - a, ab) / len2;
            t = Clamp(t, 0f, 1f);
            return System.Numerics.Vector2.Distance(a + t * ab, p);
        }
    }
}
