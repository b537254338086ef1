/*
 * Runs the service host on Unix and expects its worker to start the client again whenever it
 * exits, log a missing client file and end the client on stop. Starts() counts the lines in the
 * marks file, and hosts are built with the "calnolinadmin" argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using PublishWinService.Common;
using PublishWinServiceCore;
using Xunit;

namespace PublishWinServiceCore.Tests
{
    /// <summary>
    /// The service watches PubLishClientCore.exe in its own folder; here a small script stands in
    /// for the client and adds a line to a marks file each time it starts.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string Client = Path.Combine(LogHelp.BasePath, "PubLishClientCore.exe");

        private static readonly string Marks = Path.Combine(LogHelp.BasePath, "marks.txt");

        private static void WriteClient(string then)
        {
            // Deleting the marks file first makes Starts count only runs of the new script.
            File.Delete(Marks);
            File.WriteAllText(Client, "#!/bin/sh\necho started >> \"" + Marks + "\"\n" + then + "\n");
            // The owner needs execute permission to run the script, and this call throws on
            // Windows.
            File.SetUnixFileMode(Client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        private static int Starts()
        {
            return File.Exists(Marks) ? File.ReadAllLines(Marks).Length : 0;
        }

        private static async Task<bool> Eventually(Func<bool> condition)
        {
            // Up to 300 waits of 100 ms, about 30 s, and the last check runs after the loop.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            return condition();
        }

        private static string ReadLog()
        {
            var path = Path.Combine(LogHelp.BasePath, "Log", "PublishWinService", DateTime.Now.ToString("yyyy-MM-dd") + "-Init.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public async Task WorkerStartsTheClientWheneverNoneRuns()
        {
            // The script exits at once, so two starts show that the worker restarted it.
            WriteClient("exit 0");
            var host = Program.CreateHostBuilder(new[] { "calnolinadmin" }).Build();
            await host.StartAsync();
            try
            {
                Assert.True(await Eventually(() => Starts() >= 2));
                Assert.True(await Eventually(() => ReadLog().Contains("client启动-->" + Client + "成功")));

                // Once the file is gone, the worker must log the missing-file message.
                File.Delete(Client);
                Assert.True(await Eventually(() => ReadLog().Contains("启动文件被缺失")));
            }
            finally
            {
                // File.Delete ignores a missing file, so this call is harmless after the delete
                // above.
                File.Delete(Client);
                await host.StopAsync();
            }
        }

        [Fact]
        public async Task StopEndsTheRunningClient()
        {
            WriteClient("sleep 60");
            var host = Program.CreateHostBuilder(new[] { "calnolinadmin" }).Build();
            await host.StartAsync();
            Assert.True(await Eventually(() => Process.GetProcessesByName("PubLishClientCore.exe").Length > 0));

            // While it runs, no other is started.
            await Task.Delay(7000);
            Assert.Equal(1, Starts());

            File.Delete(Client);
            await host.StopAsync();
            // Stopping the host must leave no client process running.
            Assert.Empty(Process.GetProcessesByName("PubLishClientCore.exe"));
        }

        [Fact]
        public void MainExitsWithoutHostingUnlessStartedAsAService()
        {
            // BaseDirectory ends with a separator, so GetDirectoryName gives the folder itself.
            var ownFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            var current = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = ownFolder;
                // Each Main call must return within 5 s: from the test's own folder with no
                // arguments, and from the temp folder with "other".
                Assert.True(Task.Run(() => Program.Main(new string[0])).Wait(5000));
                Environment.CurrentDirectory = Path.GetTempPath();
                Assert.True(Task.Run(() => Program.Main(new[] { "other" })).Wait(5000));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void DataFileLandsInTheLogFolder()
        {
            var name = "data-" + Guid.NewGuid();
            LogHelp.WriteDataFile("x", name);
            Assert.Equal("x", File.ReadAllText(Path.Combine(LogHelp.BasePath, "Log", name + ".txt")));
        }
    }
}
