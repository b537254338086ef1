/*
 * Keeps the client program running. A 3-second timer, started by the static constructor, calls
 * Init. Init waits two seconds, checks that the client executable sits beside this assembly, and
 * starts it if no process with that name exists. The isDownloading flag, set under a lock on
 * InitTimer, stops ticks from overlapping. Worker stops InitTimer before killing processes, so no
 * tick restarts them.
 */
using PublishWinService.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PublishWinService.Service
{
    class ServiceCenter
    {
        /// <summary>
        /// The client executable, expected in PathHelp.ExcutePath. Worker also uses this name to
        /// find processes to kill.
        /// </summary>
        public const string ClientName = "PubLishClientCore.exe";


        /// <summary>
        /// Used only by Worker.StopAsync to find the watcher process to kill.
        /// </summary>
        public const string WatchClient = "ServiceWatch.exe";


        public static string LogPath = "PublishWinService";

        public static System.Timers.Timer InitTimer;

        private static WebClient client = null;
        public static bool isStart = false;
        /// <summary>
        /// Set while an Init tick runs. It is cleared in Init's finally, which also runs on each
        /// return inside the try.
        /// </summary>
        private static bool isDownloading = false;
        /// <summary>
        /// Created once and reused: later ticks call Start on the same object to launch a new
        /// process.
        /// </summary>
        private static System.Diagnostics.Process p = null;
        private static string clientMD5;
        private static DateTime updateDate = DateTime.Now;
        /// <summary>
        /// Runs on first access to any static member, so the timer starts as soon as Worker starts
        /// InitTimer.
        /// </summary>
        static ServiceCenter()
        {
            //初始化定时器
            InitTimer = new System.Timers.Timer();
            InitTimer.Interval = 3000;
            InitTimer.Elapsed += Init;
            InitTimer.Start();
        }


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async static void Init(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skips a tick while the previous one is still running. The check and the set are
            // one step under the lock, so two timer threads cannot both pass.
            lock (InitTimer)
            {
                if (isDownloading)
                {
                    return;
                }
                isDownloading = true;
            }
            Process[] ps = null;
            try
            {
                if (string.IsNullOrWhiteSpace(clientMD5))
                {
                    
                    clientMD5 = "123";
                }
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(LogPath, "Init", "读取clientmd5错误", new StackTrace(), ex);
            }



            try
            {
                // The flag stays set through this wait, so any tick that fires meanwhile skips.
                await Task.Delay(2000);
                // The service stopped during the wait: the client is not started again.
                if (!InitTimer.Enabled)
                {
                    return;
                }
                if (File.Exists(PathHelp.ExcutePath + Path.DirectorySeparatorChar + ClientName))
                {
                   
                    // Searches with the .exe name first, then with the part before the first dot,
                    // which is the form process names take.
                    ps = System.Diagnostics.Process.GetProcessesByName(ClientName);
                    if (ps != null && ps.Length < 1)
                        ps = System.Diagnostics.Process.GetProcessesByName(ClientName.Split('.')[0]);
                    // The client is started only when no matching process exists; a client that is
                    // already running is left alone.
                    if (ps == null || ps.Length == 0)
                    {
                        if (p == null)
                        {
                            p = new System.Diagnostics.Process();
                            p.StartInfo.FileName = PathHelp.ExcutePath + Path.DirectorySeparatorChar + ClientName;
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.Verb = "runas";
                        }

                        bool re = p.Start();
                        LogHelp.WriteLog(LogPath, "Init", "client启动-->" + p.StartInfo.FileName + (re ? "成功" : "失败"));

                        // Returning here still runs finally, so the next tick is not blocked.
                        return;
                    }
                }
                else
                {
                    // Logged on every tick while the file is absent, which gives about one line
                    // every 3 seconds.
                    LogHelp.WriteLog(LogPath, "Init", "启动文件被缺失");
                }
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(LogPath, "Init", "client启动错误", new StackTrace(), ex);
            }
            finally
            {
                isDownloading = false;
            }
        }


    }
}
