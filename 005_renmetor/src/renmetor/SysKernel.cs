using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq; // 如果尚未引用 Newtonsoft.json，请先在项目中添加 NuGet 引用

namespace RenmeTor
{
    /// <summary>
    /// The defaults equal the values LicenseManager sets when a key is rejected.
    /// </summary>
    public static class SysKernel
    {
        // 全局静态变量，存储从 license key 中提取的几何缩放值
        public static double GeomoetryScale = 0.000001;
        // 全局静态变量，标记当前是否已通过校验（true 表示已校验，false 表示未校验）
        public static bool IsVerified = false;
    }



}
