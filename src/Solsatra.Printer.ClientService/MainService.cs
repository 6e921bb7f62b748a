/*
 * Runs as a Windows service that keeps a TCP client open and logs in at most once per calendar
 * day, but only while a stored setting equals a fixed value; a 10-second timer repeats this check,
 * so changing the setting opens or closes the connection without a restart. Each task package the
 * client receives is matched to one local database row by key. The row's URL is rewritten by a
 * URL-type setting and fetched over HTTP, and the returned items are printed with a JSON format.
 * The client reference is shared by timer threads and OnStop and is guarded by a lock on the
 * service object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solsatra.Printer.ClientCommon;
using Solsatra.Printer.Common;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;

namespace Solsatra.Printer.ClientService
{
    public class MainService : ServiceBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MainService()
        {
            // MinValue never has today's date, so the first SocketRun call always attempts a
            // login.
            _lastLogin = DateTime.MinValue;
            InitializeComponent();
            // The helpers are initialised here, before OnStart reads any setting from the
            // database.
            DatabaseHelper.Init();
            JsonHelper.Init();
        }

        /// <summary>
        /// 启动打印服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Runs once at once, so the connection does not wait for the first timer tick.
            SocketRun();

            _timer = new Timer();
            _timer.Enabled = true;
            // 10000 ms is 10 seconds; each tick re-runs SocketRun and the log cleanup check.
            _timer.Interval = 10000d;
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        /// <summary>
        /// Tcp连接
        /// </summary>
        private void SocketRun()
        {
            // When the setting no longer matches, any open client is closed, so a changed setting
            // takes effect within one tick.
            if (DatabaseHelper.GetSettingValue(StringTable.GetString(534)) == StringTable.GetString(558))
            {
                OpenSocket();

                // Compares only dates, e.g. a login at 23:59 yesterday is redone on the first tick
                // after midnight; _lastLogin changes only after Login returns, so a failed login
                // is retried on every tick.
                if (_lastLogin.Date != DateTime.Now.Date)
                {
                    try
                    {
                        LoginHelper.Login(DatabaseHelper.GetSettingValue(StringTable.GetString(564)) + StringTable.GetString(584) + DatabaseHelper.GetSettingValue(StringTable.GetString(254)), DatabaseHelper.GetSettingValue(StringTable.GetString(590), null, true));
                        _lastLogin = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps a login failure from escaping the timer handler.
                        LogHelper.WriteFatal(ex);
                    }
                }
            }
            else
            {
                CloseSocket();
            }
        }

        /// <summary>
        /// 停止打印服务
        /// </summary>
        protected override void OnStop()
        {
            // Stopping the timer first keeps later ticks from reopening the client after
            // CloseSocket.
            _timer.Close();
            _timer.Dispose();
            CloseSocket();
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; null
            // stays null, and string concatenation turns it into an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 接受Tcp消息
        /// </summary>
        /// <param name="model"></param>
        private void ReceiveAction(PackageModel model)
        {
            // Other package types are received but not acted on.
            if (model.PackageType == PackageType.TASK_PACKAGE)
            {
                // The key is joined between two fixed query fragments; the task goes on only if
                // exactly one row comes back and its URL column is non-empty.
                var dt = DatabaseHelper.GetDataTable(StringTable.GetString(610) + EscapeSql(model.TaskPackage.Key) + StringTable.GetString(678));
                if (dt.Rows.Count == 1 && !string.IsNullOrEmpty(dt.Rows[0][StringTable.GetString(686)].ToString()))
                {
                    string dataUrl = dt.Rows[0][StringTable.GetString(686)].ToString();
                    // The URL-type setting picks which replacement is applied to one fixed
                    // placeholder in the stored URL; any value other than the three compared
                    // leaves the URL unchanged.
                    string urlType = DatabaseHelper.GetSettingValue(StringTable.GetString(708), StringTable.GetString(736));
                    if (urlType == StringTable.GetString(736))
                        dataUrl = dataUrl.Replace(StringTable.GetString(742), StringTable.GetString(830));
                    else if (urlType == StringTable.GetString(558))
                        dataUrl = dataUrl.Replace(StringTable.GetString(742), StringTable.GetString(858));
                    else if (urlType == StringTable.GetString(946))
                        dataUrl = dataUrl.Replace(StringTable.GetString(742), StringTable.GetString(952));

                    // The package filter is appended to the URL; the first delegate gets the
                    // parsed response and the second gets an error message.
                    HttpHelper.Get(dataUrl + model.TaskPackage.Filter,
                        delegate(JContainer data)
                        {
                            // Items are read from one property of the response; an empty array
                            // prints nothing and skips the post below.
                            var array = data[StringTable.GetString(1092)] as JArray;
                            if (array.Count > 0)
                            {
                                string format;
                                // Without a FormatID the format comes from the matched row;
                                // otherwise it is looked up by that ID.
                                if (string.IsNullOrEmpty(model.TaskPackage.FormatID))
                                {
                                    format = dt.Rows[0][StringTable.GetString(1106)].ToString();
                                }
                                else
                                {
                                    format = DatabaseHelper.GetScalar(StringTable.GetString(1136) + EscapeSql(model.TaskPackage.FormatID) + StringTable.GetString(678)).ToString();
                                }

                                if (!string.IsNullOrEmpty(format))
                                {
                                    try
                                    {
                                        // A placeholder in the format text is replaced by a
                                        // setting value, empty by default, before the text is
                                        // parsed as JSON.
                                        format = format.Replace(StringTable.GetString(1226), DatabaseHelper.GetSettingValue(StringTable.GetString(1256), string.Empty));
                                        string printName = dt.Rows[0][StringTable.GetString(1282)].ToString();
                                        // With a non-empty print name, each item is printed as its
                                        // own job with a 200 ms pause between items; without one,
                                        // the whole array goes to a single job.
                                        if (!string.IsNullOrEmpty(printName))
                                        {
                                            foreach (var item in array)
                                            {
                                                try
                                                {
                                                    // The format is parsed again for each item, so every
                                                    // PrintManager gets its own JObject; using disposes
                                                    // it even when Print throws.
                                                    using (var p = new PrintManager(JsonConvert.DeserializeObject<JObject>(format), printName, item as JContainer, model.TaskPackage.PrinterName))
                                                    {
                                                        p.Print();
                                                    }
                                                }
                                                catch (Exception ex2)
                                                {
                                                    LogHelper.WriteFatal(ex2);
                                                    // A failed item is logged and skipped, and continue
                                                    // also skips the pause.
                                                    continue;
                                                }
                                                System.Threading.Thread.Sleep(200);
                                            }
                                        }
                                        else
                                        {
                                            using (var p = new PrintManager(JsonConvert.DeserializeObject<JObject>(format), printName, array, model.TaskPackage.PrinterName))
                                            {
                                                p.Print();
                                            }
                                        }


                                        // After printing, the filter is posted to a fixed address;
                                        // both callbacks are empty.
                                        var jobj = new JObject();
                                        jobj[StringTable.GetString(1302)] = model.TaskPackage.Filter;
                                        HttpHelper.Post(StringTable.GetString(1318), jobj, delegate(JContainer result)
                                        {

                                        }, delegate(string message)
                                        {
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        // Covers format parsing, the batch print and the post, and
                                        // logs the package with the error.
                                        LogHelper.WriteFatal(ex, model);
                                    }
                                }
                                else
                                {
                                    LogHelper.WriteError(new Exception(StringTable.GetString(1364)));
                                    // An empty format is logged and followed by a fresh login.
                                    LoginHelper.Login(DatabaseHelper.GetSettingValue(StringTable.GetString(564)) + StringTable.GetString(584) + DatabaseHelper.GetSettingValue(StringTable.GetString(254)), DatabaseHelper.GetSettingValue(StringTable.GetString(590), null, true));
                                }
                            }
                        }, delegate(string message)
                        {
                            LogHelper.WriteError(new Exception(message));
                        });
                }
                else
                {
                    LogHelper.WriteError(new Exception(StringTable.GetString(1052)));
                    // A missing row, several rows or an empty URL is logged and followed by a
                    // fresh login.
                    LoginHelper.Login(DatabaseHelper.GetSettingValue(StringTable.GetString(564)) + StringTable.GetString(584) + DatabaseHelper.GetSettingValue(StringTable.GetString(254)), DatabaseHelper.GetSettingValue(StringTable.GetString(590), null, true));
                }
            }
        }

        /// <summary>
        /// 打开Tcp连接
        /// </summary>
        private void OpenSocket()
        {
            // Double-checked lock: timer ticks run on pool threads and can overlap, so the inner
            // check stops two threads from both creating a client.
            if (_clientTcp == null)
            {
                lock (this)
                {
                    if (_clientTcp == null)
                    {
                        // ReceiveAction is the callback for every package this client receives.
                        _clientTcp = new ClientTcp(ReceiveAction);
                    }
                }
            }
        }

        /// <summary>
        /// 关闭Tcp连接
        /// </summary>
        private void CloseSocket()
        {
            if (_clientTcp != null)
            {
                lock (this)
                {
                    if (_clientTcp != null)
                    {
                        // Disposing and then clearing the field lets the next OpenSocket build a
                        // new client.
                        _clientTcp.Dispose();
                        _clientTcp = null;
                    }
                }
            }
        }

        /// <summary>
        /// 手动释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 绑定服务
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = StringTable.GetString(1072);
        }

        /// <summary>
        /// 定时触发事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SocketRun();

            // The cleanup window is the first 20 seconds of 10:00; with a 10-second interval, one
            // or two ticks land in it, so the deletion can run twice.
            if (e.SignalTime.Hour == 10 &&
                e.SignalTime.Minute == 0 &&
                e.SignalTime.Second < 20)
            {
                LogHelper.DeleteHistoryLogFile(7);
            }
        }

        #region 引用
        /// <summary>
        /// Created by OpenSocket and disposed by CloseSocket; access is guarded by lock(this).
        /// </summary>
        private ClientTcp _clientTcp;
        private Timer _timer;
        /// <summary>
        /// Time of the last successful login made by SocketRun.
        /// </summary>
        private DateTime _lastLogin;

        private System.ComponentModel.IContainer components;
        #endregion
    }
}
