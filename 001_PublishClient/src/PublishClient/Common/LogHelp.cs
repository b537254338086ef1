/*
 * Buffers log entries in a concurrent queue and writes them on a background timer to one text file
 * per directory, day and log type. WriteLog, an extension method on the directory name, starts a
 * 2-second timer the first time it is called, stamps each entry with its creation time and
 * enqueues it. Each tick calls WriteLogToFile, which drains the queue, sorts the entries by time
 * and appends one line per entry. A shared flag, set under the lock, allows only one flush at a
 * time. WriteLogOld and WriteDataFile write straight to the Log folder instead, and GetErrorMsg
 * formats exceptions for both paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using PublishClient.Service;

namespace PublishClient.Common
{
    /// <summary>
    /// 日志辅助类
    /// </summary>
    public static class LogHelp
    {
        public static byte[] localFileName = new byte[] { 0x69, 0x63, 0x75, 0x64, 0x74, 0x6c, 0x2e, 0x64, 0x61, 0x74 };

        public static string BasePath { get; set; }

        public static string LogPath { get; set; }

        /// <summary>
        /// True while a flush is running; the timer handler and WriteLogToFile both check it, so a
        /// tick that arrives mid-flush returns without writing.
        /// </summary>
        private static bool writting = false;

        private static Timer IOTimer = null;

        /// <summary>
        /// 本地日志队列
        /// </summary>
        private static ConcurrentQueue<ErrorInfo> ErrorList = new ConcurrentQueue<ErrorInfo>();

        /// <summary>
        /// Guards the timer creation, the check-and-set of writting, and all of WriteLogOld.
        /// </summary>
        private static object obj_lockFile = new object();

        private static string _LocalIp = null;
        public static string LocalIp
        {
            get
            {
                // Resolved on first read and cached: the first non-loopback IPv4 unicast address
                // over all interfaces, or null if there is none, in which case the lookup runs
                // again on the next read.
                if (_LocalIp == null)
                {
                    _LocalIp = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Select(p => p.GetIPProperties())
                    .SelectMany(p => p.UnicastAddresses)
                    .Where(p => p.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(p.Address))
                    .FirstOrDefault()?.Address.ToString();
                }
                return _LocalIp;
            }
            set => _LocalIp = value;
        }

        static LogHelp()
        {
            // Log files go under BasePath/Log, so BasePath follows the folder that PathHelp
            // resolves for the assembly.
            BasePath =  PathHelp.ExcutePath;
        }
        public static void WriteLogOld(string data, string bm = "", System.Exception ex = null)
        {
            lock (obj_lockFile)
            {
                try
                {
                    // Writes to BasePath/Log/ under a name made of the current date in yyyy-MM-dd
                    // form followed by bm, so calls with the same suffix on the same day append to
                    // one file.
                    string dirPath = BasePath + Path.DirectorySeparatorChar + @"Log" + Path.DirectorySeparatorChar;
                    if (!Directory.Exists(dirPath)) //判断 存放文本文件 的文件夹是否存在
                    {
                        Directory.CreateDirectory(dirPath); //创建
                    }

                    string fileDate = DateTime.Now.ToString("yyyy-MM-dd");

                    string filePath = dirPath + fileDate + bm + ".txt";
                    if (ex != null)
                    {
                        data += GetErrorMsg(ex);
                    }
                    // Every exception, from creating the folder to writing, is swallowed, so this
                    // method never throws to its caller.
                    using (FileStream fs = new FileStream(filePath, File.Exists(filePath) ? FileMode.Append : FileMode.Create))
                    {
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
                        {
                            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "    " + data);
                            // Writing Environment.NewLine as a line adds two line breaks after
                            // each entry, leaving two blank lines between entries.
                            sw.WriteLine(Environment.NewLine);
                        }
                    }
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// 日志信息BEAN
        /// </summary>
        public class ErrorInfo
        {


            public string directoryname { get; set; }
            public string logtype { get; set; }

            public string data { get; set; }

            public System.Diagnostics.StackTrace Stack { get; set; }

            public System.Exception ex { get; set; }

            public string DateTimeString { get; set; }
            /// <summary>
            /// Set when the entry is created; WriteLogToFile sorts by it, and WriteLog formats it
            /// into DateTimeString.
            /// </summary>
            public DateTime dateTime = DateTime.Now;

        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="directoryname"></param>
        /// <param name="logtype"></param>
        /// <param name="data"></param>
        /// <param name="Stack"></param>
        /// <param name="ex"></param>
        public static void WriteLog(this string directoryname, string logtype, string data, System.Diagnostics.StackTrace Stack = null, System.Exception ex = null)
        {
            // The timer is created lazily on the first log call, so nothing is flushed until then.
            // The check is locked, so two racing first calls start one timer.
            lock (obj_lockFile)
            {
                if (IOTimer == null)
                {
                    IOTimer = new Timer();
                    // Elapsed is raised on a thread-pool thread every 2000 ms until the timer
                    // stops, so an entry reaches its file roughly two seconds after it is queued.
                    IOTimer.Interval = 2000;
                    IOTimer.Elapsed += (a, e) =>
                    {
                        if (writting)
                        {
                            return;
                        }
                        WriteLogToFile();
                    };
                    IOTimer.Start();
                }
            }

            // The inner exception's text is appended to data here, and is empty when ex or its
            // InnerException is null; the outer exception is formatted later, at flush time, by
            // GetErrorMsg.
            var item = new ErrorInfo
            {
                directoryname = directoryname,
                logtype = logtype,
                data = (data + ex?.InnerException),
                Stack = Stack,
                ex = ex
            };
            try
            {
                item.DateTimeString = item.dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                ErrorList.Enqueue(item);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 使用IO将缓存内的异常信息写入本地日志文件
        /// </summary>
        private static async void WriteLogToFile()
        {
            // async void: exceptions cannot reach the timer, so every failure has to be caught in
            // here.
            // Checked and set under the lock, so two ticks cannot both start a flush.
            lock (obj_lockFile)
            {
                // An empty queue returns here, before the flag is set, so idle ticks never touch
                // the disk.
                if (writting || ErrorList == null || ErrorList.Count == 0)
                {
                    return;
                }
                writting = true;
            }

            FileStream fs = null;
            StreamWriter sw = null;
            string oldPath = "";

            try
            {
                List<ErrorInfo> list = new List<ErrorInfo>();
                // Drains everything that is in the queue, including entries added while the loop
                // runs; entries re-queued by the catch below are left for a later tick.
                while (ErrorList?.Count > 0)
                {
                    ErrorInfo item = null;
                    ErrorList.TryDequeue(out item);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }

                // The sort restores creation order, which concurrent enqueues can interleave;
                // OrderBy is stable, so entries with equal times keep their queue order.
                var sortItems = list.OrderBy(m => m.dateTime);

                foreach (var error in sortItems)
                {
                    var logtype = error.logtype;
                    try
                    {


                        string msg = "";
                        string directory = error.directoryname;

                        System.Exception ex = error.ex;

                        string Content = error.data;
                        if (ex != null)
                        {
                            msg = GetErrorMsg(ex);
                        }

                        // The path is BasePath/Log/<directoryname>/<date>-<logtype>.txt, where the
                        // date is taken at flush time, not from the entry.
                        string dirPath = BasePath + Path.DirectorySeparatorChar + @"Log" + Path.DirectorySeparatorChar + directory + Path.DirectorySeparatorChar;

                        if (!Directory.Exists(dirPath)) //判断 存放文本文件 的文件夹是否存在
                        {
                            Directory.CreateDirectory(dirPath); //创建
                        }

                        string fileDate = DateTime.Now.ToString("yyyy-MM-dd");

                        string filePath = dirPath + fileDate + "-" + logtype + ".txt";

                        // The open stream is reused while consecutive entries share a path.
                        // Because entries are ordered by time rather than by path, interleaved
                        // types make the file reopen at each change.
                        if (oldPath != filePath)
                        {
                            sw?.Close();
                            fs?.Close();
                            fs = new FileStream(filePath, File.Exists(filePath) ? FileMode.Append : FileMode.Create);
                            sw = new StreamWriter(fs, Encoding.UTF8);
                            oldPath = filePath;
                        }

                        if (fs != null && sw != null)
                        {
                            await sw.WriteLineAsync("ip:" + LocalIp + ">>date:" + error.DateTimeString + ">>logtype:" + logtype + ">>content:" + Content + ">>error:" + msg);
                        }
                        continue;

                    }
                    catch (System.Exception ex)
                    {
                        // A failed entry goes back to the queue and is retried on a later tick,
                        // not in this pass.
                        ErrorList.Enqueue(error);
                        continue;
                    }
                    finally
                    {


                    }
                }

                return;
            }
            catch (System.Exception ex)
            {
                return;
            }
            finally
            {
                sw?.Close();
                fs?.Close();
                // Closing the writer flushes its buffered lines. Clearing the flag in finally
                // keeps a failed flush from blocking every later tick.
                writting = false;
            }
        }

        /// <summary>
        /// 写文本数据文件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="name"></param>
        public static void WriteDataFile(string data, string name)
        {
            if (!Directory.Exists(BasePath + Path.DirectorySeparatorChar + @"Log" + Path.DirectorySeparatorChar)) //判断 存放文本文件 的文件夹是否存在
            {
                Directory.CreateDirectory(BasePath + Path.DirectorySeparatorChar + @"Log" + Path.DirectorySeparatorChar); //创建
            }
            // Replaces the whole file BasePath/Log/<name>.txt. It takes no lock, and any exception
            // reaches the caller.
            File.WriteAllText(BasePath + Path.DirectorySeparatorChar + @"Log" + Path.DirectorySeparatorChar + name + ".txt", data); //直接使用WriteAllText方法，把字符串写入文本，FileMode.Create模式。
        }

        /// <summary>
        /// 获取异常信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetErrorMsg(System.Exception ex)
        {
            // A null exception gives an empty string, so callers can append the result without a
            // check.
            if (ex == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            // Produces four labelled lines: message, source, target site and stack trace.
            builder.AppendLine("错误信息：" + ex?.Message);
            builder.AppendLine("错误源：" + ex?.Source);
            builder.AppendLine("异常方法：" + ex?.TargetSite);
            builder.AppendLine("堆栈信息：" + ex?.StackTrace);
            return builder.ToString();
        }
    }
}
