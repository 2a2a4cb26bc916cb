// Stand-in of the WebView2 runtime's core API (Microsoft.Web.WebView2.Core): the browser (Edge) is not here, so a page is not
// rendered and its script does not run. NavigateToString makes it the page shown and prints its title; each message the form
// posts to the page is printed; a message the page's script would post is typed by the user (WinForms/TypedPageInput.cs) and
// raised as WebMessageReceived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        static readonly Regex s_title = new Regex("<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex s_postedValue = new Regex(@"^\$(\w+)\.(.+)$");

        // The last message posted to the page for each action, as the page's script keeps what it was sent.
        readonly Dictionary<string, JToken> _lastPosted = new Dictionary<string, JToken>();
        string _title = "";

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>The HTML becomes the page shown (nothing is rendered; what an earlier page was sent is dropped); its title is printed.</summary>
        public void NavigateToString(string htmlContent)
        {
            var title = s_title.Match(htmlContent ?? "");
            _title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "";
            _lastPosted.Clear();
            Console.WriteLine("Page: " + _title);
        }

        /// <summary>The message reaches the page as a string: it is printed (long strings shortened) and kept by its action.</summary>
        public void PostWebMessageAsString(string webMessageAsString)
        {
            var message = Parse(webMessageAsString);
            if (message is JObject && message["action"]?.Type == JTokenType.String) _lastPosted[(string)message["action"]] = message;
            Console.WriteLine(_title + " gets: " + (Shortened(message)?.ToString(Formatting.None) ?? webMessageAsString));
        }

        /// <summary>
        /// Stand-in hook: the page's script posts the typed JSON message, and WebMessageReceived is raised with it. A string value
        /// "$action.path" in it stands for what the page was sent: the value at that path in the last message posted to the page
        /// with that action (for example "$capture.payload.base64", the image of the last capture).
        /// </summary>
        internal void PostTypedWebMessage(string webMessageAsJson)
        {
            var message = Parse(webMessageAsJson);
            foreach (var value in Strings(message))
            {
                var reference = s_postedValue.Match((string)value);
                if (reference.Success && _lastPosted.TryGetValue(reference.Groups[1].Value, out var posted) && posted.SelectToken(reference.Groups[2].Value) is JToken found)
                    value.Replace(found.DeepClone());
            }
            var json = message?.ToString(Formatting.None) ?? webMessageAsJson;
            Console.WriteLine(_title + " posts: " + (Shortened(message)?.ToString(Formatting.None) ?? json));
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        // JSON as the page's script reads it (dates stay strings); null when the text is not JSON.
        static JToken Parse(string json)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(reader);
            }
            catch (JsonException) { return null; }
        }

        static List<JValue> Strings(JToken token)
        {
            var all = token is JContainer container ? container.Descendants() : new[] { token };
            return all.OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList();
        }

        // A copy for printing: strings over 120 characters (images) cut to their start and length.
        static JToken Shortened(JToken message)
        {
            if (message == null) return null;
            var copy = message.DeepClone();
            foreach (var value in Strings(copy).Where(v => ((string)v).Length > 120))
                value.Value = ((string)value).Substring(0, 40) + "...(" + ((string)value).Length + " characters)";
            return copy;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) { WebMessageAsJson = webMessageAsJson; }

        /// <summary>The message the page's script posted, as JSON.</summary>
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>The version of the runtime that is here: this stand-in's.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }
}
