/*
 * Holds the payloads carried inside PackageModel. An answer names the packet it acknowledges, a
 * heartbeat carries the client's work directory and its server list as JSON, and a task names a
 * task key, a filter, a format ID and a printer.
 */
using System;

namespace Solsatra.Printer.Common
{
    /// <summary>
    /// 回应包
    /// </summary>
    public class AnswerPackage
    {
        /// <summary>
        /// 被回应的数据包ID
        /// </summary>
        public Guid ID { get; set; }
        public AnswerType AnswerType { get; set; }
    }

    /// <summary>
    /// 心跳包
    /// </summary>
    public class HeartbeatPackage
    {
        /// <summary>
        /// The properties have no setters, so Json.NET fills a deserialized heartbeat through this
        /// constructor, matching its parameters to the properties by name.
        /// </summary>
        public HeartbeatPackage(string workDirectory, string servers)
        {
            WorkDirectory = workDirectory;
            Servers = servers;
        }

        public string WorkDirectory { get; }
        /// <summary>
        /// 服务器地址（JSON）
        /// </summary>
        public string Servers { get; }
    }

    /// <summary>
    /// 打印任务包
    /// </summary>
    public class TaskPackage
    {
        public string Key { get; set; }
        public string Filter { get; set; }
        public string FormatID { get; set; }
        public string PrinterName { get; set; }
    }
}
