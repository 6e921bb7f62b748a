// 替身：代替打印服务端及其Web服务器（真实的服务端不在此项目中）。
// TCP 127.0.0.1:5599、UDP 127.0.0.1:5199，HTTP在本机回环上：登录、数据行、任务已打印。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Solsatra.Printer.Common;

namespace Solsatra.Printer.StandInServer
{
    /// <summary>
    /// 打印服务端的替身：显示收到的数据包（已解密），回应等待回应的包，按命令发任务或通知
    /// </summary>
    public class PrintServer
    {
        /// <summary>
        /// 显示过的每一行
        /// </summary>
        public readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();

        /// <summary>
        /// 为false时不回应Udp数据包
        /// </summary>
        public bool AnswerUdp = true;

        private readonly string _password;
        private readonly string _dataFile;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly List<Socket> _tcpClients = new List<Socket>();
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5199));
        private IPEndPoint _lastUdpClient;

        /// <summary>
        /// 用法：Solsatra.Printer.StandInServer.exe 密码 [数据文件]，然后输入命令：
        /// task 任务键 打印机 [过滤条件] [格式ID]，或 notice
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new PrintServer(args[0], args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ');
                try
                {
                    if (words[0] == "task" && words.Length > 2)
                    {
                        server.SendTask(new TaskPackage { Key = words[1], PrinterName = words[2], Filter = words.ElementAtOrDefault(3), FormatID = words.ElementAtOrDefault(4) });
                    }
                    else if (words[0] == "notice")
                    {
                        server.SendNotice();
                    }
                }
                catch (Exception ex)
                {
                    server.Show("错误：" + ex.Message);
                }
            }
        }

        public PrintServer(string password, string dataFile)
        {
            _password = password;
            _dataFile = dataFile;
            var tcp = new TcpListener(IPAddress.Loopback, 5599);
            tcp.Start();
            var http = new HttpListener();
            foreach (var host in new[] { "localhost", "127.0.0.1", "127.0.0.2" })
            {
                http.Prefixes.Add("http://" + host + ":5180/");
            }
            http.Start();
            Run(() =>
            {
                ServeTcp(tcp.AcceptSocket());
                return true;
            });
            Run(() =>
            {
                ServeHttp(http.GetContext());
                return true;
            });
            Run(() =>
            {
                var endPoint = new IPEndPoint(IPAddress.Any, 0);
                var bytes = _udp.Receive(ref endPoint);
                _lastUdpClient = endPoint;
                var package = Receive("UDP", bytes);
                if (AnswerUdp && package.WaitAnswerType.HasValue && (package.WaitAnswerType & AnswerType.SERVER) != 0)
                {
                    SendUdp(new PackageModel { PackageType = PackageType.ANSWER_PACKAGE, AnswerPackage = new AnswerPackage { ID = package.ID, AnswerType = AnswerType.SERVER } });
                }
                return true;
            });
            Show("已启动：TCP 127.0.0.1:5599，UDP 127.0.0.1:5199，HTTP :5180");
        }

        /// <summary>
        /// 向每个Tcp客户端发送打印任务
        /// </summary>
        public PackageModel SendTask(TaskPackage task)
        {
            var package = new PackageModel { PackageType = PackageType.TASK_PACKAGE, TaskPackage = task };
            var bytes = Encode(package);
            lock (_tcpClients)
            {
                _tcpClients.ForEach(x => x.Send(bytes));
            }
            Show("TCP -> " + JsonConvert.SerializeObject(package, new StringEnumConverter()));
            return package;
        }

        /// <summary>
        /// 向最后联系的Udp客户端发送等待回应的通知
        /// </summary>
        public PackageModel SendNotice()
        {
            return SendUdp(new PackageModel { PackageType = PackageType.NOTICE_PACKAGE, WaitAnswerType = AnswerType.SERVER });
        }

        private PackageModel SendUdp(PackageModel package)
        {
            var bytes = Encode(package);
            _udp.Send(bytes, bytes.Length, _lastUdpClient);
            Show("UDP -> " + JsonConvert.SerializeObject(package, new StringEnumConverter()));
            return package;
        }

        private void ServeTcp(Socket socket)
        {
            lock (_tcpClients)
            {
                _tcpClients.Add(socket);
            }
            var buffer = new byte[32768];
            Run(() =>
            {
                int length = 0;
                try
                {
                    length = socket.Receive(buffer);
                }
                catch (SocketException)
                {
                }
                if (length == 0)
                {
                    lock (_tcpClients)
                    {
                        _tcpClients.Remove(socket);
                    }
                    Show("TCP 连接已关闭");
                    return false;
                }
                Receive("TCP", buffer.Take(length).ToArray());
                return true;
            });
        }

        private void ServeHttp(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                ServeHttp(context.Request, response);
            }
        }

        /// <summary>
        /// 登录后才能取数据行、报告任务已打印
        /// </summary>
        private void ServeHttp(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = new StreamReader(request.InputStream).ReadToEnd();
            JToken answer = null;
            if (request.Url.AbsolutePath == "/api/login")
            {
                if ((string)JObject.Parse(body)["Password"] == _password)
                {
                    var token = Guid.NewGuid().ToString();
                    _tokens.Add(token);
                    answer = new JObject { ["Token"] = token };
                }
            }
            else if (_tokens.Contains(request.Headers["Token"] ?? string.Empty))
            {
                if (request.Url.AbsolutePath == "/api/rows")
                {
                    var rows = JArray.Parse(File.ReadAllText(_dataFile)).Where(row => request.QueryString.AllKeys.All(key => key == null || row.Type == JTokenType.Object && (string)row[key] == request.QueryString[key]));
                    answer = new JObject { ["Rows"] = new JArray(rows) };
                }
                else if (request.Url.AbsolutePath == "/api/task/printed")
                {
                    answer = new JObject();
                }
            }
            Show("HTTP " + request.HttpMethod + " " + request.Url + " " + body + " -> " + (answer == null ? "401" : "200"));
            response.StatusCode = answer == null ? 401 : 200;
            var bytes = Encoding.UTF8.GetBytes(answer == null ? string.Empty : answer.ToString());
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private PackageModel Receive(string protocol, byte[] bytes)
        {
            var json = DecryptionHelper.DES(Encoding.UTF8.GetString(bytes));
            Show(protocol + " <- " + json);
            return JsonConvert.DeserializeObject<PackageModel>(json);
        }

        private static byte[] Encode(PackageModel package)
        {
            return Encoding.UTF8.GetBytes(EncryptionHelper.DES(JsonConvert.SerializeObject(package)));
        }

        private void Show(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
            Shown.Enqueue(line);
        }

        /// <summary>
        /// 在后台线程里反复执行到返回false，出错时显示并继续
        /// </summary>
        private void Run(Func<bool> action)
        {
            new Thread(() =>
            {
                bool running = true;
                while (running)
                {
                    try
                    {
                        running = action();
                    }
                    catch (Exception ex)
                    {
                        Show("错误：" + ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
