using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Solsatra.Printer.ClientCommon;
using Solsatra.Printer.ClientService;
using Solsatra.Printer.Common;
using Xunit;
using static Solsatra.Printer.Tests.TestHost;

namespace Solsatra.Printer.Tests
{
    public class ClientUdpTests
    {
        public ClientUdpTests()
        {
            Reset();
            JsonHelper.Init();
        }

        [Fact]
        public void NoticeReachesTheCallerAndAnswersAreResentUntilAnswered()
        {
            var shown = ShownFromNow();
            var received = new BlockingCollection<PackageModel>();
            using (var client = new ClientUdp(received.Add))
            {
                WaitFor(shown, "HEARTBEAT_PACKAGE");
                var notice = Server.SendNotice();
                Assert.True(received.TryTake(out var package, 5000));
                Assert.Equal(notice.ID, package.ID);
                WaitFor(shown, "\"AnswerPackage\":{\"ID\":\"" + notice.ID + "\"");

                var answer = new AnswerPackage { ID = Guid.NewGuid(), AnswerType = AnswerType.SERVER };
                client.SendAnswer(answer);
                WaitFor(shown, answer.ID.ToString());
                Thread.Sleep(3000);
                Assert.Equal(1, Count(shown(), answer.ID.ToString()));
            }
            WaitFor(shown, "CLOSE_PACKAGE");
        }

        [Fact]
        public void DatagramsFromAnotherEndpointAreIgnored()
        {
            int port = 60000;
            while (ClientUdp.PortInUse(++port))
            {
            }
            var log = LogFromNow();
            var received = new BlockingCollection<PackageModel>();
            using (new ClientUdp(received.Add))
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var bytes = Encoding.UTF8.GetBytes(EncryptionHelper.DES(JsonConvert.SerializeObject(new PackageModel { PackageType = PackageType.NOTICE_PACKAGE })));
                other.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
                WaitFor(log, "收到非本机发的UDP");
                Assert.False(received.TryTake(out _, 500));
            }
        }
    }
}
