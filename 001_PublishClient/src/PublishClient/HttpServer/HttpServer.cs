/*
 * Runs a local HttpListener that serves both plain HTTP posts and WebSocket connections. start
 * binds the first usable URL and loops on GetContextAsync, handing WebSocket upgrades to
 * webSocketIn and other requests to RequestIn without awaiting them, so requests are served
 * concurrently. HTTP bodies are queued in DataCache by type, read back from it, run as JSON tasks
 * through DoTask, or raised through OnReciveMsg; WebSocket text is raised through OnSocketMsg.
 * Results given to PostTaskDone wait in the "webClient" queue until the one-second timer pushes
 * them to that client's socket. start must run first, and stop shuts the listener and aborts the
 * sockets.
 */
using Newtonsoft.Json.Linq;
using PublishClient.Common;
using PublishClient.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;

namespace PublishClient.HttpServer
{
    public class HttpServer
    {
        /// <summary>
        /// Reassigned after a failed bind and in stop; the accept loop re-reads this field on every
        /// pass, so a replacement ends that loop.
        /// </summary>
        private HttpListener listner;
        /// <summary>
        /// Queues keyed by name: the "webClient" key holds results waiting for the local desktop
        /// socket, other keys come from HTTP "type=..." posts and are read back one item per
        /// request.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<object>> DataCache;
        /// <summary>
        /// Holds at most one socket per name; a newer connection under the same name replaces the
        /// older one, and the older one is aborted.
        /// </summary>
        private ConcurrentDictionary<string, HttpListenerWebSocketContext> websocketClients;
        string clientName = "webClient";
        /// <summary>
        /// Socket the timer last sent on, refreshed from websocketClients only when it is missing
        /// or no longer open.
        /// </summary>
        WebSocket backWebSocketClient;
        System.Timers.Timer backResultTimer;
        List<string> urls;
        public bool isListing;
        /// <summary>
        /// Set while DoBackList runs, so a tick that fires during a slow send returns at once
        /// instead of draining the same queue a second time.
        /// </summary>
        bool backing;
        /// <summary>
        /// Allows one SendAsync at a time, since a WebSocket accepts only one outstanding send.
        /// </summary>
        SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        public EventHandler<Exception> OnError;
        public EventHandler<string> OnReciveMsg;
        public EventHandler<string> OnSocketMsg;
        public EventHandler<string> Started;

        /// <summary>
        /// URLs are only checked to begin with "http", so https URLs pass too; binding happens
        /// later in start, and the timer is wired here but not started until a bind succeeds.
        /// </summary>
        public HttpServer(List<string> listenUrls)
        {
            backResultTimer = new System.Timers.Timer();
            backResultTimer.Interval = 1000;
            backResultTimer.Elapsed += DoBackList;
            websocketClients = new ConcurrentDictionary<string, HttpListenerWebSocketContext>();
            DataCache = new ConcurrentDictionary<string, ConcurrentQueue<object>>();
            listner = new HttpListener();
            if (listenUrls == null || listenUrls.Count == 0)
            {
                throw new Exception("需要监听的地址+端口不能为空");
            }

            foreach (var url in listenUrls)
            {
                if (!url.StartsWith("http")) {
                    throw new Exception("非法url，请输入完整url");
                }
            }
            
            urls = listenUrls;
            if (urls == null || urls.Count == 0)
            {
                throw new Exception("需要监听的地址+端口不能为空");
            }
        }

        /// <summary>
        /// 启动
        /// </summary>
        public async void start()
        {
            if (listner.IsListening)
            { return; }
            if (urls.Count == 0) { return; }

            // URLs are tried in order and the first that starts wins; after a failure a fresh
            // listener is used, so the failed prefix is not carried into the next attempt. If none
            // binds, the accept loop is skipped and the method returns.
            foreach (var url in urls)
            {
                try
                {
                    listner.Prefixes.Add(url);
                    listner.Start();
                    await Task.Delay(100);
                    Started?.Invoke(listner,url.Split(':')[2].Split('/')[0]);
                    backResultTimer.Start();
                    break;
                }
                catch (Exception e)
                {
                    await Task.Delay(100);
                    listner = new HttpListener();
                }
            }

            isListing = listner.IsListening;
            while (listner.IsListening)
            {
                HttpListenerContext context = null;
                try
                {
                    // Handlers run without await, so a slow request or a long-lived socket never
                    // blocks the next accept. Once stop closes the listener this call throws, the
                    // error is reported, and the loop condition then reads the new idle listener
                    // and exits.
                    context = await listner.GetContextAsync().ConfigureAwait(false);
                    if (context.Request.IsWebSocketRequest)
                    {
                        var originStr = context?.Request.QueryString.Get("origin")??"";
                        var origin = context.Request.Headers.Get("Origin");
                        //只有本机的桌面程序:不带Origin的origin=client,或app:/
                        if (context.Request.IsLocal && (originStr== "client" && origin == null || (origin??"").StartsWith("app:/")))
                        {
                            webSocketIn(context, clientName);
                        }
                        else
                        {
                            // Sockets that fail the check are still accepted but kept under
                            // "otherClient", a name the result timer never sends to; their
                            // messages still raise OnSocketMsg.
                            webSocketIn(context, "otherClient");
                        }
                    }
                    else
                    {
                        RequestIn(context);
                    }
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(listner, ex);
                    continue;
                }
            }
            listner.Stop();
            isListing = false;
        }

        /// <summary>
        /// The clientName parameter hides the field of the same name; the receive loop started at
        /// the end runs unawaited until the socket leaves the Open state.
        /// </summary>
        private async Task webSocketIn(HttpListenerContext context, string clientName)
        {
            try
            {
                if (websocketClients.ContainsKey(clientName))
                {
                    var oldWs = websocketClients[clientName].WebSocket;

                    // The new socket is accepted and stored before the old one is aborted, so the
                    // dictionary entry never points at an aborted socket during the swap.
                    var newWs = await context.AcceptWebSocketAsync(null);
                    websocketClients[clientName] = newWs;

                    if (oldWs.State == WebSocketState.Open)
                    {
                        oldWs.Abort();
                    }
                }
                else
                {
                    var newWs = await context.AcceptWebSocketAsync(null);
                    websocketClients[clientName] = newWs;
                }
                GetingData(websocketClients[clientName]);
            }
            catch (Exception e)
            {
                OnError.Invoke(listner, e);
            }
        }

        /// <summary>
        /// Reads whole text messages in a loop and answers each with "Receive:" plus the character
        /// count of the decoded text. An exception is reported and the loop carries on while the
        /// socket stays open.
        /// </summary>
        private async Task GetingData(HttpListenerWebSocketContext socketContext)
        {
            WebSocket webSocket = socketContext?.WebSocket;
            while (webSocket?.State == WebSocketState.Open)
            {
                if (webSocket?.State == WebSocketState.Open)
                {
                    if (webSocket.State == WebSocketState.Aborted || webSocket.State == WebSocketState.Closed)
                    {
                        break;
                    }

                    try
                    {
                        List<byte> resultBytes = new List<byte>();
                        int waitTimes = 50;
                        WebSocketReceiveResult result;

                        //主要长度超过缓冲区，循环分段接收
                        do
                        {
                            // Each receive takes up to 2048 bytes. A short read lowers waitTimes,
                            // so a message ends at EndOfMessage or after 50 short reads. If every
                            // read fills the buffer, a 5000-byte message comes as 2048 + 2048 +
                            // 904, counting one short read.
                            byte[] buffer = new byte[2048];
                            ArraySegment<byte> msgRe = new ArraySegment<byte>(buffer);
                            result = await webSocket.ReceiveAsync(msgRe, CancellationToken.None).ConfigureAwait(false);

                            if (result.Count < buffer.Length)
                            {
                                waitTimes--;
                                var retn = msgRe.Slice(0, result.Count);
                                resultBytes.AddRange(retn);
                            }
                            else
                            {
                                resultBytes.AddRange(msgRe);
                            }
                        } while (!result.EndOfMessage && waitTimes > 0);

                        // Decoding waits until all pieces are joined, so a multi-byte UTF-8
                        // character split across two reads still decodes; blank messages are not
                        // raised but still get a reply.
                        string resultStr = Encoding.UTF8.GetString(resultBytes.ToArray()) ?? "";
                        if (!string.IsNullOrWhiteSpace(resultStr))
                        {
                            OnSocketMsg?.Invoke(listner, resultStr?.Trim());
                        }

                        await SendMessage("Receive:" + resultStr.Length, webSocket);
                    }
                    catch (Exception e)
                    {
                        OnError.Invoke(listner, e);
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when there is nothing to send, and false when the socket is not open or the
        /// send throws; DoBackList relies on false to put the item back.
        /// </summary>
        private async Task<bool> SendMessage(string data, WebSocket webSocket)
        {
            if (string.IsNullOrWhiteSpace(data) || webSocket?.State != WebSocketState.Open)
            { return string.IsNullOrWhiteSpace(data); }
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                var content = Encoding.UTF8.GetBytes(data);
                var buffer = new ArraySegment<byte>(content);
                await webSocket.SendAsync(
                    buffer, WebSocketMessageType.Text,
                    true, CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                OnError.Invoke(listner, e);
                return false;
            }
            finally
            {
                // Released in finally, so a failed send never leaves later sends waiting on the
                // semaphore.
                sending.Release();
            }
        }

        /// <summary>
        /// Only queues under "webClient"; delivery happens on a later timer tick, so true means
        /// queued, not sent. If another thread creates the queue between the check and TryAdd, the
        /// fallback enqueues into that queue so the result is kept.
        /// </summary>
        public async Task<bool> PostTaskDone(object result)
        {
            if (DataCache.ContainsKey(clientName))
            {
                DataCache[clientName].Enqueue(result);
            }
            else
            {
                ConcurrentQueue<object> bag = new ConcurrentQueue<object>();
                bag.Enqueue(result);
                if (!DataCache.TryAdd(clientName, bag))
                {
                    DataCache[clientName].Enqueue(result);
                }
            }
            return true;
        }

        /// <summary>
        /// Each tick drains the "webClient" queue to that socket in order and stops at the first
        /// failed send.
        /// </summary>
        private async void DoBackList(object sender, EventArgs e)
        {
            if (backing) return;
            try
            {
                backing = true;
                if (DataCache != null && DataCache.ContainsKey(clientName))
                {
                    var bagList = DataCache[clientName];
                    if (!(bagList?.Count > 0))//没数据,直接返回
                    {
                        return ;
                    }

                    //检查链接并发送数据
                    //为了发送实时,把数据读取放在了连接检查之上
                    if (backWebSocketClient == null || backWebSocketClient.State != WebSocketState.Open)
                    {
                        if (websocketClients.ContainsKey(clientName))
                        {
                            backWebSocketClient = websocketClients[clientName].WebSocket;
                        }
                    }
                    // With no open socket the items stay queued for a later tick.
                    if (backWebSocketClient?.State != WebSocketState.Open)
                    {
                        return ;
                    }

                    while (bagList?.Count > 0)
                    {
                        object result = null;
                        bagList.TryDequeue(out result);
                        if (result != null)
                        {
                            var backRe = await SendMessage(result.ToString(), backWebSocketClient).ConfigureAwait(false);
                            if (!backRe)
                            {//失败则重新放入,下次再发
                                // Requeued at the back, so this item now goes out behind any
                                // already waiting; the break leaves the rest for the next tick.
                                DataCache[clientName].Enqueue(result);
                                break;
                            }
                        }
                        result = null;
                    }
                }
                return ;
            }
            catch (Exception ex)
            {
                OnError.Invoke(listner, ex);
                return ;
            }
            finally
            {
                backing = false;
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public async void stop()
        {
            // The fresh HttpListener lets start bind again later. Aborting the sockets ends each
            // GetingData loop, while their entries stay in websocketClients until a new connection
            // replaces them.
            if (listner != null&& listner.IsListening)
            {
                try
                {
                    listner?.Stop();
                    listner?.Close();
                    listner = new HttpListener();
                    isListing = false;
                    backResultTimer.Stop();
                    foreach (var client in websocketClients.Values)
                    {
                        client.WebSocket.Abort();
                    }
                }
                catch (Exception e)
                {
                    OnError.Invoke(listner, e);
                }
            }
        }

        /// <summary>
        /// Expects a body like "type=name&amp;value=text": the first pair's value is the queue key
        /// and the second pair's value is URL-decoded, so "type=a&amp;v=b%20c" queues "b c" under
        /// "a". A body without both pairs throws, and RequestIn catches and reports that.
        /// </summary>
        private async Task CacheDataIn(string result)
        {
            var data = result.Split('&');
            var type = data[0].Split('=')[1];
            var value = HttpUtility.UrlDecode(data[1].Split('=')[1]);
            if (DataCache.ContainsKey(type))
            {
                DataCache[type].Enqueue(value);
            }
            else
            {
                ConcurrentQueue<object> bag = new ConcurrentQueue<object>();
                bag.Enqueue(value);
                // Up to three tries, 20 ms apart, cover a second request creating the same queue
                // between the check and TryAdd.
                for (int j = 0; j < 3; j++)
                {
                    if (DataCache.TryAdd(type, bag))
                    { break; }
                    if (DataCache.ContainsKey(type))
                    { DataCache[type].Enqueue(value); break; }
                    await Task.Delay(20);
                }
            }
        }
        /// <summary>
        /// The whole request text is the key. One item is returned, with three tries 20 ms apart so
        /// a value posted just after the query can still be picked up; an unknown key or an empty
        /// queue gives an empty string.
        /// </summary>
        private async Task<string> GetCacheData(string typeStr)
        {
            if (DataCache.ContainsKey(typeStr))
            {
                object result = null;
                for (int i = 0; i < 3; i++)
                {
                    if (DataCache[typeStr].TryDequeue(out result))
                    {
                        break;
                    }
                    else
                    {
                        await Task.Delay(20);
                    }
                }
                return result?.ToString() ?? "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// //http请求接收
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task RequestIn(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                //程序不带Origin;网页只允许app:/
                var origin = request.Headers.Get("Origin") ?? "";
                // Requests with no Origin header pass; browser requests pass only from an "app:/"
                // origin and otherwise get 403 with no body. The accepted origin is echoed in
                // Access-Control-Allow-Origin.
                if (origin != "" && !origin.StartsWith("app:/"))
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    return;
                }
                int byteLen = 0;
                List<byte> receivedBytes = new List<byte>();
                long contLen = request.ContentLength64;
                byte[] readBuffer = new byte[8192];
                if (contLen < 0)//chunked,读到结束
                {
                    var body = new MemoryStream();
                    await request.InputStream.CopyToAsync(body);
                    receivedBytes.AddRange(body.ToArray());
                    // ContentLength64 is -1 when no length is sent; after the whole stream is
                    // copied, contLen becomes the byte count, so the read loop below is skipped.
                    contLen = receivedBytes.Count;
                }

                // Reads at most the declared length in 8192-byte slices; up to 10 empty reads, 10
                // ms apart, are tolerated, and a body still short after that answers "TimeOut".
                int times = 10;
                while (receivedBytes.Count < contLen && times > 0)
                {
                    int toRead = (int)Math.Min(readBuffer.Length, contLen - receivedBytes.Count);
                    byteLen = await request.InputStream.ReadAsync(readBuffer, 0, toRead);
                    if (byteLen > 0)
                    {
                        receivedBytes.AddRange(new ArraySegment<byte>(readBuffer, 0, byteLen));
                    }
                    else
                    {
                        times -= 1;
                        await Task.Delay(10);
                    }
                }

                string result = Encoding.UTF8.GetString(receivedBytes.ToArray()).Trim();

                // Default reply for accepted bodies, e.g. "ok:250/250" for a full 250-byte body;
                // the cache-write branch keeps it.
                string responseString = "ok:" + receivedBytes.Count + "/" + contLen;

                // Branches are checked in order: bodies starting with "type" are cached before the
                // length test, so a lookup key cannot start with "type", and any other body of at
                // most 100 characters, including an empty one, is treated as a cache lookup.
                if (receivedBytes.Count != contLen)
                {
                    responseString = "TimeOut";
                }
                else if (ServiceCenter.PubService==null)
                {
                    // Until ServiceCenter.PubService is set every request answers "wait", but
                    // bodies over 100 characters are still raised through OnReciveMsg.
                    responseString = "wait";
                    if (!string.IsNullOrWhiteSpace(result) && result.Length > 100)
                    {
                        OnReciveMsg?.Invoke(listner, result);
                    }
                }
                else if (result?.StartsWith("type") == true)//缓存
                {
                    await CacheDataIn(result).ConfigureAwait(false);
                }
                else if (result?.Length <= 100) //副主机询问等获取
                {
                    responseString = await GetCacheData(result).ConfigureAwait(false);
                }
                else if (!string.IsNullOrWhiteSpace(result) && result.Length > 100)
                {
                    if (result.StartsWith("{"))
                    {
                        // DoTask writes and closes its own response, hence the early return.
                        await DoTask(context, result).ConfigureAwait(false);
                        return;
                    }
                    else //做旧的格式化字符串任务
                    {
                        OnReciveMsg?.Invoke(listner, result);
                    }
                }
                else
                {
                    responseString = "too short";
                }

                //返回收到的消息
                HttpListenerResponse response = context.Response;
                //只由using关闭一次,再关会关掉同一连接上下一个请求的响应
                using (response)
                {
                    response.AppendHeader("Access-Control-Allow-Origin", origin);
                    response.AppendHeader("Charset", "utf-8");
                    JObject jo = new JObject();
                    // Plain replies are wrapped as {"Msg": ...}; a reply already starting with
                    // '{', such as a JSON item read from the cache, is sent unchanged.
                    if (!responseString.StartsWith("{"))
                    {
                        jo["Msg"] = responseString;
                    }
                    else
                    {
                        jo = null;
                    }
                    byte[] buffer = Encoding.UTF8.GetBytes(jo != null ? jo.ToString() : responseString);
                    // HttpListener needs ContentLength64 set before the first write to the output
                    // stream.
                    response.ContentLength64 = buffer.Length;
                    response.ContentEncoding = Encoding.UTF8;
                    System.IO.Stream output = response.OutputStream;
                    await output.WriteAsync(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                // Closing here ends the request without a body, so the caller sees a dropped
                // connection instead of an error reply.
                context?.Response?.Close();
                OnError?.Invoke(listner, ex);
                return ;
            }
        }

        /// <summary>
        /// 从服务端直接启动任务
        /// </summary>
        /// <param name="context"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private async Task DoTask(HttpListenerContext context, string msg)
        {
            JObject jo = new JObject();
            string resultStr = "ok";
            try
            {
                // The string returned by ServiceCenter.DoTaskNow is wrapped the same way as
                // RequestIn's replies; invalid JSON throws in JObject.Parse and ends in the catch
                // below.
                resultStr = await ServiceCenter.DoTaskNow(JObject.Parse(msg)).ConfigureAwait(false);

                //返回收到的消息
                HttpListenerResponse response = context.Response;
                //只由using关闭一次,再关会关掉同一连接上下一个请求的响应
                using (response)
                {
                    response.AppendHeader("Access-Control-Allow-Origin", context.Request.Headers.Get("Origin") ?? "");
                    response.AppendHeader("Charset", "utf-8");
                    if (!resultStr.StartsWith("{"))
                    {
                        jo["Msg"] = resultStr;
                    }
                    else
                    {
                        jo = null;
                    }
                    byte[] buffer = Encoding.UTF8.GetBytes(jo != null ? jo.ToString() : resultStr);
                    response.ContentLength64 = buffer.Length;
                    response.ContentEncoding = Encoding.UTF8;
                    System.IO.Stream output = response.OutputStream;
                    await output.WriteAsync(buffer, 0, buffer.Length);
                }


            }
            catch (Exception ex)
            {
                context?.Response?.Close();
                OnError?.Invoke(listner, ex);
                return ;
            }
        }
    }
}
