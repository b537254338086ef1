/*
 * xUnit fixture that builds the host through Program.CreateHostBuilder, which skips Main's network
 * check and firewall step. It starts the host once for the "client" collection and stops it in
 * Dispose. The constructor blocks until ServiceCenter.PubService is set, which shows the store is
 * ready. The static helpers post to the local task endpoint on port 8300, read the JSON Msg field,
 * query a task's stored state, build unique tasks, read the day's logs and poll conditions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using PubLishClientCore;
using PublishClient.Common;
using PublishClient.Service;
using Xunit;

namespace PubLishClientCore.Tests
{
    /// <summary>
    /// The client's host as Program builds it, started once for every test in the collection.
    /// </summary>
    public class ClientHost : IDisposable
    {
        public const string Url = "http://127.0.0.1:8300/api/localtask";

        private static readonly HttpClient http = new HttpClient();

        private readonly IHost host;

        public ClientHost()
        {
            host = Program.CreateHostBuilder(new string[0]).Build();
            host.Start();
            // A constructor cannot await, so the poll is read with Result; it fails the fixture
            // after about ten seconds.
            Assert.True(Eventually(() => Task.FromResult(ServiceCenter.PubService != null)).Result);
        }

        public void Dispose()
        {
            host.StopAsync().Wait();
        }

        public static async Task<string> Post(string body, string url = Url)
        {
            // The status is not checked, so an error response's body comes back like any other.
            var response = await http.PostAsync(url, new StringContent(body));
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// A post as a page of this origin sends it.
        /// </summary>
        public static Task<HttpResponseMessage> PostFrom(string origin, string body, string url = Url)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body) };
            request.Headers.Add("Origin", origin);
            return http.SendAsync(request);
        }

        public static async Task<string> Msg(string body, string url = Url)
        {
            // Throws if the reply is not a JSON object; a missing Msg field gives null.
            return (string)JObject.Parse(await Post(body, url))["Msg"];
        }

        public static async Task<string> State(string taskId)
        {
            return (string)JObject.Parse(await http.GetStringAsync(Url + "?taskId=" + taskId))["Msg"];
        }

        public static JObject NewTask(string apid)
        {
            // A new Guid per call keeps tasks apart across tests, and apid picks the platform.
            return new JObject
            {
                ["TaskHeaderInput"] = new JObject { ["TaskId"] = Guid.NewGuid().ToString(), ["PlatformAccountId"] = "acc", ["PlatformId"] = 1 },
                ["PublishTaskDetails"] = new JObject { ["apid"] = apid, ["title"] = "a title", ["content"] = "some content" },
            };
        }

        public static string Id(JObject task)
        {
            return (string)task["TaskHeaderInput"]["TaskId"];
        }

        /// <summary>
        /// Today's log of this type under the program's Log folder, read while the logger may
        /// hold it open.
        /// </summary>
        public static string ReadLog(string directory, string logtype)
        {
            // The file name is the local date as yyyy-MM-dd, a dash and the log type, inside
            // Log/<directory>.
            var path = Path.Combine(PathHelp.ExcutePath, "Log", directory, DateTime.Now.ToString("yyyy-MM-dd") + "-" + logtype + ".txt");
            if (!File.Exists(path))
            {
                return "";
            }
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static async Task<bool> Eventually(Func<Task<bool>> condition)
        {
            // At most 100 checks 100 ms apart, so the limit is about ten seconds plus the time the
            // checks take.
            for (int i = 0; i < 100; i++)
            {
                if (await condition())
                {
                    return true;
                }
                await Task.Delay(100);
            }
            return false;
        }
    }

    /// <summary>
    /// Tests in one collection share this fixture and run one after another, so JobTests and
    /// RuleTests use one host and one port.
    /// </summary>
    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientHost>
    {
    }
}
