/*
 * Defines the packet that client and server exchange. PackageModel carries its own ID, the
 * sender's ClientID, a type, an optional request for an answer and resend bookkeeping. It also has
 * one property for each kind of payload: answer, heartbeat and task. PackageType lists the packet
 * kinds, and AnswerType is a flag set naming who must answer.
 */
using System;

namespace Solsatra.Printer.Common
{
    /// <summary>
    /// 数据包类型
    /// </summary>
    public enum PackageType
    {
        /// <summary>
        /// With JsonHelper's settings these values are written as names such as
        /// "HEARTBEAT_PACKAGE", not as the numbers 0 to 4.
        /// </summary>
        TASK_PACKAGE,
        HEARTBEAT_PACKAGE,
        ANSWER_PACKAGE,
        NOTICE_PACKAGE,
        CLOSE_PACKAGE,
    }

    /// <summary>
    /// 回应类型
    /// </summary>
    [Flags]
    public enum AnswerType
    {
        /// <summary>
        /// A flag value: a receiver tests it with (WaitAnswerType &amp; SERVER) != 0, not with
        /// equality.
        /// </summary>
        SERVER = 1,
    }

    /// <summary>
    /// 客户端与服务端之间传递的数据包
    /// </summary>
    public class PackageModel
    {
        /// <summary>
        /// Each new instance gets a fresh ID, but deserializing sets the ID that was sent, so an
        /// answer can echo it.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();
        public Guid ClientID { get; set; }
        public PackageType PackageType { get; set; }
        /// <summary>
        /// 等待的回应类型，为空则不需回应
        /// </summary>
        public AnswerType? WaitAnswerType { get; set; }
        public int SendTimes { get; set; }
        public DateTime LastSendTime { get; set; }
        public AnswerPackage AnswerPackage { get; set; }
        public HeartbeatPackage HeartbeatPackage { get; set; }
        public TaskPackage TaskPackage { get; set; }
    }
}
