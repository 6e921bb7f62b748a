using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// HTTP请求，没有主机的地址发往已登录的服务器
    /// </summary>
    public static class HttpHelper
    {
        public static void Get(string url, Action<JContainer> success, Action<string> failure)
        {
            Request(url, null, success, failure);
        }

        public static void Post(string url, JObject data, Action<JContainer> success, Action<string> failure)
        {
            Request(url, data, success, failure);
        }

        private static void Request(string url, JObject data, Action<JContainer> success, Action<string> failure)
        {
            JContainer result;
            try
            {
                // Only Send sits inside the try; an exception thrown by the success callback
                // reaches the caller instead of going to failure.
                result = Send(url, data);
            }
            catch (Exception ex)
            {
                failure(ex.Message);
                return;
            }
            success(result);
        }

        /// <summary>
        /// 发送请求（有数据时POST），返回应答的JSON，失败时抛出异常
        /// </summary>
        internal static JContainer Send(string url, JObject data)
        {
            if (url.StartsWith("/"))
            {
                url = "http://" + LoginHelper.Address + url;
            }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // Token stays null until a login succeeds, so requests sent before that carry no
                // Token header.
                if (LoginHelper.Token != null)
                {
                    client.Headers["Token"] = LoginHelper.Token;
                }
                if (data == null)
                {
                    // A non-2xx status makes WebClient throw a WebException whose message reads
                    // like "(401) Unauthorized". A body that is not a JSON object or array fails
                    // either the parse or the cast to JContainer.
                    return (JContainer)JToken.Parse(client.DownloadString(url));
                }
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString sends a POST by default; the body is the object as compact JSON.
                return (JContainer)JToken.Parse(client.UploadString(url, data.ToString(Formatting.None)));
            }
        }
    }
}
