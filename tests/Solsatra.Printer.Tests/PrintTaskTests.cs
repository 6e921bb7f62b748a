/*
 * Runs whole print tasks. The constructor writes four Task rows and one Format row into the local
 * database. Each test then starts the service, waits for a heartbeat and has the test PrintServer
 * send tasks. Printing to the printer named PDF produces files, whose text is read back and
 * compared; each page ends with a form feed.
 */
using System.Linq;
using Solsatra.Printer.ClientCommon;
using Solsatra.Printer.Common;
using Xunit;
using static Solsatra.Printer.Tests.TestHost;

namespace Solsatra.Printer.Tests
{
    public class PrintTaskTests
    {
        /// <summary>
        /// The trailing "?" makes the task's filter the query string: the filter "Dept=None" gives
        /// ".../api/rows?Dept=None". DATA_HOST is replaced by a real host chosen through URL_TYPE,
        /// as UrlTypeChoosesTheDataHost checks.
        /// </summary>
        private const string ROWS = "http://DATA_HOST:5180/api/rows?";
        /// <summary>
        /// The first item prints {CompanyName} at 16 points; the second has no Size, so it uses 12.
        /// </summary>
        private const string FORMAT = "{\"Items\":[{\"Text\":\"{CompanyName}\",\"X\":50,\"Y\":40,\"Size\":16},{\"Text\":\"{Name} {Dept}\",\"X\":50,\"Y\":80}]}";

        public PrintTaskTests()
        {
            Reset();
            // badge has a URL, a format and a name; list has a URL but an empty format, so it
            // needs a FormatID; nourl has no URL; broken points at a path the test PrintServer
            // answers with 401 even after login.
            DatabaseHelper.GetScalar("INSERT OR REPLACE INTO Task VALUES ('badge', '" + ROWS + "', '" + FORMAT + "', 'badge'), ('list', '" + ROWS + "', '', ''), "
                + "('nourl', '', '" + FORMAT + "', 'x'), ('broken', 'http://DATA_HOST:5180/missing?', '" + FORMAT + "', 'x'); "
                + "INSERT OR REPLACE INTO Format VALUES ('f1', '{\"Items\":[{\"Text\":\"F1 {Name}\",\"X\":50,\"Y\":50}]}')");
        }

        [Fact]
        public void PrintsTheRowsAndPostsTheFilterBack()
        {
            var shown = ShownFromNow();
            using (new TestService())
            {
                WaitFor(shown, "HEARTBEAT_PACKAGE");
                var pdfs = PdfsFromNow();
                Server.SendTask(new TaskPackage { Key = "badge", Filter = "Dept=Sales", PrinterName = "PDF" });
                // After printing, the task's filter is posted back to /api/task/printed as
                // {"Filter":"Dept=Sales"}.
                WaitFor(shown, "/api/task/printed {\"Filter\":\"Dept=Sales\"} -> 200");
                // badge prints each row as a separate file. Sorting the texts puts Li Si before
                // Zhang San whatever order the files were written in.
                var pages = WaitForPdfs(pdfs, 2).OrderBy(x => x).ToArray();
                Assert.Matches(@"^\s*Solsatra Ltd\s+Li Si Sales\s*\f$", pages[0]);
                Assert.Matches(@"^\s*Solsatra Ltd\s+Zhang San Sales\s*\f$", pages[1]);

                pdfs = PdfsFromNow();
                Server.SendTask(new TaskPackage { Key = "list", Filter = "Dept=Sales", FormatID = "f1", PrinterName = "PDF" });
                // With f1 chosen by FormatID, both rows come out as two pages of one file.
                Assert.Matches(@"^\s*F1 Zhang San\s*\f\s*F1 Li Si\s*\f$", WaitForPdfs(pdfs, 1)[0]);
            }
        }

        [Fact]
        public void UrlTypeChoosesTheDataHost()
        {
            var shown = ShownFromNow();
            using (new TestService())
            {
                WaitFor(shown, "HEARTBEAT_PACKAGE");
                // Pairs each URL_TYPE value with the host expected in the data URL.
                foreach (var type in new[] { new[] { "0", "localhost" }, new[] { "1", "127.0.0.1" }, new[] { "2", "127.0.0.2" } })
                {
                    Setting("URL_TYPE", type[0]);
                    Server.SendTask(new TaskPackage { Key = "badge", Filter = "Dept=None" });
                    // The double space comes from the server's log format: URL, a space, the empty
                    // GET body, then " -> ".
                    WaitFor(shown, "HTTP GET http://" + type[1] + ":5180/api/rows?Dept=None  -> 200");
                }
            }
        }

        [Fact]
        public void ErrorsAreLoggedAndTheNextRowStillPrints()
        {
            var shown = ShownFromNow();
            var log = LogFromNow();
            using (new TestService())
            {
                WaitFor(shown, "HEARTBEAT_PACKAGE");
                WaitFor(shown, "/api/login");
                foreach (var key in new[] { "unknown", "nourl" })
                {
                    shown = ShownFromNow();
                    Server.SendTask(new TaskPackage { Key = key, Filter = "Dept=Sales" });
                    // An unknown key and a task without a URL both log the same message.
                    WaitFor(log, "打印任务不存在或没有数据地址");
                    // Each such failure is expected to be followed by a fresh login with the
                    // stored password.
                    WaitFor(shown, "/api/login {\"Password\":\"secret\"} -> 200");
                    log = LogFromNow();
                }

                Server.SendTask(new TaskPackage { Key = "list", Filter = "Dept=Sales" });
                // list has an empty format and no FormatID is sent, so nothing can be printed.
                WaitFor(log, "没有打印格式");
                WaitFor(shown, "/api/login {\"Password\":\"secret\"} -> 200");

                Server.SendTask(new TaskPackage { Key = "broken" });
                // The server's 401 for the broken URL reaches the log as WebClient's "(401)
                // Unauthorized" message.
                WaitFor(log, "(401) Unauthorized");

                var pdfs = PdfsFromNow();
                Server.SendTask(new TaskPackage { Key = "badge", Filter = string.Empty, PrinterName = "PDF" });
                // An empty filter requests every row, and three files must still come out while
                // the log since the last reset also holds a NullReferenceException.
                Assert.Equal(3, WaitForPdfs(pdfs, 3).Length);
                Assert.Contains("NullReferenceException", log());
            }
        }
    }
}
