// Stand-in of the AI service the AI render and AI modeler windows call (which can't be had here): a loopback HTTP server answering
// a render with an image made from the image it was sent, and a chat request with a plain script made from the prompt.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenmeTor.ImageService
{
    /// <summary>
    /// Answers POST .../models/{model}:generateContent?key=... (parts: text, then inline images) with one inline PNG,
    /// and a generic POST {prompt, image, reference, size} (data URLs, Bearer key) with {"image": base64}.
    /// The answer is the first image sent, toned towards the mean colour of the second one (the reference) when there is one,
    /// else to sepia, and scaled to the requested size ("1K" = 1024 px wide, "2K" = 2048, else kept).
    /// A POST .../chat/completions {model, messages} (Bearer key) is answered with one choice: a script made from the last user message.
    /// </summary>
    public sealed class ImageServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _log;

        public ImageServer(TextWriter log) { _log = log ?? TextWriter.Null; }

        public void Start(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                int status; string body;
                try { (status, body) = Handle(ctx.Request); }
                catch (Exception ex) { (status, body) = (400, JsonConvert.SerializeObject(new { error = new { code = 400, message = ex.Message } })); }
                _log.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + status);
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception ex) { _log.WriteLine("response not sent: " + ex.Message); }
            }
        }

        private (int, string) Handle(HttpListenerRequest req)
        {
            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            var body = JObject.Parse(text);
            if (req.Url.AbsolutePath.EndsWith(":generateContent", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(req.QueryString["key"])) return (403, Error(403, "API key not valid."));
                var parts = body["contents"]?[0]?["parts"] as JArray ?? new JArray();
                var images = parts.Select(p => p["inline_data"] ?? p["inlineData"]).Where(d => d != null).Select(d => (string)d["data"]).ToList();
                if (images.Count == 0) return (400, Error(400, "no image part"));
                var prompt = string.Join(" ", parts.Select(p => (string)p["text"]).Where(t => t != null));
                _log.WriteLine("generateContent: " + images.Count + " image(s), size " + body["generationConfig"]?["imageConfig"]?["imageSize"] + ", prompt: " + prompt);
                var png = Render(images[0], images.Count > 1 ? images[1] : null, (string)body["generationConfig"]?["imageConfig"]?["imageSize"]);
                var answer = new { candidates = new[] { new { finishReason = "STOP", content = new { parts = new object[] { new { inlineData = new { mimeType = "image/png", data = png } } } } } } };
                return (200, JsonConvert.SerializeObject(answer));
            }
            var auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return (401, Error(401, "missing Bearer key"));
            if (req.Url.AbsolutePath.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                var prompt = (string)(body["messages"] as JArray)?.LastOrDefault(m => (string)m["role"] == "user")?["content"];
                if (string.IsNullOrWhiteSpace(prompt)) return (400, Error(400, "no user message"));
                _log.WriteLine("chat: model " + body["model"] + ", prompt: " + prompt);
                var choice = new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = Script(prompt) } };
                return (200, JsonConvert.SerializeObject(new { choices = new[] { choice } }));
            }
            var image = (string)body["image"];
            if (string.IsNullOrWhiteSpace(image)) return (400, Error(400, "no image"));
            _log.WriteLine("generic: size " + body["size"] + ", prompt: " + body["prompt"]);
            return (200, JsonConvert.SerializeObject(new { image = Render(StripDataUrl(image), StripDataUrl((string)body["reference"]), (string)body["size"]) }));
        }

        /// <summary>A plain RhinoScriptSyntax script made from the prompt: the prompt as comment lines, then a text of it placed at the origin.</summary>
        private static string Script(string prompt)
        {
            var comments = prompt.Replace("\r", "").Split('\n').Select(line => "# " + line);
            return string.Join("\n", comments) + "\nimport rhinoscriptsyntax as rs\nrs.AddText(" + JsonConvert.ToString(prompt) + ", (0, 0, 0))\n";
        }

        private static string Error(int code, string message) => JsonConvert.SerializeObject(new { error = new { code, message } });

        private static string StripDataUrl(string s) => string.IsNullOrEmpty(s) ? s : s.Substring(s.IndexOf(',') + 1);

        /// <summary>The sent image toned towards the reference's mean colour (sepia without one), scaled to the size asked for; PNG base64.</summary>
        public static string Render(string base64, string referenceBase64, string size)
        {
            using (var src = Decode(base64))
            {
                var tone = Color.FromArgb(112, 66, 20);
                if (!string.IsNullOrEmpty(referenceBase64)) using (var reference = Decode(referenceBase64)) tone = MeanColor(reference);
                int width = size == "1K" ? 1024 : size == "2K" ? 2048 : src.Width;
                int height = Math.Max(1, (int)Math.Round((double)src.Height * width / src.Width));
                using (var scaled = new Bitmap(src, width, height))
                {
                    var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    var px = new byte[data.Stride * height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
                    for (int i = 0; i + 3 < px.Length; i += 4)
                    {
                        double l = (0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2]) / 255.0; // B, G, R, A
                        px[i] = (byte)Mix(tone.B, l); px[i + 1] = (byte)Mix(tone.G, l); px[i + 2] = (byte)Mix(tone.R, l); px[i + 3] = 255;
                    }
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
                    scaled.UnlockBits(data);
                    using (var ms = new MemoryStream()) { scaled.Save(ms, ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
                }
            }
        }

        // Lightness l keeps its place between black (0), the tone (0.5) and white (1).
        private static int Mix(int tone, double l) => (int)Math.Round(l < 0.5 ? tone * l * 2 : tone + (255 - tone) * (l - 0.5) * 2);

        private static Bitmap Decode(string base64) { using (var ms = new MemoryStream(Convert.FromBase64String(base64))) return new Bitmap(ms); }

        private static Color MeanColor(Bitmap bmp)
        {
            long r = 0, g = 0, b = 0, n = 0;
            for (int y = 0; y < bmp.Height; y += Math.Max(1, bmp.Height / 64))
                for (int x = 0; x < bmp.Width; x += Math.Max(1, bmp.Width / 64)) { var c = bmp.GetPixel(x, y); r += c.R; g += c.G; b += c.B; n++; }
            return Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
        }
    }

    public static class Program
    {
        /// <summary>ImageService.exe [--port 8090]</summary>
        public static void Main(string[] args)
        {
            var port = args.Length >= 2 && args[0] == "--port" ? int.Parse(args[1]) : 8090;
            new ImageServer(Console.Out).Start(port);
            Console.WriteLine("ImageService (stand-in) on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
