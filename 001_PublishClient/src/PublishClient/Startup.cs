using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PublishClient.Service;
using PubLishClient.AspNetServer;
using System;
using System.Threading.Tasks;

namespace PubLishClient
{
    public class Startup
    {

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {            
        }


        /// <summary>
        /// Static so that the server instance outlives the Startup object and is shared with
        /// ServiceCenter.
        /// </summary>
        public static HttpAndSocketProcess httpServer = null;


        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            // Keep-alive pings go out every 120 seconds; the receive buffer is 4 KB.
            var webSocketOptions = new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(120),
                ReceiveBufferSize = 4 * 1024
            };
            // Must be registered before the middleware below, or IsWebSocketRequest is always
            // false.
            app.UseWebSockets(webSocketOptions);


            if (httpServer == null)
            {
                httpServer = new HttpAndSocketProcess();
            }
            ServiceCenter.httpServer = httpServer;
            ServiceCenter.startLocalServer();


            app.Use(async (context, next) =>
            {
                // A case-sensitive prefix match, so "/api/localtask" and anything under it is
                // handled here.
                if (context.Request.Path.ToString().StartsWith("/api/localtask"))
                {
                    if (context.WebSockets.IsWebSocketRequest)
                    {
                        var webSocket = await context.WebSockets.AcceptWebSocketAsync();
                        // Awaited for the whole life of the socket; the request ends when
                        // processing returns.
                        await httpServer.ProcessWebSocketRequst(context, webSocket).ConfigureAwait(false);
                    }
                    else
                    {
                        await httpServer.ProcessWebRequest(context).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Any other path falls through; with no later middleware this gives 404.
                    await next();
                }
            });

        }


        private async Task Echo(HttpContext context, System.Net.WebSockets.WebSocket webSocket)
        {
        }

    }
}
