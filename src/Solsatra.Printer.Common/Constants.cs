namespace Solsatra.Printer.Common
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// 本机回环地址
        /// </summary>
        public const string ADDR_LOOPBACK = "127.0.0.1";
    }
}
