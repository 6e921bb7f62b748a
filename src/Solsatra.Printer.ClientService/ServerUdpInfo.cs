/*
 * Resolves the server's IPv4 endpoint from a host name held in the string table and caches it
 * statically. The cache is rebuilt after an hour or whenever a different port is asked for.
 * EqualServer compares a given endpoint with that cached one.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Solsatra.Printer.ClientService
{
    /// <summary>
    /// 服务器信息
    /// </summary>
    public static class ServerUdpInfo
    {
        /// <summary>
        /// A port of -1 forces the first GetEndPoint call to resolve.
        /// </summary>
        static ServerUdpInfo()
        {
            _lastGetIpTime = DateTime.Now;
            _lastPort = -1;
            _serverIP = null;
        }

        /// <summary>  
        /// 判断是不是服务器
        /// </summary>  
        /// <param name="ip">检查的地址信息</param>
        /// <param name="port">端口</param>  
        /// <returns>是返回 true 不是返回 false</returns>  
        public static bool EqualServer(this IPEndPoint ip, int port = 5199)
        {
            // An extension method that compares addresses as text and also requires the ports to
            // match.
            return ip.Address.ToString() == GetEndPoint(port).Address.ToString() && ip.Port == GetEndPoint(port).Port;
        }

        /// <summary>
        /// 服务器信息
        /// </summary>
        /// <param name="port">端口</param>
        /// <returns></returns>
        public static IPEndPoint GetEndPoint(int port = 5199)
        {
            DateTime nowTime = DateTime.Now;
            // For example, with 5199 cached, a call with 8080 rebuilds the cache, and the next
            // call with 5199 rebuilds it again.
            if (nowTime > _lastGetIpTime.AddHours(1) || _lastPort != port || _serverIP == null || _lastPort == -1)
            {
                _lastPort = port;
                _lastGetIpTime = nowTime;
                // Takes the first IPv4 address of the host; if there is none, Array.Find returns
                // null and the IPEndPoint constructor throws.
                _serverIP = new IPEndPoint(Array.Find(Dns.GetHostEntry(StringTable.GetString(0)).AddressList, x => x.AddressFamily == AddressFamily.InterNetwork), _lastPort);
            }
            return _serverIP;
        }

        #region 引用
        private static DateTime _lastGetIpTime;
        private static int _lastPort;
        private static IPEndPoint _serverIP;
        #endregion
    }
}
