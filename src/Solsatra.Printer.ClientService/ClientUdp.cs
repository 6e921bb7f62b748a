/*
 * Exchanges DES-encrypted JSON packages over UDP with the server endpoint given by ServerUdpInfo
 * for port 5199, from the first free local port above 60000. Packages that set WaitAnswerType are
 * kept in a shared queue and resent by a 1-second timer until a SERVER answer with the same ID
 * removes them or they have been sent more than three times. A background thread receives
 * datagrams, acknowledges those that ask for a SERVER answer, clears acknowledged packages from
 * the queue and passes notices to the callback. _locker guards the queue and the UdpClient, which
 * Dispose closes only after sending a close package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Solsatra.Printer.Common;
using Solsatra.Printer.ClientCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solsatra.Printer.ClientService
{
    public class ClientUdp : IDisposable
    {
        static ClientUdp()
        {
            // Reads SERVER_ID once per process; a value that is not a valid Guid makes the Guid
            // constructor throw.
            _clientID = new Guid(DatabaseHelper.GetSettingValue(SettingKeys.SERVER_ID));
        }

        /// <summary>
        /// Guards both _packageQueue and _udpClient, so Dispose cannot close the client in the
        /// middle of a send.
        /// </summary>
        private object _locker;
        /// <summary>
        /// Packages waiting for a SERVER answer; entries leave when answered or after their send
        /// count passes 3.
        /// </summary>
        private List<PackageModel> _packageQueue;
        private UdpClient _udpClient;
        private System.Timers.Timer _timer;
        private Action<PackageModel> _receiveAction;
        private static Guid _clientID;

        public static bool PortInUse(int port)
        {
            // Counts a port as used if any active TCP or UDP listener holds it, on any local
            // address.
            IPEndPoint[] endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Concat(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()).ToArray();
            return endPoints.Count(x => x.Port == port) > 0;
        }

        public ClientUdp(Action<PackageModel> receiveAction)
        {
            _locker = new object();
            _packageQueue = new List<PackageModel>();
            _receiveAction = receiveAction;

            try
            {
                // The pre-increment means the first port checked is 60001; if 60001 is taken and
                // 60002 is free, the client binds 60002.
                int port = 60000;
                while (PortInUse(++port))
                { }

                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
            catch (Exception ex)
            {
                LogHelper.WriteFatal(ex);
                // A bind failure is logged and rethrown, so no instance exists without a socket.
                throw ex;
            }

            // The heartbeat goes out before listening starts, so the server learns this port
            // immediately.
            SendHeartbeat();
            OpenListen();

            _timer = new System.Timers.Timer();
            _timer.Enabled = true;
            _timer.Interval = 1000;
            _timer.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                // Fires on ticks whose clock second is 0 or 30, which gives about one heartbeat
                // every 30 seconds with a 1-second interval.
                if (e.SignalTime.Second % 30 == 0)
                {
                    SendHeartbeat();
                }
                // Selects packages sent at most three times whose last send was within 2 seconds
                // of this tick; SendPackage raises their SendTimes and refreshes LastSendTime.
                var list = _packageQueue.Where(x => x.SendTimes <= 3 && x.LastSendTime.AddSeconds(2) >= e.SignalTime).ToList();
                foreach (var model in list)
                {
                    SendPackage(model);
                }
                lock (_locker)
                {
                    // Anything sent more than three times is dropped and logged instead of being
                    // retried.
                    list = _packageQueue.Where(x => x.SendTimes > 3).ToList();
                    foreach (var model in list)
                    {
                        _packageQueue.Remove(model);
                        LogHelper.WriteInfo("UDP发送数据包终止：", model);
                    }
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// 发送心跳包
        /// </summary>
        public void SendHeartbeat()
        {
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

        public void SendAnswer(AnswerPackage answer)
        {
            // Setting WaitAnswerType makes SendPackage queue this answer, so it is resent until
            // the server answers it.
            var package = new PackageModel
            {
                PackageType = PackageType.ANSWER_PACKAGE,
                AnswerPackage = answer,
                WaitAnswerType = AnswerType.SERVER,
            };
            SendPackage(package);
        }

        public void SendPackage(PackageModel model)
        {
            model.ClientID = _clientID;

            // 回应类型数据包 防止重发
            if (model.WaitAnswerType != null)
            {
                model.SendTimes++;
                model.LastSendTime = DateTime.Now;
                lock (_locker)
                {
                    // A package whose ID is already queued is not added a second time; the count
                    // and timestamp above were already updated on the passed object.
                    var target = _packageQueue.FirstOrDefault(x => x.ID == model.ID);
                    if (target != null)
                    {
                        target = model;
                    }
                    else if (model.PackageType == PackageType.ANSWER_PACKAGE)
                    {
                        // 只有发相同类型回应才覆盖原回应
                        var target2 = _packageQueue.FirstOrDefault(x => x.AnswerPackage.ID == model.AnswerPackage.ID);
                        if (target2 != null)
                        {
                            // Compares AnswerType values numerically: a queued answer for the same
                            // original package is replaced only when the new type is equal or
                            // greater, otherwise the queued entry stays.
                            if (target2.AnswerPackage.AnswerType <= model.AnswerPackage.AnswerType)
                            {
                                _packageQueue[_packageQueue.IndexOf(target2)] = model;
                            }
                        }
                        else
                        {
                            _packageQueue.Add(model);
                        }
                    }
                    else
                    {
                        _packageQueue.Add(model);
                    }
                }
            }

            // Sending happens every time, whether or not the package was queued.
            SendMessage(JsonConvert.SerializeObject(model));
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="msg"></param>
        public void SendMessage(string msg)
        {
            // Checked again under the lock because Dispose sets _udpClient to null inside the same
            // lock.
            if (_udpClient != null)
            {
                lock (_locker)
                {
                    if (_udpClient != null)
                    {
                        var buffer = Encoding.UTF8.GetBytes(EncryptionHelper.DES(msg));
                        _udpClient.Send(buffer, buffer.Length, ServerUdpInfo.GetEndPoint(5199));
                    }
                }
            }
        }

        /// <summary>
        /// 监听消息并处理
        /// </summary>
        /// <param name="obj"></param>
        private void ReceiveMessage(object obj)
        {
            // Receive fills endPoint with the sender of each datagram, which is then compared with
            // the server.
            IPEndPoint endPoint = null;
            while (true)
            {
                try
                {
                    byte[] buffer = null;
                    if (_udpClient != null)
                    {
                        // Blocks until a datagram arrives; while _udpClient is null the loop only
                        // sleeps 1 ms per pass.
                        buffer = _udpClient.Receive(ref endPoint);
                    }
                    if (buffer != null)
                    {
                        //只处理服务端的请求，忽略广播
                        if (ServerUdpInfo.EqualServer(endPoint, 5199))
                        {
                            if (_receiveAction != null)
                            {
                                var json = Encoding.UTF8.GetString(buffer);
                                PackageModel package = null;
                                try
                                {
                                    json = DecryptionHelper.DES(json);
                                    package = JsonConvert.DeserializeObject<PackageModel>(json);
                                }
                                catch(Exception ex)
                                {
                                    // Wraps the raw text with the error so the outer catch logs
                                    // it; the loop then moves on to the next datagram.
                                    throw new Exception("MSG：" + json + "。", ex);
                                }

                                #region 发送回应
                                //接收新的，立即回应已收到
                                if (package.WaitAnswerType != null && (package.WaitAnswerType & AnswerType.SERVER) != 0)
                                {
                                    SendPackage(new PackageModel
                                    {
                                        PackageType = PackageType.ANSWER_PACKAGE,
                                        AnswerPackage = new AnswerPackage
                                        {
                                            ID = package.ID,
                                            AnswerType = AnswerType.SERVER,
                                        }
                                    });
                                }
                                switch (package.PackageType)
                                {
                                    //处理接受的已发正确应答包，移除队列中对应的原联系包
                                    case PackageType.ANSWER_PACKAGE:
                                        // A SERVER answer stops retries of the matching queued
                                        // package by removing every entry with that ID.
                                        if (package.AnswerPackage.AnswerType == AnswerType.SERVER)
                                        {
                                            lock (_locker)
                                            {
                                                _packageQueue.RemoveAll(x => x.ID == package.AnswerPackage.ID);
                                            }
                                        }
                                        break;
                                    //接受的通知信息，发出答复
                                    case PackageType.NOTICE_PACKAGE:
                                        // Only notice packages reach the callback; other package
                                        // types are acknowledged at most and otherwise ignored.
                                        _receiveAction(package);
                                        break;
                                }
                                #endregion
                            }
                            else
                            {
                                throw new Exception("没有Udp处理回调");
                            }
                        }
                        else
                        {
                            var msg = Encoding.UTF8.GetString(buffer);
                            LogHelper.WriteInfo("收到非本机发的UDP：", endPoint.Address.ToString(), endPoint.Port, msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and receiving continues; the loop exits only when the
                    // thread is aborted.
                    LogHelper.WriteFatal(ex);
                }
                finally
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        private void OpenListen()
        {
            // The background thread does not keep the process alive after the service stops.
            _receiveThread = new Thread(ReceiveMessage)
            {
                IsBackground = true,
            };
            _receiveThread.Start();
        }
        private Thread _receiveThread;

        public void Dispose()
        {
            if (_receiveThread != null)
            {
                try
                {
                    // Exceptions from aborting are swallowed so the rest of the shutdown still
                    // runs.
                    _receiveThread.Abort();
                }
                catch
                {
                }
            }
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }
            if (_udpClient != null)
            {
                // Must come before the client is set to null, because SendMessage sends nothing
                // once _udpClient is null.
                SendPackage(new PackageModel
                {
                    PackageType = PackageType.CLOSE_PACKAGE,
                });
                lock (_locker)
                {
                    _udpClient.Close();
                    _udpClient = null;
                }
            }
        }
    }
}
