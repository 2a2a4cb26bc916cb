/*
 * Plain data classes that Newtonsoft.Json maps to and from JSON, using the names given in each
 * JsonProperty attribute. ConfigData holds two saved strings. GeminiRequest nests arrays of
 * GeminiContent, each holding GeminiPart items with text or inline data, alongside a GenConfig and
 * SafetySetting entries.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Eto.Drawing;
using System.Security.Cryptography.X509Certificates;
using WinForms = System.Windows.Forms;
using Rhino.Input.Custom;
using System.Reflection;
using Newtonsoft.Json;

namespace RenmeTor.AiRenderOld
{
    // ==========================================
    // DATA CLASSES
    // ==========================================
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ConfigData
    {
        /// <summary>
        /// Defaults to an empty string, so a key absent from the JSON still leaves a non-null
        /// value.
        /// </summary>
        [JsonProperty("ApiKey")] public string ApiKey { get; set; } = "";
        [JsonProperty("LastPrompt")] public string LastPrompt { get; set; } = "";
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GeminiRequest
    {
        /// <summary>
        /// These properties have no initializers, so each stays null until set.
        /// </summary>
        [JsonProperty("contents")] public GeminiContent[] Contents { get; set; }
        [JsonProperty("generationConfig")] public GenConfig GenerationConfig { get; set; }
        [JsonProperty("safetySettings")] public SafetySetting[] SafetySettings { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GeminiContent
    {
        [JsonProperty("parts")] public GeminiPart[] Parts { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GeminiPart
    {
        [JsonProperty("text")] public string Text { get; set; }
        /// <summary>
        /// The JSON name here is snake_case while most others are camelCase. The attribute string
        /// is what gets written, so renaming the C# property does not change the JSON.
        /// </summary>
        [JsonProperty("inline_data")] public GeminiInlineData InlineData { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GeminiInlineData
    {
        [JsonProperty("mime_type")] public string MimeType { get; set; }
        [JsonProperty("data")] public string Data { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GenConfig
    {
        /// <summary>
        /// Serialized as a JSON array of strings.
        /// </summary>
        [JsonProperty("responseModalities")] public string[] ResponseModalities { get; set; }
        [JsonProperty("imageConfig")] public ImgConfig ImageConfig { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ImgConfig
    {
        [JsonProperty("imageSize")] public string ImageSize { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class SafetySetting
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("threshold")] public string Threshold { get; set; }
    }
}
