/*
 * Names the keys of the Setting table read through DatabaseHelper.GetSettingValue; each constant's
 * value is its own name.
 */
namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// 设置表中的键
    /// </summary>
    public static class SettingKeys
    {
        public const string SERVER_ID = "SERVER_ID";
        public const string TCP_ADDRESS = "TCP_ADDRESS";
        public const string UDP_ADDRESS = "UDP_ADDRESS";
        public const string DATA_ADDRESS = "DATA_ADDRESS";
        public const string WORK_DIRECTORY = "WORK_DIRECTORY";
    }
}
