/*
 * Checks the client's UDP link against the test PrintServer. The server's console output is read
 * through shown() and the client's log text through log(). xUnit builds a new instance for each
 * test, so the constructor calls Reset and applies JsonHelper's settings before every test. The
 * tests cover a notice reaching the callback and being answered, an acknowledged answer being sent
 * only once, a newer answer for the same ID taking over, a busy port being skipped, and datagrams
 * from another endpoint being dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
                // The server sends UDP only to the endpoint it last received from, so a heartbeat
                // must arrive before SendNotice has anywhere to go.
                WaitFor(shown, "HEARTBEAT_PACKAGE");
                var notice = Server.SendNotice();
                Assert.True(received.TryTake(out var package, 5000));
                Assert.Equal(notice.ID, package.ID);
                // The client must answer the notice with an AnswerPackage carrying the notice's
                // ID.
                WaitFor(shown, "\"AnswerPackage\":{\"ID\":\"" + notice.ID + "\"");

                var answer = new AnswerPackage { ID = Guid.NewGuid(), AnswerType = AnswerType.SERVER };
                client.SendAnswer(answer);
                // The client's own answer must reach the server, which acknowledges it because
                // AnswerUdp is true by default.
                WaitFor(shown, answer.ID.ToString());
                Thread.Sleep(3000);
                // Waiting 3 s more and still counting one occurrence shows that an acknowledged
                // answer is not sent again.
                Assert.Equal(1, Count(shown(), answer.ID.ToString()));
            }
            // Disposing the client is expected to send a CLOSE_PACKAGE.
            WaitFor(shown, "CLOSE_PACKAGE");
        }

        [Fact]
        public void NewerAnswerReplacesTheQueuedOne()
        {
            // With acknowledgements switched off, the client keeps resending until it gives up and
            // logs the termination line awaited below.
            Server.AnswerUdp = false;
            var shown = ShownFromNow();
            var log = LogFromNow();
            var id = Guid.NewGuid();
            using (var client = new ClientUdp(x => { }))
            {
                client.SendAnswer(new AnswerPackage { ID = id, AnswerType = AnswerType.SERVER });
                client.SendAnswer(new AnswerPackage { ID = id, AnswerType = AnswerType.SERVER });
                WaitFor(log, "UDP发送数据包终止");
            }
            // Takes the top-level packet ID from each server line that mentions id. For IDs [A, B,
            // B], Distinct gives [A, B] and the last sent is B, so the test passes; [A, B, A]
            // would fail because the first answer was sent again after the second.
            var sent = shown().Split('\n').Where(x => x.Contains(id.ToString())).Select(x => (string)JObject.Parse(x.Substring(x.IndexOf('{')))["ID"]).ToList();
            // 一直重发到终止的是后发的回应
            Assert.Equal(sent.Distinct().Last(), sent.Last());
        }

        [Fact]
        public void PortHeldByAnotherUdpSocketIsSkipped()
        {
            // Starts at 60001 and takes the first port that ClientUdp.PortInUse reports as free.
            int port = 60000;
            while (ClientUdp.PortInUse(++port))
            {
            }
            var shown = ShownFromNow();
            using (var other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // 像不共用地址的别的程序那样占着端口
                other.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                other.Bind(new IPEndPoint(IPAddress.Any, port));
                using (new ClientUdp(x => { }))
                {
                    // A heartbeat still arriving shows the client got past the port held by the
                    // other socket.
                    WaitFor(shown, "HEARTBEAT_PACKAGE");
                }
            }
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
                // Encoded the way the server encodes packets (JSON, then DES, then UTF-8 bytes),
                // so only the sender's endpoint sets it apart.
                var bytes = Encoding.UTF8.GetBytes(EncryptionHelper.DES(JsonConvert.SerializeObject(new PackageModel { PackageType = PackageType.NOTICE_PACKAGE })));
                other.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
                WaitFor(log, "收到非本机发的UDP");
                // The notice must be logged as coming from a foreign sender and must not reach the
                // callback within 500 ms.
                Assert.False(received.TryTake(out _, 500));
            }
        }
    }
}
