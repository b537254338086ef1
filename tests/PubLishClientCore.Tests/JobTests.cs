/*
 * End-to-end checks against the shared client host and the older HttpServer. They cover key-value
 * messages ("type=key&data=value" stores a value, a bare key reads it once) and the origins
 * allowed to use them. They also cover tasks posted to run at once with their stored states, task
 * lists, the desktop app's WebSocket pushes and the firewall rules that are added once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PublishClient;
using PublishClient.Common;
using WindowsFirewallHelper;
using Xunit;
using static PubLishClientCore.Tests.ClientHost;

namespace PubLishClientCore.Tests
{
    [Collection("client")]
    public class JobTests
    {
        [Fact]
        public async Task CachedValueIsServedOnceByItsKey()
        {
            // 13 is the character length of the posted body "type=k&data=v", and the reply gives
            // it twice.
            Assert.Equal("ok:13/13", await Msg("type=k&data=v"));
            // A page of another origin neither takes the value nor reads it; the app's own page reads.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostFrom("http://localhost:3000", "k")).StatusCode);
            // The refused attempt did not consume the value, because the first bare-key read still
            // returns it.
            Assert.Equal("v", await Msg("k"));
            Assert.Equal("", await Msg("k"));
            Assert.Equal("app:/desktop", (await PostFrom("app:/desktop", "k")).Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public async Task UnknownTaskStateIsMinusOne()
        {
            Assert.Equal("-1", await State(Guid.NewGuid().ToString()));
        }

        [Fact]
        public async Task TaskRunsAtOnceAndItsStateIsStored()
        {
            var task = NewTask("1");
            var answer = JObject.Parse(await Post(task.ToString()));
            Assert.Equal(Id(task), (string)answer["taskId"]);
            // 2 is the success state that DoTaskNow returns after publishing, and the store holds
            // the same value.
            Assert.Equal(2, (int)answer["state"]);
            Assert.Equal("2", await State(Id(task)));

            var unknown = NewTask("999");
            // apid 999 maps to no platform, so the reply carries a tError ending in the apid and
            // the task is never stored.
            Assert.Equal("不支持的平台:999", (string)JObject.Parse(await Post(unknown.ToString()))["tError"]);
            Assert.Equal("-1", await State(Id(unknown)));
        }

        [Fact]
        public async Task TaskListsAreStoredAsReceived()
        {
            var tasks = new[] { NewTask("1"), NewTask("2"), NewTask("3") };
            // Two tasks are sent as a plain JSON array and the third as Base64 of UTF-8 JSON; each
            // message is answered with "ok:".
            Assert.StartsWith("ok:", await Msg(new JArray(tasks[0], tasks[1]).ToString()));
            Assert.StartsWith("ok:", await Msg(Convert.ToBase64String(Encoding.UTF8.GetBytes(new JArray(tasks[2]).ToString()))));

            foreach (var task in tasks)
            {
                // Listed tasks are stored with state 0 and are not run, and both this check and
                // the log check are polled.
                Assert.True(await Eventually(async () => await State(Id(task)) == "0"));
                Assert.True(await Eventually(() => Task.FromResult(ReadLog("PublishClient", "GetTaskList").Contains("Pub:" + Id(task)))));
            }
        }

        [Fact]
        public async Task DesktopAppSocketGetsResultsAndCachedValues()
        {
            foreach (var origin in new[] { null, "app://desktop" })
            {
                using (var ws = new ClientWebSocket())
                {
                    if (origin != null)
                    {
                        ws.Options.SetRequestHeader("Origin", origin);
                    }
                    await ws.ConnectAsync(new Uri("ws://127.0.0.1:8300/api/localtask" + (origin == null ? "?origin=client" : "")), CancellationToken.None);

                    await ws.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
                    // 5 is the byte length of "hello". The reply proves the server holds this
                    // socket before anything is pushed to it.
                    await ReceiveUntil(ws, "Receive:5");

                    Assert.StartsWith("ok:", await Msg("type=socketKey&data=pushed" + origin));
                    await ReceiveUntil(ws, "pushed" + origin);

                    var answer = await Post(NewTask("19").ToString());
                    await ReceiveUntil(ws, answer);
                }
            }

            // A web page's socket is not the app's, whatever its query says.
            using (var page = await PageSocket("ws://127.0.0.1:8300/api/localtask?origin=client"))
            {
                Assert.StartsWith("ok:", await Msg("type=pageKey&data=forTheApp"));
                // No push reaches the page within 3 s. The timeout cancels the receive, and
                // ThrowsAnyAsync accepts any OperationCanceledException type.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ReceiveUntil(page, "forTheApp", 3000));
            }
        }

        private static async Task<ClientWebSocket> PageSocket(string url)
        {
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Origin", "http://localhost:3000");
            await ws.ConnectAsync(new Uri(url), CancellationToken.None);
            await ws.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
            await ReceiveUntil(ws, "Receive:5");
            return ws;
        }

        /// <summary>
        /// Decodes each single read on its own, so the expected text must arrive in one read of at
        /// most 8192 bytes. After wait milliseconds the receive is cancelled and its exception ends
        /// the loop.
        /// </summary>
        private static async Task ReceiveUntil(WebSocket ws, string expected, int wait = 10000)
        {
            var buffer = new byte[8192];
            using (var timeout = new CancellationTokenSource(wait))
            {
                while (true)
                {
                    var result = await ws.ReceiveAsync(buffer, timeout.Token);
                    if (Encoding.UTF8.GetString(buffer, 0, result.Count) == expected)
                    {
                        return;
                    }
                }
            }
        }

        [Fact]
        public void FirewallGainsTheClientRulesOnce()
        {
            var port = ushort.Parse(ConfigHelper.listenPort);
            // Both calls report success, and the single matches below show that the second call
            // added no duplicate rules.
            Assert.True(FirewallHelper.AddGarririaFirewall(port));
            Assert.True(FirewallHelper.AddGarririaFirewall(port));

            var rules = FirewallManager.Instance.Rules;
            Assert.Single(rules, m => m.Name == "IxlaviaA" && m.Direction == FirewallDirection.Inbound);
            Assert.Single(rules, m => m.Name == "IxlaviaA" && m.Direction == FirewallDirection.Outbound);
            var portRule = Assert.Single(rules, m => m.Name == "IxlaviaP" && m.Direction == FirewallDirection.Inbound);

            // A disabled rule of the name does not count: an enabled one is added beside it.
            portRule.IsEnable = false;
            FirewallHelper.AddGarririaFirewall(port);
            Assert.Equal(2, rules.Count(m => m.Name == "IxlaviaP"));
            Assert.Single(rules, m => m.Name == "IxlaviaP" && m.IsEnable);
        }

        [Fact]
        public async Task OlderHttpServerServesTheSameProtocol()
        {
            // This prefix makes the constructor throw, and Assert.Throws requires exactly
            // System.Exception rather than a subclass.
            Assert.Throws<Exception>(() => new PublishClient.HttpServer.HttpServer(new List<string> { "127.0.0.1:1/" }));

            // Binding port 0 lets the OS pick a free port, and the listener is stopped so that the
            // server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            var server = new PublishClient.HttpServer.HttpServer(new List<string> { url });
            server.start();
            try
            {
                Assert.True(await Eventually(() => Task.FromResult(server.isListing)));
                // 25 is the length of "type=oldKey&data=oldValue", in the same reply form the main
                // host uses.
                Assert.Equal("ok:25/25", await Msg("type=oldKey&data=oldValue", url));
                Assert.Equal(HttpStatusCode.Forbidden, (await PostFrom("http://localhost:3000", "oldKey", url)).StatusCode);
                Assert.Equal("oldValue", await Msg("oldKey", url));

                using (var page = await PageSocket(url.Replace("http", "ws") + "?origin=client"))
                {
                    await server.PostTaskDone("forTheApp");
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ReceiveUntil(page, "forTheApp", 3000));
                }

                var task = NewTask("5");
                Assert.Equal(2, (int)JObject.Parse(await Post(task.ToString(), url))["state"]);
                // The task ran through the older server, yet its state is read from the main host,
                // because both use the same store.
                Assert.Equal("2", await State(Id(task)));
            }
            finally
            {
                server.stop();
            }
        }
    }
}
