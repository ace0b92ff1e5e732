using System;

namespace BrowserKiosk
{
    /// <summary>
    /// 链接地址的检查与规范化。
    /// </summary>
    internal static class UrlHelper
    {
        /// <summary>
        /// Trims the text and puts https:// (the scheme of the default page) in front of a text
        /// with no scheme. Only absolute http or https addresses with a host are accepted; on
        /// success url holds the normalised address and message is null.
        /// </summary>
        internal static bool TryNormalize(string input, out string url, out string message)
        {
            url = null;
            message = null;
            string text = (input ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                message = "请输入要全屏展示的链接地址。";
                return false;
            }
            if (text.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                text = "https://" + text;
            }

            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Host.Length == 0)
            {
                message = "链接地址无效：只支持以 http:// 或 https:// 开头、带主机名的网址。";
                return false;
            }
            url = uri.AbsoluteUri;
            return true;
        }
    }
}
