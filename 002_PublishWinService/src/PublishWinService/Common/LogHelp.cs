/*
 * Writes text logs under a Log folder beneath BasePath. WriteLog only queues an entry in a
 * concurrent bag and, on first use, starts a 2-second timer. Each tick runs WriteLogToFile, which
 * drains the bag, sorts the entries by creation time and appends them to files split by directory,
 * day and log type. The writting flag and obj_lockFile keep two flushes from running at once.
 * WriteLogOld and WriteDataFile write synchronously instead, and GetErrorMsg formats an exception
 * for both paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace PublishWinService.Common
{
    public class LogHelp
    {
        //基础地址,如果是在服务内部访问的话那么和PathHelp是一样的,但如果是在服务ServiceWatch中调用则是在ServiceWatch.exe路径下
        public static string BasePath { get; set; }

        public static string LogPath { get; set; }

        /// <summary>
        /// Defaults BasePath to the assembly's folder. A caller can overwrite it later, and later
        /// writes use the new value because every path is rebuilt on each call.
        /// </summary>
        static LogHelp()
        {
            BasePath = PathHelp.ExcutePath;
        }

        /// <summary>
        /// True while a flush runs. The timer handler and WriteLogToFile both check it, and the
        /// flush's finally clears it.
        /// </summary>
        static bool writting = false;

        static System.Timers.Timer IOTimer = null;


        /// <summary>
        /// Holds the queued entries. A bag does not enumerate in insertion order, which is why the
        /// flush sorts by dateTime.
        /// </summary>
        static ConcurrentBag<ErrorInfo> ErrorList = new ConcurrentBag<ErrorInfo>();

        public class ErrorInfo
        {
            public string directoryname { get; set; }
            public string logtype { get; set; }
            public string data { get; set; }

            public StackTrace Stack { get; set; }
            public Exception ex { get; set; }
            /// <summary>
            /// Set when WriteLog builds the entry, so sorting follows call order rather than flush
            /// time.
            /// </summary>
            public DateTime dateTime = DateTime.Now;
            public String DateTimeString { get; set; }
        }

        /// <summary>
        /// Shared by WriteLogOld, by timer creation in WriteLog and by the flag check in
        /// WriteLogToFile.
        /// </summary>
        static object obj_lockFile = new object();



        static string _LocalIp;

        public static string LocalIp
        {
            get
            {
                // The lookup runs only while the cache is null. If no address qualifies, the cache
                // stays null and the search runs again on the next read.
                if (_LocalIp == null)
                {
                    // Takes the first IPv4, non-loopback unicast address across all adapters, in
                    // the order the adapters are enumerated.
                    _LocalIp = NetworkInterface.GetAllNetworkInterfaces()
                                    .Select(p => p.GetIPProperties())   //选择ip信息
                                    .SelectMany(p => p.UnicastAddresses)  //单播
                                    .Where(p => p.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(p.Address))  //筛选
                                    .FirstOrDefault()?   //选择第一个地址（场景：一个pc可能有多个网卡）
                                    .Address.ToString(); //ip地址转字符串
                }
                return _LocalIp;
            }

            set
            {
                // Lets a caller set the address and skip the lookup.
                _LocalIp = value;
            }
        }

        /// <summary>
        /// 保留原来的方案
        /// </summary>
        /// <param name="data"></param>
        /// <param name="bm"></param>
        /// <param name="ex"></param>
        public static void WriteLogOld(string data, string bm ="", Exception ex = null)
        {
            lock (obj_lockFile)
            {
                try
                {
                    // These files go straight into Log, not into a subfolder as they do with
                    // WriteLog.
                    string basepath = BasePath + Path.DirectorySeparatorChar + "Log" + Path.DirectorySeparatorChar;

                    if (!Directory.Exists(basepath))
                    {
                        Directory.CreateDirectory(basepath);
                    }
                    string date =  DateTime.Now.ToString("yyyy-MM-dd");
                    
                    // bm is appended to the date with no separator. For example, bm "err" gives
                    // "<date>err.txt", and the default empty bm gives just "<date>.txt".
                    var file = basepath + date + bm + ".txt";
                    if (ex != null)
                    {
                        data += GetErrorMsg(ex);
                    }
                    using (var stream = new FileStream(file, File.Exists(file) ? FileMode.Append : FileMode.Create))
                    {
                        // Uses Encoding.Default, while the queued path writes UTF-8.
                        using (StreamWriter sr = new StreamWriter(stream, Encoding.Default))
                        {
                            sr.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+ "    "+data);
                            // Passing Environment.NewLine to WriteLine adds two line breaks, which
                            // leaves a blank line between entries.
                            sr.WriteLine(Environment.NewLine);
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// 登记错误日志
        /// </summary>
        /// <param name="directoryname"></param>
        /// <param name="logtype"></param>
        /// <param name="data"></param>
        /// <param name="Stack"></param>
        /// <param name="ex"></param>
        public static void WriteLog(string directoryname,string logtype,string data,StackTrace Stack = null,Exception ex = null)
        {
            //每2s写入
            lock (obj_lockFile)
            {
                if (IOTimer == null)
                {
                    // Created lazily on the first WriteLog call, so nothing is flushed until something
                    // has been logged. The lock lets two racing first calls start only one timer.
                    IOTimer = new Timer();
                    // Flushes every 2000 ms. Elapsed runs on a thread-pool thread.
                    IOTimer.Interval = 2000;
                    IOTimer.Elapsed += (object sender, ElapsedEventArgs e) => 
                    {
                        // Quick exit for a tick that fires while a flush is running.
                        // WriteLogToFile checks again under the lock.
                        if (writting)
                        {
                            return;
                        }
                        // WriteLogToFile is async void, so the handler returns at its first await
                        // and does not wait for the writes.
                        WriteLogToFile();                                          
                    };
                    IOTimer.Start();
                }
            }
            // The entry is queued outside the lock, because the bag itself accepts concurrent
            // adds.
            ErrorInfo info = new ErrorInfo()
            {               
                directoryname = directoryname,
                logtype = logtype,
                data = data,
                Stack = Stack,
                ex = ex
            };
            
            try
            {
                // The timestamp text is fixed at queue time, so the written date reflects the
                // call, not the flush.
                info.DateTimeString = info.dateTime.ToString("yyyy-MM-dd HH:mm:ss");        
                ErrorList.Add(info);
            }
            catch
            {
                //登记日志失败
            }
            
        }

        private async static void WriteLogToFile()
        {

            // Checked and set under the lock, so two ticks cannot both start a flush.
            lock (obj_lockFile)
            {
                // Returns without touching the flag when a flush is already running or nothing is
                // queued.
                if (writting || ErrorList == null || ErrorList.Count == 0) return;
                writting = true;
            }
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {                
                // Takes the entries out of the bag one by one, so an entry added during the flush
                // goes to this batch or the next and is never lost or written twice.
                var records = new List<ErrorInfo>();
                while (ErrorList.TryTake(out var record))
                {
                    records.Add(record);
                }
                //没话说了，必须得用List一步一步传过来
                var tempList = records.OrderBy(m => m.dateTime);
                string lastfile = "";           

                foreach (var item in tempList)
                {
                    var logtype = item.logtype;

                    try
                    {                     

                        string stackname = "";  
                        string directoryname = item.directoryname;
                      
                        var ex = item.ex;
                        

                        var data = item.data;

                        if (ex != null)
                        {
                            stackname = GetErrorMsg(ex);
                        }


                        // Each directoryname gets its own subfolder under Log, created on demand.
                        string path = BasePath + Path.DirectorySeparatorChar + "Log" + Path.DirectorySeparatorChar + directoryname+ Path.DirectorySeparatorChar;
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                  
                        // The day in the file name is the flush day, while the date inside the
                        // line comes from the entry.
                        string date = DateTime.Now.ToString("yyyy-MM-dd");
               
                        // For example, directoryname "PublishWinService" and logtype "Init" give
                        // Log\PublishWinService\<date>-Init.txt.
                        var file = path + date + "-" + logtype + ".txt";
                        // A file is reopened only when the file differs from the previous entry's
                        // (directory, day or log type), so runs of the same file share one open stream.
                        if (file != lastfile)
                        {
                            sw?.Close();
                            fs?.Close();
                            fs = new FileStream(file, File.Exists(file) ? FileMode.Append : FileMode.Create);
                            sw = new StreamWriter(fs, Encoding.UTF8);
                            lastfile = file;
                        }                        
                        if (fs != null && sw != null)
                        {
                            // Writes one line per entry with ip, date, type, content and the
                            // formatted exception, joined by >> markers. The multi-line exception
                            // text spreads over several lines.
                            await sw.WriteLineAsync("ip:" + LocalIp + ">>date:" + item.DateTimeString + ">>logtype:" + logtype + ">>content:"+data+">>error:" + stackname);                                                      
                        }
                    }
                    catch
                    {
                        // After a failure the next entry opens its file again.
                        lastfile = "";
                        continue;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Closes the last open stream whether the loop finished or failed, then clears
                // writting so the next tick can flush.
                if (sw != null)
                {
                    sw.Close();
                }
                    
                if(fs!=null)
                {
                    fs.Close();
                }                    
                writting = false;
            }    

        }


        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="name"></param>
        public static void WriteDataFile(string data,string name)
        {
            // Writes at once, outside the lock and the queue.
            if (!Directory.Exists(BasePath + Path.DirectorySeparatorChar + "Log" + Path.DirectorySeparatorChar))
            {
                Directory.CreateDirectory(BasePath + Path.DirectorySeparatorChar + "Log" + Path.DirectorySeparatorChar);
            }
            string file = BasePath + Path.DirectorySeparatorChar + "Log" + Path.DirectorySeparatorChar + name + ".txt";
            // Replaces the whole file on each call; the file is name.txt directly under Log.
            File.WriteAllText(file, data);
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <returns></returns>
        public static string GetErrorMsg(Exception ex)
        {
            // A null exception gives an empty string, so callers can append the result without
            // checking.
            if (ex == null)
            {
                return "";
            }
            else
            {
                // Builds four labelled lines: message, source, throwing method and stack trace. A
                // null TargetSite leaves its label empty.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("错误信息：" + ex.Message);
                sb.AppendLine("错误源：" + ex.Source);
                sb.AppendLine("异常方法：" + ex.TargetSite?.ToString());
                sb.AppendLine("堆栈信息：" + ex.StackTrace);
                return sb.ToString();
            }


        }



    }
}
