/*
 * Sets Newtonsoft.Json's global defaults so that JsonConvert calls made without their own settings
 * leave out null properties and write enum values as names; only calls made after Init use them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// JSON设置
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// 设置Newtonsoft的默认设置：忽略空值，枚举写为名称
        /// </summary>
        public static void Init()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new StringEnumConverter() },
            };
        }
    }
}
