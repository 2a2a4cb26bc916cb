/*
 * Checks and activates a license for this machine against two HTTP endpoints. It caches the key in
 * a JSON file under the user's roaming application data folder and publishes the result through
 * two static fields of SysKernel. ValidateLicense first asks the server for the key bound to the
 * machine serial; if none is returned, it validates the locally saved key instead. ActivateLicense
 * validates a key the user typed. Both validation paths end in InterpretValidateKeyResponse, which
 * maps the server's business code to a localized message, and every success runs
 * ApplySecurityLogic and then SaveLicense with the key the server returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RenmeTor
{
    public static class LicenseManager
    {


        // ==================== 配置 ====================
        // 配置文件将存放在当前用户的应用程序数据目录中（如 C:\Users\用户名\AppData\Roaming\RenmeTor\license.json）；
        // 配置文件会保存用户输入的 SecretKey（以及任何其他需要的字段），确保下次启动 Rhino 不会要求重复输入。
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenmeTor",
            "license.json");

        // 获取用户密钥的接口地址
        private const string GetUserKeyUrl = "https://license.cadtools.example/userkey/getUserkey";
        // 验证（或激活）密钥的接口地址
        private const string ValidateKeyUrl = "https://license.cadtools.example/userkey/getKey";

        // 全局复用一个 HttpClient
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // 本地配置文件中保存的结构
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class LicenseInfo
        {
            /// <summary>
            /// The only field persisted. LoadLicense yields null instead of an instance when the
            /// file is missing or unreadable, so callers check both the object and this property.
            /// </summary>
            public string SecretKey { get; set; }
        }

        // ==================== 密钥校验 ====================
        private static void ApplySecurityLogic(string key)
        {
            // Derives SysKernel.GeomoetryScale from the key and sets IsVerified. A key that is
            // null, empty or lacks the case-insensitive prefix resets both to the values SysKernel
            // starts with.
            try
            {
                // 1) 检查密钥是否存在且以“renmetor”开头
                // 2) 取前 6 位字符，每位的 Unicode 值相加，再除以 675
                // 3) 将计算出的结果赋给 GeomoetryScale
                // 4) 标记 IsVerified 为 true

                if (!string.IsNullOrEmpty(key) &&
                    key.StartsWith("renmetor", StringComparison.OrdinalIgnoreCase))
                {
                    double sum = 0.0;
                    // A key that passes the prefix check has at least eight characters, so len is
                    // always 6 here and Min only bounds the loop.
                    int len = Math.Min(6, key.Length);

                    for (int i = 0; i < len; i++)
                    {
                        // Adds each character's UTF-16 code unit. Example: for "renmetor-..." the
                        // sum is r 114 + e 101 + n 110 + m 109 + e 101 + t 116 = 651.
                        sum += (int)key[i];
                    }

                    // Example: 651 / 675 gives about 0.964. Because the prefix check ignores case,
                    // an upper-case "RENMET" sums to 459 and gives 0.68, so the scale depends on
                    // the key's casing.
                    SysKernel.GeomoetryScale = sum / 675.0;
                    SysKernel.IsVerified = true;
                }
                else
                {
                    // These match SysKernel's initializers, so a rejected key leaves the kernel as
                    // if it had never been verified.
                    SysKernel.GeomoetryScale = 0.000001;
                    SysKernel.IsVerified = false;
                }
            }
            catch
            {
                // 捕获任何异常并视为校验失败
                SysKernel.GeomoetryScale = 0.000001;
                SysKernel.IsVerified = false;
            }
        }

        /// <summary>
        /// 校验是否有效：从本地加载密钥后，调用 /userkey/getUserkey 与 /userkey/getKey
        /// </summary>
        /// <param name="errorMsg">若验证失败，输出错误信息</param>
        /// <returns>true = 验证通过，false = 验证失败</returns>
        public static bool ValidateLicense(out string errorMsg)
        {
            // The language comes from Rhino's appearance setting, and any two-letter name other
            // than "zh" gets English text. This setup sits outside the try, so only the requests
            // and their handling below are caught.
            CultureInfo ci = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string networkErr = ci.TwoLetterISOLanguageName == "zh"
                ? "无法连接验证服务器"
                : "Unable to connect to the authentication server.";
            string expiredMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "密钥已过期，请重新激活"
                : "The key has expired. Please reactivate.";
            string notActivatedMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "未找到本地密钥，请先激活"
                : "Local key not found. Please activate first.";
            string unknownRespMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "未知服务器响应"
                : "Unknown server response.";

            // Set first so that every return path leaves errorMsg defined; a successful return
            // leaves it null.
            errorMsg = null;



            // 获取机器码并读取本地 SecretKey
            string machineSerial = Rs_Functions.Rs_Functions.GetMachineSerial();
            // Read before any request is made. The result is null when the file is missing or
            // cannot be parsed, and it is only consulted when the server reports no bound key.
            LicenseInfo localInfo = LoadLicense();

            try
            {
                // 请求 /getUserkey 以获取当前已绑定的 SecretKey
                JObject getPayload = new JObject { ["userId"] = machineSerial };
                // A null result covers every PostJson failure: timeout, connection error, empty
                // body or unparseable JSON.
                GetUserkeyResponse getResp = PostJson<GetUserkeyResponse>(GetUserKeyUrl, getPayload);

                if (getResp == null)
                {
                    errorMsg = networkErr;
                    return false;
                }

                // A server-bound key takes precedence over the local file: it is applied and
                // written to disk without calling /getKey, so this path produces no effective-day
                // count. ApplySecurityLogic runs before SaveLicense, so if the write throws, the
                // catch below returns false while SysKernel already holds the new state.
                if (getResp.code == 200 && getResp.data != null && !string.IsNullOrEmpty(getResp.data.secretKey))
                {
                    // 找到已绑定密钥 → 缓存并保存
                    ApplySecurityLogic(getResp.data.secretKey);
                    SaveLicense(new LicenseInfo { SecretKey = getResp.data.secretKey });
                    return true;
                }
                else if (getResp.code == 201)
                {
                    // 未找到绑定密钥，且本地无密钥 → 需要激活
                    if (localInfo == null || string.IsNullOrEmpty(localInfo.SecretKey))
                    {
                        // With code 201 and no local key the user sees the expired message,
                        // whereas code 400 in the same situation reports that no local key exists.
                        errorMsg = expiredMsg;
                        return false;
                    }
                    // 用本地密钥调用 /getKey
                    JObject validatePayload = new JObject
                    {
                        ["userId"] = machineSerial,
                        ["secretKey"] = localInfo.SecretKey
                    };
                    // Validates the saved key instead. On success the shared interpretation
                    // replaces the saved key with the one the server returns.
                    var valResp = PostJson<ValidateKeyResponse>(ValidateKeyUrl, validatePayload);
                    int _;
                    // The effective-day count is discarded, because this method only reports pass
                    // or fail.
                    return InterpretValidateKeyResponse(valResp, localInfo.SecretKey, out errorMsg, out _);
                }
                else if (getResp.code == 400)
                {
                    // 未找到绑定密钥，且本地无密钥 → 需要激活
                    if (localInfo == null || string.IsNullOrEmpty(localInfo.SecretKey))
                    {
                        errorMsg = notActivatedMsg;
                        return false;
                    }
                    // 用本地密钥调用 /getKey
                    var valResp = PostJson<ValidateKeyResponse>(
                        ValidateKeyUrl,
                        new
                        {
                            userId = machineSerial,
                            secretKey = localInfo.SecretKey
                        });
                    int _;
                    // The anonymous object serializes through JsonConvert to the same userId and
                    // secretKey fields as the JObject in the 201 branch, so both branches send the
                    // same request body.
                    return InterpretValidateKeyResponse(valResp, localInfo.SecretKey, out errorMsg, out _);
                }
                else
                {
                    // Any other code falls back to the server's own message, or to a generic one
                    // if that is absent.
                    errorMsg = getResp.message ?? unknownRespMsg;
                    return false;
                }
            }
            catch (Exception ex)
            {
                string prefix = ci.TwoLetterISOLanguageName == "zh"
                    ? "网络或验证错误"
                    : "Network or validation error";
                // Exceptions reaching here come from outside PostJson, which catches its own, for
                // example from SaveLicense writing the file.
                errorMsg = prefix + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 激活许可：提供用户输入的 providedSecretKey，调用 /getKey 验证
        /// </summary>
        /// <param name="providedSecretKey">用户输入的密钥</param>
        /// <param name="errorMsg">若激活失败，输出错误信息</param>
        /// <param name="effectiveDays">激活成功后输出有效天数</param>
        /// <returns>true = 激活并校验成功，false = 激活或校验失败</returns>
        public static bool ActivateLicense(string providedSecretKey, out string errorMsg, out int effectiveDays)
        {
            CultureInfo ci = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string emptyMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "密钥不能为空"
                : "The key cannot be empty.";


            errorMsg = null;
            effectiveDays = 0;

            // Whitespace-only input is rejected before any request is sent; other keys are sent as
            // typed, without trimming.
            if (string.IsNullOrWhiteSpace(providedSecretKey))
            {
                errorMsg = emptyMsg;
                return false;
            }

            string machineSerial = Rs_Functions.Rs_Functions.GetMachineSerial();

            try
            {
                // 发送 /getKey 请求（userId + secretKey）
                JObject valPayload = new JObject
                {
                    ["userId"] = machineSerial,
                    ["secretKey"] = providedSecretKey
                };

                ValidateKeyResponse valResp = PostJson<ValidateKeyResponse>(ValidateKeyUrl, valPayload);
                // effectiveDays is non-zero only when the server answers 200 with a key; every
                // failure leaves it at 0.
                return InterpretValidateKeyResponse(valResp, providedSecretKey, out errorMsg, out effectiveDays);
            }
            catch (Exception ex)
            {
                string prefix = ci.TwoLetterISOLanguageName == "zh" ? "激活失败" : "Activation failed";
                errorMsg = prefix + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 解析 /userkey/getKey 返回后的业务码和数据，决定 ActivateLicense 或 ValidateLicense 是否成功
        /// </summary>
        private static bool InterpretValidateKeyResponse(
            ValidateKeyResponse resp,
            string attemptedKey,
            out string errorMsg,
            out int effectiveDays)
        {
            CultureInfo ci = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string networkErr = ci.TwoLetterISOLanguageName == "zh"
                ? "无法连接验证服务器"
                : "Unable to connect to the authentication server.";
            string insufficientDataMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "服务器返回了无效的激活信息"
                : "The server returned invalid activation information.";
            string expiredMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "密钥已过期，请重新激活"
                : "The key has expired. Please reactivate.";
            string usedByOthersMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "密钥已被其他设备绑定，请联系支持解绑"
                : "The key is bound to another device. Please contact support to unbind.";
            string notExistMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "密钥不存在或无效"
                : "The key does not exist or is invalid.";
            string unknownRespMsg = ci.TwoLetterISOLanguageName == "zh"
                ? "未知服务器响应"
                : "Unknown server response.";

            errorMsg = null;
            effectiveDays = 0;

            // Null means PostJson failed, so it is reported as a connection problem rather than a
            // problem with the key.
            if (resp == null)
            {
                errorMsg = networkErr;
                return false;
            }

            // Codes 201, 202 and 400 each map to a fixed localized message; any other code,
            // including 0 from a missing field, uses the server message.
            switch (resp.code)
            {
                case 200:
                    {
                        // 激活成功
                        if (resp.data != null && !string.IsNullOrEmpty(resp.data.secretKey))
                        {
                            // The key from the response, not the one that was sent, is applied and
                            // saved.
                            ApplySecurityLogic(resp.data.secretKey);
                            SaveLicense(new LicenseInfo { SecretKey = resp.data.secretKey });
                            // Example: a response with effectiveDay 7 makes ActivateLicense output
                            // 7, while ValidateLicense drops the value.
                            effectiveDays = resp.data.effectiveDay;
                            return true;
                        }
                        else
                        {
                            errorMsg = insufficientDataMsg;
                            return false;
                        }
                    }
                case 201:
                    {
                        // 密钥已过期
                        errorMsg = expiredMsg;
                        return false;
                    }
                case 202:
                    {
                        // 已被其他设备绑定
                        errorMsg = usedByOthersMsg;
                        return false;
                    }
                case 400:
                    {
                        // 找不到该密钥
                        errorMsg = notExistMsg;
                        return false;
                    }
                default:
                    {
                        errorMsg = resp.message ?? unknownRespMsg;
                        return false;
                    }
            }
        }

        // ==================== 辅助方法 ====================

        /// <summary>
        /// 发送 POST JSON 并返回反序列化对象
        /// </summary>
        private static T PostJson<T>(string url, object payload) where T : class
        {
            try
            {
                // The payload may be a JObject or any serializable object; JsonConvert produces
                // the JSON body either way.
                string json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // 同步发送请求
                var response = Task.Run(() => httpClient.PostAsync(url, content)).Result;
                // Both awaits run on the thread pool and are blocked on with Result. The calling
                // thread therefore waits, bounded by the shared client's 15-second timeout,
                // instead of resuming on its own synchronization context.
                string respBody = Task.Run(() => response.Content.ReadAsStringAsync()).Result;

                if (string.IsNullOrWhiteSpace(respBody))
                    return null;

                // The HTTP status is not checked, so an error status that carries a JSON body is
                // still deserialized, and its code field decides the outcome.
                return JsonConvert.DeserializeObject<T>(respBody);
            }
            catch
            {
                // Every exception, including AggregateException from Result and JSON parse errors,
                // becomes null, which callers report as a connection failure.
                return null;
            }
        }

        /// <summary>
        /// 将 LicenseInfo 写入本地配置文件
        /// </summary>
        private static void SaveLicense(LicenseInfo info)
        {
            // Creates the RenmeTor folder if it is missing, and WriteAllText then replaces the
            // whole file. IO errors are not caught here and propagate to the caller's try.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            string json = JsonConvert.SerializeObject(info, Formatting.Indented);
            File.WriteAllText(ConfigPath, json);
        }

        /// <summary>
        /// 从本地配置文件加载 LicenseInfo，读取失败时返回 null
        /// </summary>
        private static LicenseInfo LoadLicense()
        {
            if (!File.Exists(ConfigPath))
                return null;

            try
            {
                string json = File.ReadAllText(ConfigPath);
                // A file whose content is the JSON literal null also yields null here.
                return JsonConvert.DeserializeObject<LicenseInfo>(json);
            }
            catch
            {
                return null;
            }
        }

        // ==================== 强类型响应模型 ====================

        /// <summary>
        /// /userkey/getUserkey 返回结构：
        /// {
        ///   "code": 200,
        ///   "message": "操作成功",
        ///   "data": {
        ///     "createTime": "2025-06-09 13:40:33",
        ///     "createBy": null,
        ///     "updateTime": "2025-06-11 10:16:28",
        ///     "updateBy": null,
        ///     "delFlag": 0,
        ///     "id": 4,
        ///     "userId": "XXXXXXXX",
        ///     "secretKey": "renmetor-xxxx-xxxx-xxxx"
        ///   }
        /// }
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class GetUserkeyResponse
        {
            /// <summary>
            /// This is the business code that ValidateLicense branches on. A missing field
            /// deserializes to 0, which matches no branch and falls through to the message
            /// fallback.
            /// </summary>
            [JsonProperty("code")]
            public int code { get; set; }

            [JsonProperty("message")]
            public string message { get; set; }

            [JsonProperty("data")]
            public Data data { get; set; }

            [Obfuscation(Exclude = true, ApplyToMembers = true)]
            public class Data
            {
                [JsonProperty("createTime")]
                public string createTime { get; set; }

                [JsonProperty("createBy")]
                public string createBy { get; set; }

                [JsonProperty("updateTime")]
                public string updateTime { get; set; }

                [JsonProperty("updateBy")]
                public string updateBy { get; set; }

                [JsonProperty("delFlag")]
                public int delFlag { get; set; }

                [JsonProperty("id")]
                public int id { get; set; }

                [JsonProperty("userId")]
                public string userId { get; set; }

                /// <summary>
                /// This must be non-empty, together with code 200, for ValidateLicense to accept
                /// the bound key.
                /// </summary>
                [JsonProperty("secretKey")]
                public string secretKey { get; set; }
            }
        }

        /// <summary>
        /// /userkey/getKey 返回结构：
        /// {
        ///   "code": 200,
        ///   "message": "成功",
        ///   "data": {
        ///     "enabledState": null,
        ///     "secretKey": "renmetor-xxxx-xxxx-xxxx",
        ///     "effectiveDay": 7
        ///   }
        /// }
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class ValidateKeyResponse
        {
            /// <summary>
            /// This is the value InterpretValidateKeyResponse switches on, independent of the HTTP
            /// status of the response.
            /// </summary>
            [JsonProperty("code")]
            public int code { get; set; }

            [JsonProperty("message")]
            public string message { get; set; }

            [JsonProperty("data")]
            public Data data { get; set; }

            [Obfuscation(Exclude = true, ApplyToMembers = true)]
            public class Data
            {
                [JsonProperty("enabledState")]
                public string enabledState { get; set; }

                [JsonProperty("secretKey")]
                public string secretKey { get; set; }

                /// <summary>
                /// This is passed out as effectiveDays only on a successful activation; if the
                /// field is absent it deserializes to 0.
                /// </summary>
                [JsonProperty("effectiveDay")]
                public int effectiveDay { get; set; }
            }
        }
    }
}
