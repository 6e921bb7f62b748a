using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Solsatra.Printer.ClientCommon;
using Solsatra.Printer.ClientService;
using Solsatra.Printer.Common;
using Solsatra.Printer.StandInServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solsatra.Printer.Tests
{
    /// <summary>
    /// 像mono-service一样启动（OnStart）和停止（OnStop）服务
    /// </summary>
    internal class TestService : MainService
    {
        public TestService()
        {
            // Starts with null arguments, so constructing the object is enough to have a running
            // service.
            OnStart(null);
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the service before the base class releases its resources.
            OnStop();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 测试共用：替身服务端（密码secret）、设置、等待服务端显示的内容、日志和打印出的PDF
    /// </summary>
    internal static class TestHost
    {
        public static readonly PrintServer Server;
        private static readonly string _pdfDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        static TestHost()
        {
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rows.json");
            // Rewritten each time the type initializes; one of the four elements is a bare string
            // instead of an object.
            File.WriteAllText(data, "[{'Name':'Zhang San','Dept':'Sales'},{'Name':'Li Si','Dept':'Sales'},'broken',{'Name':'Wang Wu','Dept':'Store'}]");
            Server = new PrintServer("secret", data);
            DatabaseHelper.Init();
        }

        /// <summary>
        /// 写入各测试共用的设置
        /// </summary>
        public static void Reset()
        {
            // Turns UDP answers back on and removes URL_TYPE, undoing changes earlier tests may
            // have made. The stored password is the encrypted form of the server's own password.
            Server.AnswerUdp = true;
            DatabaseHelper.GetScalar("DELETE FROM Setting WHERE Key = 'URL_TYPE'; INSERT OR REPLACE INTO Setting VALUES ('SOCKET_OPEN', '1'), ('COMPANY_NAME', 'Solsatra Ltd'), ('PASSWORD', '" + EncryptionHelper.DES("secret") + "')");
        }

        public static void Setting(string key, string value)
        {
            // Key and value become SQL literals, so neither may contain a single quote.
            DatabaseHelper.GetScalar("INSERT OR REPLACE INTO Setting VALUES ('" + key + "', '" + value + "')");
        }

        public static Func<string> ShownFromNow()
        {
            int start = Server.Shown.Count;
            return () => string.Join("\n", Server.Shown.Skip(start));
        }

        public static Func<string> LogFromNow()
        {
            var file = Path.Combine(LogHelper.LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Byte offset at snapshot time, or 0 if today's log doesn't exist yet; the closure
            // decodes only later bytes.
            long start = File.Exists(file) ? new FileInfo(file).Length : 0;
            return () => File.Exists(file) ? Encoding.UTF8.GetString(File.ReadAllBytes(file).Skip((int)start).ToArray()) : string.Empty;
        }

        /// <summary>
        /// 等到文本里出现count次part，最多20秒
        /// </summary>
        public static void WaitFor(Func<string> text, string part, int count = 1)
        {
            var until = DateTime.Now.AddSeconds(20);
            // For example, with count 2 it checks every 100 ms for up to 20 seconds.
            while (Count(text(), part) < count && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            // Checks once more after the loop so a timeout fails with the text collected so far.
            Assert.True(Count(text(), part) >= count, "等不到 " + part + "：\n" + text());
        }

        public static int Count(string text, string part)
        {
            // Escaping makes part literal; matches don't overlap, so "aa" counts once in "aaa".
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        public static Func<string[]> PdfsFromNow()
        {
            Directory.CreateDirectory(_pdfDirectory);
            var before = Directory.GetFiles(_pdfDirectory);
            return () => Directory.GetFiles(_pdfDirectory).Except(before).ToArray();
        }

        /// <summary>
        /// 等打印队列空了，返回新打印出的每个PDF的文字（每页以换页符结束）
        /// </summary>
        public static string[] WaitForPdfs(Func<string[]> pdfs, int count)
        {
            var until = DateTime.Now.AddSeconds(30);
            // Also waits for lpstat -o to print nothing, meaning no jobs remain queued.
            while ((pdfs().Length < count || Tool("lpstat", "-o") != string.Empty) && DateTime.Now < until)
            {
                Thread.Sleep(200);
            }
            Assert.Equal(count, pdfs().Length);
            return pdfs().Select(x => Tool("pdftotext", "-layout " + x + " -")).ToArray();
        }

        private static string Tool(string name, string arguments)
        {
            var info = new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // Output is read before WaitForExit so a full pipe cannot stall the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
