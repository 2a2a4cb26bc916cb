/*
 * Turns the active Rhino viewport into an AI-rendered image through the Gemini generateContent
 * endpoint, inside one WinForms window. A capture step crops and scales the viewport to the chosen
 * ratio and width and stores the base image, a render step posts it with the prompt and an
 * optional style reference, and the returned image becomes the result shown in the preview. The
 * form keeps three bitmaps (base, result, reference) as shared state, and each button handler
 * swaps which one the preview shows and which buttons are enabled. The API key and last prompt are
 * loaded from a JSON file on Load and written back before each render and on closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using System.ComponentModel;

namespace RenmeTor.AiRenderOld
{
    public class AiRenderForm : Form
    {
        /// <summary>
        /// Inserted into the request path between "models/" and ":generateContent", so it must be a
        /// model id the endpoint accepts.
        /// </summary>
        private const string MODEL_NAME = "gemini-3-pro-image-preview";
        /// <summary>
        /// JSON file in the user's Personal folder; it is read once on Load and written by
        /// SaveConfig.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// Base image sent as the first image in each request. It is set by Capture or by "use
        /// result" and is shown when Compare is held.
        /// </summary>
        private Bitmap _capturedBitmap = null;
        /// <summary>
        /// Latest image returned by the API. When it is null, Save, Compare and "use result" are
        /// disabled.
        /// </summary>
        private Bitmap _resultBitmap = null;
        /// <summary>
        /// Optional style image. Once loaded it is sent with every render until another file
        /// replaces it.
        /// </summary>
        private Bitmap _referenceBitmap = null;
        /// <summary>
        /// Chosen once from Rhino's UI language and checked by every handler that writes
        /// user-facing text.
        /// </summary>
        private bool _isChinese = false;

        #region Designer Fields

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pbPreview;
        private System.Windows.Forms.GroupBox grpControls;
        private System.Windows.Forms.GroupBox grpApi;
        private System.Windows.Forms.Label lblKey;
        private System.Windows.Forms.TextBox txtApiKey;
        private System.Windows.Forms.CheckBox chkSaveKey;
        private System.Windows.Forms.Button btnCapture;
        private System.Windows.Forms.Button btnRefImage;
        private System.Windows.Forms.TextBox txtPrompt;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.Button btnRender;
        private System.Windows.Forms.Button btnSaveFile;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblResolution;
        private System.Windows.Forms.ComboBox cmbResolution;
        private System.Windows.Forms.Button btnCompare;
        private System.Windows.Forms.ComboBox cmbAspectRatio;
        private System.Windows.Forms.Label lblAspectRatio;
        private System.Windows.Forms.Button btnUseResult;

        #endregion

        public AiRenderForm()
        {
            // Must run before InitLanguage, which writes text into the controls created here.
            InitializeComponent();

            _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RhinoAiRenderOld_Config.json");

            // 设置最小尺寸
            this.MinimumSize = new Size(500, 300);

            // Replaces the designer's English captions and refills both combo boxes, so the
            // defaults below index the refilled lists.
            InitLanguage();

            this.Load += AiRenderForm_Load;
            this.FormClosing += AiRenderForm_FormClosing;

            // Index 1 is the 1920-wide entry, the default capture width.
            if (cmbResolution.Items.Count > 1) cmbResolution.SelectedIndex = 1;
            if (cmbAspectRatio.Items.Count > 0) cmbAspectRatio.SelectedIndex = 0;
        }

        private void InitLanguage()
        {
            try
            {
                // LanguageIdentifier is a Windows LCID; an unknown id makes CultureInfo throw, and
                // the catch then falls back to English.
                var culture = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
                // Matching only the two-letter code treats every Chinese variant the same.
                _isChinese = culture.TwoLetterISOLanguageName.ToLower() == "zh";
            }
            catch { _isChinese = false; }

            // Emojis
            string iconCam = "📷";
            string iconRender = "🚀";
            string iconSave = "💾";
            string iconCompare = "👁";
            string iconReset = "🔄";
            string iconRef = "🖼";

            if (_isChinese)
            {
                this.Text = "Rhino AI 渲染助手 老版 (Gemini 3 Pro)";
                grpApi.Text = "API 设置";
                lblKey.Text = "Google API Key:";
                chkSaveKey.Text = "记住配置";

                grpControls.Text = "控制面板";
                btnCapture.Text = $"{iconCam} 获取视窗截图";
                btnRefImage.Text = $"{iconRef} 上传参考图";
                lblResolution.Text = "画质:";
                lblAspectRatio.Text = "比例:";
                lblPrompt.Text = "提示词 (Prompt):";
                btnRender.Text = $"{iconRender} 开始 AI 渲染";
                btnSaveFile.Text = $"{iconSave} 保存图片";
                btnCompare.Text = $"{iconCompare} 按住对比原图";
                btnUseResult.Text = $"{iconReset} 结果设为底图";
                lblStatus.Text = "准备就绪";

                cmbResolution.Items.Clear();
                cmbResolution.Items.AddRange(new object[] { "标准 (1280x720) - 1K", "高清 (1920x1080) - 1K", "超清 (2560x1440) - 2K", "电影级 (3840x2160) - 2K+" });
                cmbAspectRatio.Items.Clear();
                // Ratio items are the same plain strings in both languages, because
                // btnCapture_Click compares the selected text literally.
                cmbAspectRatio.Items.AddRange(new object[] { "16:9", "4:3", "1:1", "3:4", "9:16" });
            }
            else
            {
                this.Text = "Rhino AI Render (Gemini 3 Pro)";
                grpApi.Text = "Settings";
                lblKey.Text = "Google API Key:";
                chkSaveKey.Text = "Save Config";

                grpControls.Text = "Control Panel";
                btnCapture.Text = $"{iconCam} Capture View";
                btnRefImage.Text = $"{iconRef} Reference Image";
                lblResolution.Text = "Quality:";
                lblAspectRatio.Text = "Ratio:";
                lblPrompt.Text = "Prompt:";
                btnRender.Text = $"{iconRender} AI RENDER";
                btnSaveFile.Text = $"{iconSave} Save Image";
                btnCompare.Text = $"{iconCompare} Hold to Compare";
                btnUseResult.Text = $"{iconReset} Use Result Input";
                lblStatus.Text = "Ready";

                cmbResolution.Items.Clear();
                cmbResolution.Items.AddRange(new object[] { "Standard (1280x720) - 1K", "High (1920x1080) - 1K", "Ultra (2560x1440) - 2K", "Cinema (3840x2160) - 2K+" });
                cmbAspectRatio.Items.Clear();
                cmbAspectRatio.Items.AddRange(new object[] { "16:9", "4:3", "1:1", "3:4", "9:16" });
            }

            grpApi.ForeColor = Color.White;
            grpControls.ForeColor = Color.White;
            btnCapture.ForeColor = Color.White;
            btnRefImage.ForeColor = Color.White;
            btnRender.ForeColor = Color.White;
            btnSaveFile.ForeColor = Color.White;
            btnCompare.ForeColor = Color.White;
            // Both branches are followed by the same colours, and "use result" keeps its own
            // accent colour to match its border.
            btnUseResult.ForeColor = Color.DarkTurquoise;

            if (cmbResolution.Items.Count > 1) cmbResolution.SelectedIndex = 1;
            if (cmbAspectRatio.Items.Count > 0) cmbAspectRatio.SelectedIndex = 0;
        }

        private void AiRenderForm_Load(object sender, EventArgs e)
        {
            // A missing, unreadable or malformed file is ignored, and the designer default prompt
            // stays in place.
            if (File.Exists(_configPath))
            {
                try
                {
                    var json = File.ReadAllText(_configPath);
                    var c = JsonConvert.DeserializeObject<ConfigData>(json);
                    if (c != null)
                    {
                        txtApiKey.Text = c.ApiKey;
                        txtPrompt.Text = c.LastPrompt;
                    }
                }
                catch { }
            }
        }

        private void SaveConfig()
        {
            // Unchecking the box only stops further writes; an existing file is left as it is.
            if (chkSaveKey.Checked)
            {
                // The key is trimmed the same way btnRender_Click trims it, while the prompt is
                // saved as typed.
                var d = new ConfigData { ApiKey = txtApiKey.Text.Trim(), LastPrompt = txtPrompt.Text };
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(d, Formatting.Indented));
            }
        }

        private void AiRenderForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveConfig();
        }

        /// <summary>
        /// Makes the last result the new base image so the next render refines it. A copy is made,
        /// and _resultBitmap is cleared so the compare and save controls reflect that no fresh
        /// result exists yet.
        /// </summary>
        private void btnUseResult_Click(object sender, EventArgs e)
        {
            if (_resultBitmap == null) return;
            if (_capturedBitmap != null) _capturedBitmap.Dispose();
            _capturedBitmap = new Bitmap(_resultBitmap);
            pbPreview.Image = _capturedBitmap;
            _resultBitmap = null;
            btnCompare.Enabled = false;
            btnSaveFile.Enabled = false;
            btnUseResult.Enabled = false;
            lblStatus.Text = _isChinese ? "已将结果设为底图，请修改提示词后再次渲染" : "Result set as input. Modify prompt and render again.";
        }

        /// <summary>
        /// Compare works by press-and-hold: MouseDown shows the base image and MouseUp restores the
        /// result.
        /// </summary>
        private void btnCompare_MouseDown(object sender, MouseEventArgs e) { if (_capturedBitmap != null) pbPreview.Image = _capturedBitmap; }
        private void btnCompare_MouseUp(object sender, MouseEventArgs e)
        {
            // Falls back to the base image when no result exists, so releasing the button never
            // leaves the preview empty.
            if (_resultBitmap != null) pbPreview.Image = _resultBitmap;
            else if (_capturedBitmap != null) pbPreview.Image = _capturedBitmap;
        }

        private void btnRefImage_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = _isChinese ? "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.webp" : "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.webp";
                ofd.Title = _isChinese ? "选择参考图" : "Select Reference Image";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // The previous reference is disposed before it is replaced. If the new
                        // file fails to load, the catch shows the error and the field still holds
                        // the disposed bitmap.
                        if (_referenceBitmap != null) _referenceBitmap.Dispose();
                        _referenceBitmap = new Bitmap(ofd.FileName);
                        string icon = "🖼";
                        btnRefImage.Text = _isChinese ? $"{icon} 参考图已加载 ✓" : $"{icon} Ref Loaded ✓";
                        btnRefImage.ForeColor = Color.LimeGreen;
                        lblStatus.Text = _isChinese ? $"参考图已加载: {_referenceBitmap.Width}x{_referenceBitmap.Height}" : $"Reference loaded: {_referenceBitmap.Width}x{_referenceBitmap.Height}";
                    }
                    catch (Exception ex) { MessageBox.Show((_isChinese ? "加载参考图失败:\n" : "Failed to load reference:\n") + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Captures the active viewport at its current pixel size, then SmartCrop cuts it to the
        /// chosen ratio and scales it to the chosen width. Any previous result is dropped, because
        /// it no longer matches the base image.
        /// </summary>
        private void btnCapture_Click(object sender, EventArgs e)
        {
            try
            {
                var view = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView;
                if (view != null)
                {
                    // A missing selection falls back to 16:9, and any unmatched text also keeps
                    // the 16:9 initial value.
                    string selectedRatioStr = cmbAspectRatio.SelectedItem?.ToString() ?? "16:9";
                    double targetAspectRatio = 16.0 / 9.0;
                    if (selectedRatioStr == "4:3") targetAspectRatio = 4.0 / 3.0;
                    if (selectedRatioStr == "1:1") targetAspectRatio = 1.0;
                    if (selectedRatioStr == "3:4") targetAspectRatio = 3.0 / 4.0;
                    if (selectedRatioStr == "9:16") targetAspectRatio = 9.0 / 16.0;

                    int targetWidth = 1920;
                    // Indexes follow the four resolution entries; an unexpected index keeps 1920.
                    switch (cmbResolution.SelectedIndex)
                    {
                        case 0: targetWidth = 1280; break;
                        case 1: targetWidth = 1920; break;
                        case 2: targetWidth = 2560; break;
                        case 3: targetWidth = 3840; break;
                    }

                    // Width stays fixed and height is derived from it: 1920 at 16:9 gives 1080,
                    // while 1280 at 9:16 gives (int)(1280/0.5625) = 2275, so portrait ratios
                    // produce tall images.
                    int targetH = (int)(targetWidth / targetAspectRatio);

                    // 按视口原始尺寸截图，不改变视口本身
                    Size currentSize = view.Size;

                    using (Bitmap rawBmp = view.CaptureToBitmap(currentSize))
                    {
                        // rawBmp is disposed on leaving the using block, and that is only possible
                        // because SmartCrop draws into a new bitmap and returns it.
                        _capturedBitmap = SmartCrop(rawBmp, targetWidth, targetH, targetAspectRatio);
                    }

                    pbPreview.Image = _capturedBitmap;

                    _resultBitmap = null;
                    btnSaveFile.Enabled = false;
                    btnCompare.Enabled = false;
                    btnUseResult.Enabled = false;
                    lblStatus.Text = _isChinese ? $"截图成功: {targetWidth}x{targetH} ({selectedRatioStr})" : $"Captured: {targetWidth}x{targetH} ({selectedRatioStr})";
                }
            }
            catch (Exception ex) { MessageBox.Show("Error: " + ex.Message); }
        }

        /// <summary>
        /// Takes the largest centred rectangle of the target aspect that fits inside the original,
        /// then draws it scaled into a new targetW×targetH bitmap, which the caller owns.
        /// </summary>
        private Bitmap SmartCrop(Bitmap original, int targetW, int targetH, double targetAspect)
        {
            int w = original.Width;
            int h = original.Height;
            double origAspect = (double)w / h;

            int cropW, cropH;
            int x = 0, y = 0;

            // The original is wider than the target, so full height is kept and the sides are
            // trimmed. For example, 1600x600 at 16:9 gives cropW = (int)(600*1.7778) = 1066 and x
            // = (1600-1066)/2 = 267.
            if (origAspect > targetAspect)
            {
                cropH = h;
                cropW = (int)(h * targetAspect);
                x = (w - cropW) / 2;
            }
            else
            {
                // The original is taller than or equal to the target, so full width is kept and
                // top and bottom are trimmed. For example, 1000x800 at 16:9 gives cropH =
                // (int)(1000/1.7778) = 562 and y = (800-562)/2 = 119.
                cropW = w;
                cropH = (int)(w / targetAspect);
                y = (h - cropH) / 2;
            }

            Bitmap resizedBitmap = new Bitmap(targetW, targetH);
            using (Graphics g = Graphics.FromImage(resizedBitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                g.DrawImage(original,
                    new Rectangle(0, 0, targetW, targetH),
                    new Rectangle(x, y, cropW, cropH),
                    GraphicsUnit.Pixel
                );
            }
            return resizedBitmap;
        }

        /// <summary>
        /// Checks the key before the capture and saves the config in between, so a typed key is
        /// persisted even when no capture exists yet. The finally block restores the controls on
        /// success, HTTP error, timeout or parse failure alike.
        /// </summary>
        private async void btnRender_Click(object sender, EventArgs e)
        {
            string k = txtApiKey.Text.Trim();
            if (string.IsNullOrEmpty(k))
            {
                MessageBox.Show(_isChinese ? "请输入 Key" : "No Key");
                return;
            }
            SaveConfig();
            if (_capturedBitmap == null)
            {
                MessageBox.Show(_isChinese ? "请先截图" : "No Capture");
                return;
            }
            SetBusyState(true);
            try
            {
                // Both images are sent as JPEG to match the "image/jpeg" MIME type declared in
                // CallGeminiApi.
                string b64 = BitmapToBase64(_capturedBitmap);
                string refB64 = _referenceBitmap != null ? BitmapToBase64(_referenceBitmap) : null;

                string p = txtPrompt.Text;
                // 若选 2K 和 4K 档，都一律传 "2K" 给大模型（以免其不支持 4K 参数直接报错）
                string sizeParam = (cmbResolution.SelectedIndex >= 2) ? "2K" : "1K";

                _resultBitmap = await CallGeminiApi(k, b64, p, sizeParam, refB64);

                if (_resultBitmap != null)
                {
                    pbPreview.Image = _resultBitmap;
                    pbPreview.Refresh();
                    btnSaveFile.Enabled = true;
                    btnCompare.Enabled = true;
                    btnUseResult.Enabled = true;
                    lblStatus.Text = _isChinese ? $"渲染成功! 尺寸: {_resultBitmap.Width}x{_resultBitmap.Height}" : $"Success! Output: {_resultBitmap.Width}x{_resultBitmap.Height}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show((_isChinese ? "失败:\n" : "Failed:\n") + ex.Message);
                lblStatus.Text = _isChinese ? "失败" : "Failed";
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Posts a single-turn request with the parts in a fixed order: prompt text, base image,
        /// then the optional reference image. It returns the first inline image found in the first
        /// candidate and throws on an HTTP error, a finish reason other than STOP, or a response
        /// with no image.
        /// </summary>
        private async Task<Bitmap> CallGeminiApi(string key, string b64, string p, string sizeParam, string referenceB64 = null)
        {
            using (var c = new HttpClient())
            {
                // A one-minute limit. When it expires HttpClient throws, and btnRender_Click
                // reports that as a failure.
                c.Timeout = TimeSpan.FromMinutes(1);
                // An override read from RENMETOR_IMAGE_API_BASE is used as a prefix before
                // "v1beta/...", so it must end with a slash.
                string u = $"{Environment.GetEnvironmentVariable("RENMETOR_IMAGE_API_BASE") ?? "https://generativelanguage.googleapis.com/"}v1beta/models/{MODEL_NAME}:generateContent?key={key}";
                var parts = new List<GeminiPart>();

                string effectivePrompt = p;
                if (!string.IsNullOrEmpty(referenceB64))
                {
                    // This prefix speaks of "the second image", which holds only because the
                    // reference part is added after the base image below.
                    effectivePrompt = "Respect the base image content and composition. The second image is the reference image; use it only for overall style, lighting, material tone, and color palette, without copying objects or layout." + "\n" + p;
                }

                parts.Add(new GeminiPart { Text = effectivePrompt });
                parts.Add(new GeminiPart { InlineData = new GeminiInlineData { MimeType = "image/jpeg", Data = b64 } });

                if (!string.IsNullOrEmpty(referenceB64))
                {
                    parts.Add(new GeminiPart { InlineData = new GeminiInlineData { MimeType = "image/jpeg", Data = referenceB64 } });
                }

                // Asks for image-only output at the given size and sets all five listed harm
                // categories to BLOCK_NONE.
                var req = new GeminiRequest
                {
                    Contents = new[] { new GeminiContent { Parts = parts.ToArray() } },
                    GenerationConfig = new GenConfig
                    {
                        ResponseModalities = new[] { "IMAGE" },
                        ImageConfig = new ImgConfig { ImageSize = sizeParam }
                    },
                    SafetySettings = new[] {
                        new SafetySetting { Category = "HARM_CATEGORY_HARASSMENT", Threshold = "BLOCK_NONE" },
                        new SafetySetting { Category = "HARM_CATEGORY_HATE_SPEECH", Threshold = "BLOCK_NONE" },
                        new SafetySetting { Category = "HARM_CATEGORY_SEXUALLY_EXPLICIT", Threshold = "BLOCK_NONE" },
                        new SafetySetting { Category = "HARM_CATEGORY_DANGEROUS_CONTENT", Threshold = "BLOCK_NONE" },
                        new SafetySetting { Category = "HARM_CATEGORY_CIVIC_INTEGRITY", Threshold = "BLOCK_NONE" }
                    }
                };

                // NullValueHandling.Ignore drops unset members, so a text part carries no
                // inline-data field and an image part carries no text field.
                HttpContent h = new StringContent(JsonConvert.SerializeObject(req, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                var res = await c.PostAsync(u, h);
                var rs = await res.Content.ReadAsStringAsync();

                // The response body is included in the exception so the API's own error text
                // reaches the message box.
                if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {res.StatusCode}:\n{rs}");

                var o = JObject.Parse(rs);
                var ca = o["candidates"];

                if (ca != null && ca.HasValues)
                {
                    var fr = ca[0]["finishReason"]?.ToString();
                    // A missing finishReason is accepted, and only an explicit value other than
                    // STOP aborts.
                    if (fr != null && fr != "STOP") throw new Exception("AI 停止生成，原因: " + fr);

                    var cp = ca[0]["content"]?["parts"];
                    if (cp != null)
                    {
                        foreach (var pt in cp)
                        {
                            // Both camelCase and snake_case spellings of the inline-data key are
                            // accepted.
                            var id = pt["inlineData"] ?? pt["inline_data"];
                            if (id != null)
                            {
                                byte[] d = Convert.FromBase64String(id["data"].ToString());
                                // The bitmap is copied because a GDI+ Bitmap built from a stream
                                // needs that stream for its lifetime, and the MemoryStream is
                                // disposed here.
                                using (var ms = new MemoryStream(d))
                                using (var t = new Bitmap(ms)) return new Bitmap(t);
                            }
                        }
                    }
                }
                // Used when no image part was found; the first text part, if any, is shown so the
                // model's explanation appears in the error.
                string txt = o["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
                throw new Exception(_isChinese ? "未返回图片数据。\n文本: " + txt : "No image.\nText: " + txt);
            }
        }

        private void btnSaveFile_Click(object sender, EventArgs e)
        {
            if (_resultBitmap == null) return;
            using (var s = new SaveFileDialog())
            {
                s.Filter = "PNG|*.png|JPG|*.jpg";
                // The default name carries a month-day and time stamp and no extension; the dialog
                // appends one from the selected filter.
                s.FileName = $"AI_Render_{DateTime.Now:MMdd_HHmmss}";
                if (s.ShowDialog() == DialogResult.OK)
                {
                    // The format follows the final extension, so only names ending in ".jpg" are
                    // written as JPEG and everything else is written as PNG.
                    var f = s.FileName.ToLower().EndsWith(".jpg") ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png;
                    _resultBitmap.Save(s.FileName, f);
                }
            }
        }

        /// <summary>
        /// Locks input controls during a request. The Save button is left alone, and Compare and
        /// "use result" are re-enabled afterwards only when a result exists.
        /// </summary>
        private void SetBusyState(bool isBusy)
        {
            btnRender.Enabled = !isBusy;
            btnCapture.Enabled = !isBusy;
            btnRefImage.Enabled = !isBusy;
            cmbResolution.Enabled = !isBusy;
            cmbAspectRatio.Enabled = !isBusy;
            btnCompare.Enabled = !isBusy && _resultBitmap != null;
            btnUseResult.Enabled = !isBusy && _resultBitmap != null;
            this.Cursor = isBusy ? Cursors.WaitCursor : Cursors.Default;
            string ico = "🚀";
            // The idle text has to be rebuilt here in the current language, because the busy text
            // overwrote the caption that InitLanguage set.
            btnRender.Text = isBusy ? (_isChinese ? "正在生成..." : "Rendering...") : (_isChinese ? $"{ico} 开始 AI 渲染" : $"{ico} AI RENDER");
        }

        private string BitmapToBase64(Bitmap bmp)
        {
            // Encodes with the default JPEG encoder settings, so the image sent is lossy even when
            // the capture is lossless.
            using (var m = new MemoryStream()) { bmp.Save(m, ImageFormat.Jpeg); return Convert.ToBase64String(m.ToArray()); }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout, a 1600x720 window with the preview anchored on all sides and
        /// the control panel anchored right. Most captions set here are replaced by InitLanguage.
        /// </summary>
        private void InitializeComponent() {
            this.pbPreview = new System.Windows.Forms.PictureBox();
            this.grpControls = new System.Windows.Forms.GroupBox();
            this.btnUseResult = new System.Windows.Forms.Button();
            this.cmbAspectRatio = new System.Windows.Forms.ComboBox();
            this.lblAspectRatio = new System.Windows.Forms.Label();
            this.btnCompare = new System.Windows.Forms.Button();
            this.cmbResolution = new System.Windows.Forms.ComboBox();
            this.lblResolution = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnSaveFile = new System.Windows.Forms.Button();
            this.btnRender = new System.Windows.Forms.Button();
            this.txtPrompt = new System.Windows.Forms.TextBox();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.btnCapture = new System.Windows.Forms.Button();
            this.btnRefImage = new System.Windows.Forms.Button();
            this.grpApi = new System.Windows.Forms.GroupBox();
            this.chkSaveKey = new System.Windows.Forms.CheckBox();
            this.txtApiKey = new System.Windows.Forms.TextBox();
            this.lblKey = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbPreview)).BeginInit();
            this.grpControls.SuspendLayout();
            this.grpApi.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbPreview
            // 
            this.pbPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pbPreview.BackColor = Color.FromArgb(25, 25, 25);
            this.pbPreview.BorderStyle = BorderStyle.FixedSingle;
            this.pbPreview.Location = new System.Drawing.Point(20, 20);
            this.pbPreview.Name = "pbPreview";
            this.pbPreview.Size = new System.Drawing.Size(1200, 675);
            this.pbPreview.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbPreview.TabIndex = 0;
            this.pbPreview.TabStop = false;
            // 
            // grpControls
            // 
            this.grpControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpControls.Controls.Add(this.btnUseResult);
            this.grpControls.Controls.Add(this.cmbAspectRatio);
            this.grpControls.Controls.Add(this.lblAspectRatio);
            this.grpControls.Controls.Add(this.btnCompare);
            this.grpControls.Controls.Add(this.cmbResolution);
            this.grpControls.Controls.Add(this.lblResolution);
            this.grpControls.Controls.Add(this.lblStatus);
            this.grpControls.Controls.Add(this.btnSaveFile);
            this.grpControls.Controls.Add(this.btnRender);
            this.grpControls.Controls.Add(this.txtPrompt);
            this.grpControls.Controls.Add(this.lblPrompt);
            this.grpControls.Controls.Add(this.btnCapture);
            this.grpControls.Controls.Add(this.btnRefImage);
            this.grpControls.Controls.Add(this.grpApi);
            this.grpControls.Font = new Font("Microsoft YaHei", 9F);
            this.grpControls.ForeColor = Color.White;
            this.grpControls.Location = new System.Drawing.Point(1240, 15);
            this.grpControls.Name = "grpControls";
            this.grpControls.Size = new System.Drawing.Size(340, 680);
            this.grpControls.TabIndex = 1;
            this.grpControls.TabStop = false;
            this.grpControls.Text = "Control Panel";
            // 
            // btnUseResult
            // 
            this.btnUseResult.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUseResult.BackColor = Color.FromArgb(45, 45, 48);
            this.btnUseResult.Enabled = false;
            this.btnUseResult.FlatStyle = FlatStyle.Flat;
            this.btnUseResult.Font = new Font("Microsoft YaHei", 9F);
            this.btnUseResult.ForeColor = Color.DarkTurquoise;
            this.btnUseResult.FlatAppearance.BorderColor = Color.DarkTurquoise;
            this.btnUseResult.Location = new System.Drawing.Point(165, 575);
            this.btnUseResult.Name = "btnUseResult";
            this.btnUseResult.Size = new System.Drawing.Size(160, 40);
            this.btnUseResult.TabIndex = 13;
            this.btnUseResult.Text = "🔄 Use Result";
            this.btnUseResult.UseVisualStyleBackColor = false;
            this.btnUseResult.Click += new System.EventHandler(this.btnUseResult_Click);
            // 
            // btnCompare
            // 
            this.btnCompare.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCompare.BackColor = Color.FromArgb(45, 45, 48);
            this.btnCompare.Enabled = false;
            this.btnCompare.FlatStyle = FlatStyle.Flat;
            this.btnCompare.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
            this.btnCompare.ForeColor = Color.White;
            this.btnCompare.FlatAppearance.BorderColor = Color.Gray;
            this.btnCompare.Location = new System.Drawing.Point(15, 575);
            this.btnCompare.Name = "btnCompare";
            this.btnCompare.Size = new System.Drawing.Size(140, 40);
            this.btnCompare.TabIndex = 10;
            this.btnCompare.Text = "👁\uFE0F Compare";
            this.btnCompare.UseVisualStyleBackColor = false;
            this.btnCompare.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnCompare_MouseDown);
            this.btnCompare.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnCompare_MouseUp);
            // 
            // cmbAspectRatio
            // 
            this.cmbAspectRatio.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbAspectRatio.BackColor = Color.FromArgb(45, 45, 48);
            this.cmbAspectRatio.FlatStyle = FlatStyle.Flat;
            this.cmbAspectRatio.ForeColor = Color.White;
            this.cmbAspectRatio.FormattingEnabled = true;
            this.cmbAspectRatio.Location = new System.Drawing.Point(210, 110);
            this.cmbAspectRatio.Name = "cmbAspectRatio";
            this.cmbAspectRatio.Size = new System.Drawing.Size(115, 25);
            this.cmbAspectRatio.TabIndex = 12;
            // 
            // lblAspectRatio
            // 
            this.lblAspectRatio.AutoSize = true;
            this.lblAspectRatio.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            this.lblAspectRatio.ForeColor = Color.White;
            this.lblAspectRatio.Location = new System.Drawing.Point(145, 113);
            this.lblAspectRatio.Name = "lblAspectRatio";
            this.lblAspectRatio.Size = new System.Drawing.Size(59, 17);
            this.lblAspectRatio.TabIndex = 11;
            this.lblAspectRatio.Text = "Ratio:";
            // 
            // cmbResolution
            // 
            this.cmbResolution.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbResolution.BackColor = Color.FromArgb(45, 45, 48);
            this.cmbResolution.FlatStyle = FlatStyle.Flat;
            this.cmbResolution.ForeColor = Color.White;
            this.cmbResolution.FormattingEnabled = true;
            this.cmbResolution.Location = new System.Drawing.Point(80, 260);
            this.cmbResolution.Name = "cmbResolution";
            this.cmbResolution.Size = new System.Drawing.Size(245, 25);
            this.cmbResolution.TabIndex = 9;
            // 
            // lblResolution
            // 
            this.lblResolution.AutoSize = true;
            this.lblResolution.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            this.lblResolution.ForeColor = Color.White;
            this.lblResolution.Location = new System.Drawing.Point(15, 263);
            this.lblResolution.Name = "lblResolution";
            this.lblResolution.Size = new System.Drawing.Size(56, 17);
            this.lblResolution.TabIndex = 8;
            this.lblResolution.Text = "Quality:";
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.ForeColor = Color.White;
            this.lblStatus.Location = new System.Drawing.Point(15, 665);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(310, 20);
            this.lblStatus.TabIndex = 6;
            this.lblStatus.Text = "Ready";
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnSaveFile
            // 
            this.btnSaveFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSaveFile.BackColor = Color.FromArgb(45, 45, 48);
            this.btnSaveFile.Enabled = false;
            this.btnSaveFile.FlatStyle = FlatStyle.Flat;
            this.btnSaveFile.Font = new Font("Microsoft YaHei", 9F);
            this.btnSaveFile.ForeColor = Color.White;
            this.btnSaveFile.FlatAppearance.BorderColor = Color.DarkOrange;
            this.btnSaveFile.FlatAppearance.BorderSize = 1;
            this.btnSaveFile.Location = new System.Drawing.Point(15, 620);
            this.btnSaveFile.Name = "btnSaveFile";
            this.btnSaveFile.Size = new System.Drawing.Size(310, 40);
            this.btnSaveFile.TabIndex = 5;
            this.btnSaveFile.Text = "💾 Save Image";
            this.btnSaveFile.UseVisualStyleBackColor = false;
            this.btnSaveFile.Click += new System.EventHandler(this.btnSaveFile_Click);
            // 
            // btnRender
            // 
            this.btnRender.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRender.BackColor = Color.FromArgb(255, 153, 0);
            this.btnRender.FlatStyle = FlatStyle.Flat;
            this.btnRender.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            this.btnRender.ForeColor = Color.White;
            this.btnRender.FlatAppearance.BorderSize = 0;
            this.btnRender.Location = new System.Drawing.Point(15, 480);
            this.btnRender.Name = "btnRender";
            this.btnRender.Size = new System.Drawing.Size(310, 80);
            this.btnRender.TabIndex = 4;
            this.btnRender.Text = "🚀 AI RENDER";
            this.btnRender.UseVisualStyleBackColor = false;
            this.btnRender.Click += new System.EventHandler(this.btnRender_Click);
            // 
            // txtPrompt
            // 
            this.txtPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPrompt.BackColor = Color.FromArgb(45, 45, 48);
            this.txtPrompt.BorderStyle = BorderStyle.FixedSingle;
            this.txtPrompt.ForeColor = Color.White;
            this.txtPrompt.Location = new System.Drawing.Point(15, 310);
            this.txtPrompt.Multiline = true;
            this.txtPrompt.Name = "txtPrompt";
            this.txtPrompt.ScrollBars = ScrollBars.Vertical;
            this.txtPrompt.Size = new System.Drawing.Size(310, 150);
            this.txtPrompt.TabIndex = 3;
            this.txtPrompt.Text = "Photorealistic architectural rendering, sunny day, high detail, 8k resolution";
            // 
            // lblPrompt
            // 
            this.lblPrompt.AutoSize = true;
            this.lblPrompt.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            this.lblPrompt.ForeColor = Color.White;
            this.lblPrompt.Location = new System.Drawing.Point(15, 290);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(117, 17);
            this.lblPrompt.TabIndex = 2;
            this.lblPrompt.Text = "Prompt (提示词):";
            // 
            // btnCapture
            // 
            this.btnCapture.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCapture.BackColor = Color.FromArgb(60, 60, 60);
            this.btnCapture.FlatStyle = FlatStyle.Flat;
            this.btnCapture.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
            this.btnCapture.ForeColor = Color.White;
            this.btnCapture.FlatAppearance.BorderColor = Color.Orange;
            this.btnCapture.Location = new System.Drawing.Point(15, 140);
            this.btnCapture.Name = "btnCapture";
            this.btnCapture.Size = new System.Drawing.Size(310, 50);
            this.btnCapture.TabIndex = 1;
            this.btnCapture.Text = "📷 Capture View";
            this.btnCapture.UseVisualStyleBackColor = false;
            this.btnCapture.Click += new System.EventHandler(this.btnCapture_Click);
            // 
            // btnRefImage
            // 
            this.btnRefImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefImage.BackColor = Color.FromArgb(50, 50, 55);
            this.btnRefImage.FlatStyle = FlatStyle.Flat;
            this.btnRefImage.Font = new Font("Microsoft YaHei", 9F);
            this.btnRefImage.ForeColor = Color.White;
            this.btnRefImage.FlatAppearance.BorderColor = Color.MediumPurple;
            this.btnRefImage.FlatAppearance.BorderSize = 1;
            this.btnRefImage.Location = new System.Drawing.Point(15, 200);
            this.btnRefImage.Name = "btnRefImage";
            this.btnRefImage.Size = new System.Drawing.Size(310, 35);
            this.btnRefImage.TabIndex = 14;
            this.btnRefImage.Text = "🖼 Reference Image";
            this.btnRefImage.UseVisualStyleBackColor = false;
            this.btnRefImage.Click += new System.EventHandler(this.btnRefImage_Click);
            // 
            // grpApi
            // 
            this.grpApi.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpApi.Controls.Add(this.chkSaveKey);
            this.grpApi.Controls.Add(this.txtApiKey);
            this.grpApi.Controls.Add(this.lblKey);
            this.grpApi.ForeColor = Color.White;
            this.grpApi.Location = new System.Drawing.Point(15, 25);
            this.grpApi.Name = "grpApi";
            this.grpApi.Size = new System.Drawing.Size(310, 80);
            this.grpApi.TabIndex = 0;
            this.grpApi.TabStop = false;
            this.grpApi.Text = "Settings";
            // 
            // chkSaveKey
            // 
            this.chkSaveKey.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkSaveKey.AutoSize = true;
            this.chkSaveKey.Checked = true;
            this.chkSaveKey.CheckState = CheckState.Checked;
            this.chkSaveKey.ForeColor = Color.White;
            this.chkSaveKey.Location = new System.Drawing.Point(250, 48);
            this.chkSaveKey.Name = "chkSaveKey";
            this.chkSaveKey.Size = new System.Drawing.Size(53, 21);
            this.chkSaveKey.TabIndex = 2;
            this.chkSaveKey.Text = "Save";
            this.chkSaveKey.UseVisualStyleBackColor = true;
            // 
            // txtApiKey
            // 
            this.txtApiKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtApiKey.BackColor = Color.FromArgb(45, 45, 48);
            this.txtApiKey.BorderStyle = BorderStyle.FixedSingle;
            this.txtApiKey.ForeColor = Color.White;
            this.txtApiKey.Location = new System.Drawing.Point(15, 45);
            this.txtApiKey.Name = "txtApiKey";
            this.txtApiKey.PasswordChar = '*';
            this.txtApiKey.Size = new System.Drawing.Size(220, 23);
            this.txtApiKey.TabIndex = 1;
            // 
            // lblKey
            // 
            this.lblKey.AutoSize = true;
            this.lblKey.ForeColor = Color.White;
            this.lblKey.Location = new System.Drawing.Point(15, 25);
            this.lblKey.Name = "lblKey";
            this.lblKey.Size = new System.Drawing.Size(107, 17);
            this.lblKey.TabIndex = 0;
            this.lblKey.Text = "Google API Key:";
            // 
            // AiRenderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(30, 30, 30);
            this.ClientSize = new System.Drawing.Size(1600, 720);
            this.Controls.Add(this.grpControls);
            this.Controls.Add(this.pbPreview);
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.Name = "AiRenderForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Rhino AI Render";
            ((System.ComponentModel.ISupportInitialize)(this.pbPreview)).EndInit();
            this.grpControls.ResumeLayout(false);
            this.grpControls.PerformLayout();
            this.grpApi.ResumeLayout(false);
            this.grpApi.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
