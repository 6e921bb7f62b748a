/*
 * Checks the service as a whole against the test PrintServer. While SOCKET_OPEN is 1 it logs in
 * and sends heartbeats over TCP, and the link closes when the setting turns 0 or the service
 * stops. The tests also check that the service carries on after a refused login. The rest cover
 * the fixed DES output for the stored password, the daily log files and their cleanup, and that
 * the installer uses the service's own name.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Solsatra.Printer.ClientCommon;
using Solsatra.Printer.ClientService;
using Solsatra.Printer.Common;
using Xunit;
using static Solsatra.Printer.Tests.TestHost;

namespace Solsatra.Printer.Tests
{
    public class ServiceTests
    {
        public ServiceTests()
        {
            Reset();
        }

        [Fact]
        public void KeepsTheLinkWhileSwitchedOn()
        {
            var shown = ShownFromNow();
            using (new TestService())
            {
                WaitFor(shown, "/api/login {\"Password\":\"secret\"} -> 200");
                // Json.NET writes properties in declaration order, so in compact JSON ClientID is
                // directly followed by PackageType. ClientID must equal the SERVER_ID setting read
                // as a Guid.
                WaitFor(shown, "\"ClientID\":\"" + new Guid(DatabaseHelper.GetSettingValue(SettingKeys.SERVER_ID)) + "\",\"PackageType\":\"HEARTBEAT_PACKAGE\"");
                Assert.Contains("localhost:5599", shown());
                var task = Server.SendTask(new TaskPackage { Key = "unknown" });
                // Even a task whose key is unknown is acknowledged over TCP with the task packet's
                // ID.
                WaitFor(shown, "\"AnswerPackage\":{\"ID\":\"" + task.ID + "\"");
                WaitFor(shown, "HEARTBEAT_PACKAGE", 2);
                Setting("SOCKET_OPEN", "0");
                // Switching SOCKET_OPEN off while the service runs must close the connection,
                // which the server sees as a zero-length receive.
                WaitFor(shown, "TCP 连接已关闭");
            }
        }

        [Fact]
        public void DoesNotConnectWhileSwitchedOffAndStopClosesTheLink()
        {
            Setting("SOCKET_OPEN", "0");
            var shown = ShownFromNow();
            using (new TestService())
            {
                Thread.Sleep(1500);
            }
            // After 1.5 s with the switch off, the server must have received no TCP packet at all.
            Assert.DoesNotContain("TCP <-", shown());
            Setting("SOCKET_OPEN", "1");
            using (new TestService())
            {
                WaitFor(shown, "HEARTBEAT_PACKAGE");
            }
            // Stopping the service through Dispose must close the TCP link.
            WaitFor(shown, "TCP 连接已关闭");
        }

        [Fact]
        public void RefusedLoginIsLoggedAndTheServiceRunsOn()
        {
            // The password setting is stored encrypted, so the wrong one is written through
            // EncryptionHelper.DES.
            Setting("PASSWORD", EncryptionHelper.DES("wrong"));
            var shown = ShownFromNow();
            var log = LogFromNow();
            using (new TestService())
            {
                WaitFor(shown, "/api/login {\"Password\":\"wrong\"} -> 401");
                WaitFor(log, "(401) Unauthorized");
                // Heartbeats must still arrive after the refused login.
                WaitFor(shown, "HEARTBEAT_PACKAGE");
            }
        }

        [Fact]
        public void PasswordIsEncryptedAsTheReadmeDoesIt()
        {
            // The key and IV are fixed, so the output for a given text is always the same
            // 12-character Base64.
            Assert.Equal("LNUFxllt2/0=", EncryptionHelper.DES("secret"));
            // A round trip through mixed Chinese and ASCII text checks the UTF-8 handling on both
            // sides.
            Assert.Equal("打印 ok", DecryptionHelper.DES(EncryptionHelper.DES("打印 ok")));
        }

        [Fact]
        public void LogFilesAreWrittenAndOldOnesDeleted()
        {
            var log = LogFromNow();
            LogHelper.WriteInfo("日志测试", 42);
            // The argument 42 is appended after the message, not substituted into it.
            Assert.Contains("[INFO] 日志测试 42", log());
            var old = Path.Combine(LogHelper.LogDirectory, "old.log");
            var recent = Path.Combine(LogHelper.LogDirectory, "recent.log");
            File.WriteAllText(old, string.Empty);
            File.WriteAllText(recent, string.Empty);
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
            // With a 7-day limit, the file dated 8 days back is deleted and the one dated 6 days
            // back is kept.
            LogHelper.DeleteHistoryLogFile(7);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderTheNameItRunsAs()
        {
            // Single also requires the project installer to hold exactly one ServiceInstaller.
            var installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            using (var service = new MainService())
            {
                Assert.Equal(service.ServiceName, installer.ServiceName);
            }
        }
    }
}
