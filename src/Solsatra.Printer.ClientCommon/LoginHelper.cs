/*
 * Holds the server address and token shared by all HTTP calls. Login posts the password to
 * /api/login through HttpHelper.Send. Address and Token are saved only after that call returns, so
 * a refused login throws and keeps the earlier values.
 */
using Newtonsoft.Json.Linq;

namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// 登录Web服务器
    /// </summary>
    public static class LoginHelper
    {
        /// <summary>
        /// 已登录的服务器地址（主机:端口）
        /// </summary>
        public static string Address { get; private set; }

        /// <summary>
        /// 登录后得到的令牌，之后的请求都带上
        /// </summary>
        public static string Token { get; private set; }

        /// <summary>
        /// 登录，被拒绝时抛出异常
        /// </summary>
        public static void Login(string address, string password)
        {
            var result = HttpHelper.Send("http://" + address + "/api/login", new JObject { ["Password"] = password });
            Address = address;
            // A reply without a Token field leaves Token null, and later requests then go without
            // the header.
            Token = (string)result["Token"];
        }
    }
}
