/*
 * Maps fixed integer offsets to the strings the client service uses, and GetString returns the
 * text stored under an offset. The values include setting keys, SQL fragments, host names, URL
 * paths and log messages. The same text may be stored under more than one offset, as "localhost"
 * is under both 0 and 830. The dictionary is built once, the first time the class is used.
 */
using System.Collections.Generic;

namespace Solsatra.Printer.ClientService
{
    /// <summary>
    /// 字符串表
    /// </summary>
    internal static class StringTable
    {
        private static readonly Dictionary<int, string> _strings = new Dictionary<int, string>
        {
            { 0, "localhost" },
            { 254, "SERVER_PORT" },
            { 534, "SOCKET_OPEN" },
            { 558, "1" },
            { 564, "SERVER_HOST" },
            { 584, ":" },
            { 590, "PASSWORD" },
            { 610, "SELECT * FROM Task WHERE Key = '" },
            { 678, "'" },
            { 686, "DataUrl" },
            { 708, "URL_TYPE" },
            { 736, "0" },
            { 742, "DATA_HOST" },
            { 830, "localhost" },
            { 858, "127.0.0.1" },
            { 946, "2" },
            { 952, "127.0.0.2" },
            { 1052, "打印任务不存在或没有数据地址" },
            { 1072, "Solsatra.CIP.PrintClient" },
            { 1092, "Rows" },
            { 1106, "Format" },
            { 1136, "SELECT Content FROM Format WHERE ID = '" },
            { 1226, "{CompanyName}" },
            { 1256, "COMPANY_NAME" },
            { 1282, "PrintName" },
            { 1302, "Filter" },
            { 1318, "/api/task/printed" },
            { 1364, "没有打印格式" },
        };

        /// <summary>
        /// 按偏移取字符串
        /// </summary>
        public static string GetString(int offset)
        {
            // An offset that is not in the table throws KeyNotFoundException rather than returning
            // null.
            return _strings[offset];
        }
    }
}
