/*
 * Main runs the network check and adds the firewall rules for the listen port before building the
 * host. CreateHostBuilder alone, as the tests use it, gives the Startup web host bound to that
 * port on every interface.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using PubLishClient;
using PublishClient;
using PublishClient.Common;

namespace PubLishClientCore
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NetWorkCheck.check();
            // ushort.Parse throws if the configured port is not a number from 0 to 65535, and then
            // no host is built.
            FirewallHelper.AddGarririaFirewall(ushort.Parse(ConfigHelper.listenPort));
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.UseUrls("http://*:" + ConfigHelper.listenPort);
                });
    }
}
