/*
 * Keeps a TCP connection to a server on this machine's first IPv4 address, port 5599, and
 * exchanges DES-encrypted JSON packages with it. A background thread connects, sends a heartbeat,
 * then reads until the link fails, and retries every 3 seconds. Each received package is
 * acknowledged with an answer package and then passed to the callback given to the constructor. A
 * 10-second timer sends heartbeats through the same socket, and SendPackage only writes while that
 * socket is connected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solsatra.Printer.Common;
using Solsatra.Printer.ClientCommon;

namespace Solsatra.Printer.ClientService
{
    public class ClientTcp : IDisposable
    {
        /// <summary>
        /// Reads the SERVER_ID setting once per process; the Guid constructor throws if the value
        /// is not a valid Guid, which stops the first use of the class.
        /// </summary>
        static ClientTcp()
        {
            _clientID = new Guid(DatabaseHelper.GetSettingValue(SettingKeys.SERVER_ID));
        }

        private static Guid _clientID;
        private Action<PackageModel> _receiveAction;
        private Socket _socket;
        private IPEndPoint _serverIP;
        private readonly Thread _thread;
        private System.Timers.Timer _timer;

        public ClientTcp(Action<PackageModel> receiveAction)
        {
            _receiveAction = receiveAction;

            // The background thread keeps the reconnect loop from holding up the caller and from
            // keeping the process alive.
            _thread = new Thread(ServerConnection)
            {
                IsBackground = true,
            };
            _thread.Start();

            _timer = new System.Timers.Timer();
            _timer.Enabled = true;
            // 10000 ms means a heartbeat every 10 seconds. Ticks before a connection exists reach
            // SendPackage, which returns false.
            _timer.Interval = 10000;
            _timer.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                SendHeartbeat();
            };
            _timer.Start();
        }

        /// <summary>
        /// 监听消息并处理
        /// </summary>
        private void ServerConnection()
        {
            // Never exits on its own; only Dispose aborting the thread ends it.
            while (true)
            {
                try
                {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPHostEntry ipHost = Dns.GetHostEntry("localhost");
                    // Array.Find returns null when localhost has no IPv4 address, and the
                    // IPEndPoint constructor then throws; the catch below logs that and the loop
                    // retries.
                    _serverIP = new IPEndPoint(Array.Find(ipHost.AddressList, x => x.AddressFamily == AddressFamily.InterNetwork), 5599);

                    _socket.Connect(_serverIP);
                    LogHelper.WriteInfo("Tcp已连接：", _socket.RemoteEndPoint);

                    // Sends host data as soon as the link is up instead of waiting up to 10
                    // seconds for the timer.
                    SendHeartbeat();
                    // Blocks until the peer closes or a receive fails, then control returns here
                    // for the next connection attempt.
                    ReceiveMessage();
                }
                catch (Exception ex)
                {
                    LogHelper.WriteFatal(ex, "与服务端Tcp连接断开");
                }
                finally
                {
                    // Also runs after a normal disconnect, so every reconnect waits 3 seconds.
                    Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// 监听消息并处理
        /// </summary>
        private void ReceiveMessage()
        {
            while (true)
            {
                try
                {
                    PackageModel package = null;

                    // Each Receive is treated as exactly one whole encrypted package of at most
                    // 32768 bytes.
                    var buffer = new byte[32768];
                    int length = _socket.Receive(buffer);
                    if (length > 0)
                    {
                        var json = Encoding.UTF8.GetString(buffer, 0, length);
                        try
                        {
                            // The answer is sent before the callback runs, so the server is
                            // acknowledged even if handling fails.
                            json = DecryptionHelper.DES(json);
                            package = JsonConvert.DeserializeObject<PackageModel>(json);

                            //立即回应已收到
                            SendAnswer(package.ID);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteFatal(ex, "Tcp接收数据格式化异常", "MSG：" + json + "。无法回应消息或处理通知信息。", _socket?.RemoteEndPoint);
                        }
                        // package stays null after a decrypt or parse error, so the callback is
                        // skipped but reading continues.
                        if (package != null)
                        {
                            try
                            {
                                //通知回调
                                _receiveAction(package);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteFatal(ex, "Tcp无法处理通知信息", "MSG：" + json + "。", _socket?.RemoteEndPoint);
                            }
                        }
                    }
                    else
                    {
                        // Zero bytes from Receive means the peer shut down the connection.
                        throw new Exception("源客户端已关闭");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteInfo("Tcp数据接收终止", ex.Message);
                    try
                    {
                        // Closing here makes SendPackage see an unconnected socket until
                        // ServerConnection makes a new one.
                        _socket.Close();
                    }
                    catch { }
                    break;
                }
                finally
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// 回应
        /// </summary>
        /// <param name="id"></param>
        private void SendAnswer(Guid id)
        {
            // Echoes the received package ID so the server can match the acknowledgment to what it
            // sent.
            var package = new PackageModel
            {
                PackageType = PackageType.ANSWER_PACKAGE,
                AnswerPackage = new AnswerPackage
                {
                    ID = id,
                    AnswerType = AnswerType.SERVER,
                }
            };
            SendPackage(package);
        }

        /// <summary>
        /// 发送心跳包
        /// </summary>
        private void SendHeartbeat()
        {
            // Example: TCP "a", UDP left at loopback, DATA "b" gives First "b" and Second ["a"]; a
            // non-loopback UDP value is added as the second element.
            var servers = new JArray();
            var tcp = DatabaseHelper.GetSettingValue(SettingKeys.TCP_ADDRESS, string.Empty);
            servers.Add(tcp);
            var udp = DatabaseHelper.GetSettingValue(SettingKeys.UDP_ADDRESS, Constants.ADDR_LOOPBACK);
            if (udp != Constants.ADDR_LOOPBACK)
            {
                servers.Add(udp);
            }

            JObject jObj = new JObject();
            jObj["First"] = DatabaseHelper.GetSettingValue(SettingKeys.DATA_ADDRESS, Constants.ADDR_LOOPBACK);
            jObj["Second"] = servers;
            var package = new PackageModel
            {
                PackageType = PackageType.HEARTBEAT_PACKAGE,
                HeartbeatPackage = new HeartbeatPackage(
                    DatabaseHelper.GetSettingValue(SettingKeys.WORK_DIRECTORY),
                    jObj.ToString())
            };
            SendPackage(package);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="model"></param>
        public bool SendPackage(PackageModel model)
        {
            // Returns false both when no connected socket exists and when sending throws; nothing
            // is queued for a later retry.
            bool isSuccess = false;
            string msg = null;
            try
            {
                if (_socket != null && _socket.Connected)
                {
                    // Stamps every outgoing package with this client's ID.
                    model.ClientID = _clientID;
                    msg = JsonConvert.SerializeObject(model);
                    msg = EncryptionHelper.DES(msg);
                    _socket.Send(Encoding.UTF8.GetBytes(msg));
                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteFatal(ex, "发送消息异常", "MSG：" + msg + "。", _socket?.RemoteEndPoint);
            }
            return isSuccess;
        }

        public void Dispose()
        {
            // Stops the reader first, then the timer, so neither is left using the socket once it
            // is closed.
            _thread.Abort();
            _timer.Stop();
            _timer.Dispose();

            if (_socket != null)
            {
                _socket.Close();
            }
        }
    }
}
