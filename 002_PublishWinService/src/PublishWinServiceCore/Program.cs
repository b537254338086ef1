/*
 * Runs the program as a Windows service on the .NET generic host. Main uses the working directory
 * and the arguments to decide whether to run at all, then registers Worker. Worker's ExecuteAsync
 * starts ServiceCenter's polling timer. Its StopAsync stops that timer, then kills the client and
 * watcher processes, each in up to three rounds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace PublishWinServiceCore
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string dir = Environment.CurrentDirectory;

            // BaseDirectory ends with a separator, and GetDirectoryName strips it so the two
            // folders can be compared as strings.
            string ownDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

            // The code treats a working directory that differs from the executable's folder as a
            // service start.
            bool asService = dir != ownDir;

            // Started from its own folder with no arguments, the program exits without hosting.
            if (!asService)
            {
                if (args == null || args.Length == 0)
                {
                    return;
                }
            }

            // Any first argument other than the fixed literal also exits. With no arguments, a
            // service start goes on to the host; with the literal, both kinds of start do.
            if (args != null && args.Length > 0 && args[0].ToString() != "calnolinadmin")
            {
                return;
            }

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();                    
                });
    }



    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Starting InitTimer forces ServiceCenter's static constructor to run, which starts its
        /// polling timer; after an earlier stop the timer is started again. The timer keeps
        /// running after this method returns, until StopAsync.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Waits one second, starts the timer and completes, while the host keeps running.
            await Task.Delay(1000);
            PublishWinService.Service.ServiceCenter.InitTimer.Start();
        }

        public override async Task StopAsync(CancellationToken stopToken)
        {
            // The polling timer stops first, so no tick starts the client again while it is killed.
            PublishWinService.Service.ServiceCenter.InitTimer.Stop();
            // Each kill loop gets its own three attempts.
            int waitTimes = 3;
            //杀PubLishClientCore.exe
            var ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.ClientName.Split('.')[0]);
            // Process names carry no extension, so the bare name is tried first and the full file
            // name second.
            if (ps != null && ps.Length < 1)
                ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.ClientName);
            // waitTimes-- > 0 allows three rounds (3, 2, 1). Each round kills every match and
            // searches again, and the loop ends early once no match remains.
            while (ps != null && ps.Length > 0 && waitTimes-- > 0)
            {
                //杀干净
                foreach (var p in ps)
                {
                    // Kill(true) also ends the process's child processes.
                    p.Kill(true);
                    // Waits half a second per process, so three matches cost 1.5 s in one round.
                    await Task.Delay(500);
                }
                ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.ClientName.Split('.')[0]);
                if (ps != null && ps.Length < 1)
                    ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.ClientName);
            }
            //杀ServiceWatch.exe
            waitTimes = 3;
            // The watcher gets the same three-round kill, which starts only after the client loop
            // has finished.
            ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.WatchClient.Split('.')[0]);
            if (ps != null && ps.Length < 1)
                ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.WatchClient);
            while (ps != null && ps.Length > 0 && waitTimes-- > 0)
            {
                //杀干净
                foreach (var p in ps)
                {
                    p.Kill(true);
                    await Task.Delay(500);
                }
                ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.WatchClient.Split('.')[0]);
                if (ps != null && ps.Length < 1)
                    ps = System.Diagnostics.Process.GetProcessesByName(PublishWinService.Service.ServiceCenter.WatchClient);
            }
        }
    }
}
