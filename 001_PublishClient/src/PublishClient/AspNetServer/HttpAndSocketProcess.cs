/*
 * Serves the desktop app's local HTTP and WebSocket traffic and pushes queued results back to it.
 * HTTP bodies pass through RequestIn, which routes by query and content: a taskId query reads task
 * state, and a "type=...&..." body is queued under its type and for the web client. A short body
 * reads one queued value back, and a long JSON body runs as a task through DoTask.
 * ProcessWebSocketRequst files each WebSocket connection under one of two slot keys. After start,
 * a one-second timer runs DoBackList, which drains the web client queue (fed by PostTaskDone and
 * CacheDataIn) onto the socket in the clientName slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using PublishClient.Common;
using PublishClient.Service;
using PubLishClientCore.SqlLite;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace PubLishClient.AspNetServer
{
    public class HttpAndSocketProcess
    {
        /// <summary>
        /// Set to true by start once the delivery timer is running.
        /// </summary>
        public bool isListing = false;
        
        /// <summary>
        /// Queues keyed by a type name from CacheDataIn or by clientName. The clientName queue
        /// holds outgoing results that DoBackList sends; the others hold values that GetCacheData
        /// hands out one per request.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<object>> DataCache;
        /// <summary>
        /// Sockets by slot; the shown callers use only the clientName and otherName keys, so at
        /// most two sockets are held and a newer connection displaces an older one.
        /// </summary>
        private ConcurrentDictionary<string, WebSocket> websocketClients;
        /// <summary>
        /// Socket picked by DoBackList; it is kept between ticks, so it is reused when the
        /// clientName slot is empty.
        /// </summary>
        private WebSocket backWebSocketClient;
        /// <summary>
        /// Fires DoBackList every 1000 ms once start has run; Elapsed runs on pool threads, so
        /// ticks can overlap.
        /// </summary>
        private System.Timers.Timer backResultTimer;
        /// <summary>
        /// Slot and queue key for the app's own connection; queued results are sent only to the
        /// socket in this slot.
        /// </summary>
        private string clientName = "webClient";
        /// <summary>
        /// Slot for every other connection, including any non-loopback one; it gets receive
        /// acknowledgements but never queued results.
        /// </summary>
        private string otherName = "otherClient";

        private List<string> urls;
        /// <summary>
        /// Receives each caught exception; the sender is the slot name in webSocketIn and null
        /// elsewhere.
        /// </summary>
        public EventHandler<Exception> OnError;
        /// <summary>
        /// Gets request bodies over 100 characters that are not routed to DoTask, including all
        /// such bodies while PubService is null.
        /// </summary>
        public EventHandler<string> OnReciveMsg;
        /// <summary>
        /// Gets the trimmed text of each nonblank WebSocket message.
        /// </summary>
        public EventHandler<string> OnSocketMsg;
        /// <summary>
        /// Raised by start with the port number as text.
        /// </summary>
        public EventHandler<string> Started;

        /// <summary>
        /// Set while DoBackList drains the queue so an overlapping tick returns at once instead of
        /// sending from the same queue concurrently.
        /// </summary>
        private bool backing;
        /// <summary>
        /// Allows one SendAsync at a time across all sockets, because a WebSocket accepts only one
        /// outstanding send and the timer and receive loops can send concurrently.
        /// </summary>
        private System.Threading.SemaphoreSlim sending = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Builds the timer without starting it, plus the two empty maps; nothing is delivered
        /// until start is called.
        /// </summary>
        public HttpAndSocketProcess()
        {
            backResultTimer = new System.Timers.Timer()
            {
                Interval = 1000,
            };
            backResultTimer.Elapsed += new ElapsedEventHandler(DoBackList);


            websocketClients = new ConcurrentDictionary<string, WebSocket>();
            DataCache = new ConcurrentDictionary<string, ConcurrentQueue<object>>();
        }

        /// <summary>
        /// Only reports the port through Started and starts the delivery timer; it opens no
        /// listener itself.
        /// </summary>
        public async void start(int port = 21010)
        {
            Started?.Invoke(null, port.ToString());
            backResultTimer.Start();
            isListing = true;
        }

        /// <summary>
        /// Stores a socket under a slot name. If the slot is taken and otherName exists, the socket
        /// previously in the slot moves to otherName, and the socket it replaces there is aborted
        /// if open; the new socket then takes the slot. Example: a second app connection moves the
        /// first app socket to otherName and aborts the old other socket. When the name is
        /// otherName itself, the existing other socket is aborted and replaced. If the slot is
        /// taken but otherName is absent, the old socket is only dropped from the map.
        /// </summary>
        private async void webSocketIn(WebSocket webSocket, string clientName)
        {
            try
            {
                if (websocketClients == null)
                {
                    websocketClients = new ConcurrentDictionary<string, WebSocket>();
                }

                if (websocketClients.ContainsKey(clientName))
                {
                    if (websocketClients.ContainsKey(otherName))
                    {
                        var otherClient = websocketClients[otherName];
                        websocketClients[otherName] = websocketClients[clientName];
                        if (otherClient.State == WebSocketState.Open)
                            otherClient.Abort();
                    }

                    websocketClients[clientName] = webSocket;
                }
                else
                {
                    // Retries every 20 ms until the add succeeds or a concurrent call has added
                    // the key, in which case this socket is not stored.
                    while (!websocketClients.TryAdd(clientName, webSocket) && !websocketClients.ContainsKey(clientName))
                    {
                        await Task.Delay(20);
                    }
                }
            }
            catch (Exception e)
            {
                OnError.Invoke(clientName, e);
            }
        }

       
        /// <summary>
        /// Receive loop for an HttpListener socket: while it is open, each message is rebuilt from
        /// 2048-byte reads, passed to OnSocketMsg and acknowledged with its length.
        /// </summary>
        private async Task GetingData(HttpListenerWebSocketContext socketContext)
        {
            var webSocket = socketContext?.WebSocket;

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
                        // Caps short reads per message at 50; full-buffer reads do not count, so a
                        // message arriving in more than 50 short pieces is split into several
                        // messages.
                        int waitTimes = 50;
                       
                        while (true)
                        {
                            var buffer = new byte[2048];
                            ArraySegment<byte> msgRe = new ArraySegment<byte>(buffer);

                            WebSocketReceiveResult re =
                                await webSocket.ReceiveAsync(msgRe,System.Threading.CancellationToken.None).ConfigureAwait(false);
                            // A short read keeps only its filled bytes; a full read keeps the
                            // whole 2048-byte buffer.
                            if (re.Count < buffer.Length)
                            {
                                waitTimes--;
                                var left = msgRe.Slice(0, re.Count);
                                resultBytes.AddRange(left);
                            }
                            else
                            {
                                resultBytes.AddRange(msgRe);
                            }

                            if (re.EndOfMessage || waitTimes <= 0)
                                break;
                        }

                        string buf = Encoding.UTF8.GetString(resultBytes.ToArray()) ?? "";
                        if (!string.IsNullOrWhiteSpace(buf))
                        {
                            OnSocketMsg?.Invoke(null, buf?.Trim());
                        }

                        // Acknowledges with the character count of the decoded text, not the byte
                        // count: "héllo" is 6 bytes but sends "Receive:5".
                        SendMessage("Receive:"+buf.Length, webSocket);
                    }
                    catch (Exception e)
                    {
                        OnError.Invoke(null, e);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sends data as one text frame under the sending lock. Blank data returns true without
        /// sending, and a socket that is not open returns false. A failed send reports OnError and
        /// returns false, and DoBackList requeues a result on false.
        /// </summary>
        private async Task<bool> SendMessage(string data, WebSocket webSocket)
        {
            if (string.IsNullOrWhiteSpace(data) || webSocket?.State != WebSocketState.Open)
            {
                return string.IsNullOrWhiteSpace(data);
            }

            bool handled = false;
            // Acquired before the try so the Release in finally runs only after a successful wait.
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {

                byte[] byteArr = Encoding.UTF8.GetBytes(data);
                var msg = new ArraySegment<byte>(byteArr);
                  
                await webSocket.SendAsync(msg, WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).ConfigureAwait(false);
                handled = true;
            }
            catch (Exception e)
            {
                OnError.Invoke(null, e);
                return false;
            }
            finally
            {
                sending.Release();
            }

            return handled;
        }

        /// <summary>
        /// Queues a result for the app socket, creating the clientName queue on first use. If
        /// TryAdd loses a race, the loop runs again and enqueues into the queue the other caller
        /// added, so the result is stored once. Returns true in every case; delivery happens on a
        /// later timer tick.
        /// </summary>
        public async Task<bool> PostTaskDone(object result)
        {
            bool handled = false;
            while (!handled)
            {
                if (DataCache.ContainsKey(clientName))
                {
                    DataCache[clientName].Enqueue(result);
                    handled = true;
                }
                else
                {
                    var queue = new ConcurrentQueue<object>();
                    queue.Enqueue(result);
                    handled = DataCache.TryAdd(clientName, queue);
                }
            }


            return true;
        }

        /// <summary>
        /// Timer handler that drains the clientName queue onto the app socket. Each dequeued result
        /// is sent as text, and a failed send puts it back at the tail, so a queue [A, B] where A
        /// fails becomes [B, A]. Every return inside the try still passes through finally, which
        /// clears backing.
        /// </summary>
        private async void DoBackList(object sender, EventArgs e)
        {
            if (!backing)
            {
                try
                {
                    backing = true;
                    if (DataCache != null)
                    {
                        if (DataCache.ContainsKey(clientName))
                        {
                            var bagList = DataCache[clientName];
                            // An empty queue means there is nothing to do this tick.
                            if (!(bagList?.Count > 0))
                                return;

                            if (websocketClients.ContainsKey(clientName))
                            {
                                backWebSocketClient = websocketClients[clientName];
                            }

                            // With no open app socket, results stay queued until a later tick
                            // finds one.
                            if (backWebSocketClient?.State != WebSocketState.Open)
                                return;

                            while (bagList?.Count > 0)
                            {
                                // Checked for each item because the socket can close mid-drain;
                                // the remaining items stay for a later tick.
                                if (backWebSocketClient.State != WebSocketState.Open)
                                {
                                    LogHelp.WriteLog(ServiceCenter.LogPath,"netWork", "connection close:" + backWebSocketClient?.State);
                                    return;
                                }

                                object result = null;
                                // TryDequeue can come up empty if another reader took the last
                                // item; result then stays null and nothing is sent.
                                bagList.TryDequeue(out result);

                                //try sent
                                if (result != null)
                                {
                                    if (!await SendMessage(result.ToString(), backWebSocketClient).ConfigureAwait(false))
                                    {
                                        DataCache[clientName].Enqueue(result);
                                    }
                                }

                                result = null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnError.Invoke(null, ex);
                }
                finally
                {
                    backing = false;
                }
            }
        }
        public async void stop()
        {
          
        }

        /// <summary>
        /// Parses a body of the form type=KEY&amp;NAME=VALUE: the text after the first '=' of the
        /// first part is the queue key, and the text after the first '=' of the second part,
        /// URL-decoded, is the value. Example: type=cookie&amp;data=a%3Db queues "a=b" under
        /// "cookie". The value must be URL-encoded, since a raw '=' cuts it short. A body missing
        /// '&amp;' or '=' throws, which RequestIn reports without writing a response.
        /// </summary>
        private async Task CacheDataIn(string result)
        {
            var data = result.Split('&');
            var type = data[0].Split('=')[1];
            var value = HttpUtility.UrlDecode(data[1].Split('=')[1]);

            ConcurrentQueue<object> bag;
            if (DataCache.ContainsKey(type))
            {
                DataCache[type].Enqueue(value);
            }
            else
            {
                bag = new ConcurrentQueue<object>();

                // Waits while neither this add nor a concurrent one has created the queue, then
                // enqueues into whichever queue is stored.
                while (!DataCache.TryAdd(type, bag) && !DataCache.ContainsKey(type))
                {
                    await Task.Delay(100);
                }

                DataCache[type].Enqueue(value);
            }
            // The value is also queued for the app socket; a key equal to clientName queues it
            // there twice.
            if (DataCache.ContainsKey(clientName))
            {
                DataCache[clientName].Enqueue(value);
            }
            else
            {
                bag = new ConcurrentQueue<object>();

                while (!DataCache.TryAdd(clientName, bag) && !DataCache.ContainsKey(clientName))
                {
                    await Task.Delay(100);
                }

                DataCache[clientName].Enqueue(value);
            }
        }

        /// <summary>
        /// Takes one value from the queue named typeStr, retrying up to three times 20 ms apart,
        /// about 60 ms at most. Returns "" when the key is unknown or the queue stays empty; each
        /// value goes to one caller only.
        /// </summary>
        private async Task<string> GetCacheData(string typeStr)
        {
            object result = null;
            if (DataCache.ContainsKey(typeStr))
            {
                int i = 3;
                while (i > 0 && result == null)
                {
                    if (DataCache[typeStr].TryDequeue(out result))
                        break;
                    i--;
                    await Task.Delay(20);
                }

                return result?.ToString() ?? "";
            }
             
            return "";
        }

        /// <summary>
        /// Looks up a task's state through the SQLite service; any exception is reported and
        /// answered with "-1", the NotExistOrError value.
        /// </summary>
        private async Task<string> GetTaskState(string taskid)
        {
            try
            {
                var state = await ServiceCenter.sqlLiteInstance.GetTaskState(taskid);
                return state.ToString();
            }
            catch (Exception e)
            {
                OnError?.Invoke(null, e);
                return ((int)TaskState.NotExistOrError).ToString();
            }
        }

        /// <summary>
        /// Handles one HTTP request: it rejects foreign origins, reads the whole body, picks a
        /// reply by query and body, and writes that reply as JSON.
        /// </summary>
        private async Task RequestIn(Microsoft.AspNetCore.Http.HttpContext context)
        {
            try
            {
                var request = context.Request;
                // A program sends no Origin; of web pages only the app's own (app:/) may use the server.
                var origin = request.Headers["Origin"].ToString();
                if (origin != "" && !origin.StartsWith("app:/"))
                {
                    // Forbidden requests end here with no body and no CORS header.
                    context.Response.StatusCode = 403;
                    return;
                }

                int byteLen = 0;
                List<byte> receivedBytes = new List<byte>();
                // Without Content-Length, the body is copied in full here, so contLen equals the
                // bytes read and the loop below does not run.
                if (request.ContentLength == null)
                {
                    var body = new System.IO.MemoryStream();
                    await request.Body.CopyToAsync(body);
                    receivedBytes.AddRange(body.ToArray());
                }
                var contLen = request.ContentLength ?? receivedBytes.Count;
                byte[] readBuffer = new byte[contLen];
                int len = 0;
                int waitTimes = 50;
                // Reads for at most 50 rounds, and a round that returns fewer bytes than asked
                // waits 100 ms. Example: with contLen 5000 and a first read of 3000, the buffer
                // shrinks to 2000 and a second read of 2000 completes the body. A stream that
                // keeps returning 0 leaves the buffer size unchanged, so the loop gives up after
                // about 5 seconds.
                while (waitTimes > 0 && contLen > receivedBytes.Count)
                {
                    byteLen = await request.Body.ReadAsync(readBuffer, 0, readBuffer.Length);
                    waitTimes--;
                    len += byteLen;
                    if (byteLen != readBuffer.Length)
                    {
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(readBuffer))
                        {
                            var readValue = new byte[byteLen];
                            await ms.ReadAsync(readValue, 0, readValue.Length);
                            receivedBytes.AddRange(readValue);
                            // The next read asks only for the bytes still missing, so a read that
                            // fills the buffer means the body is complete.
                            readBuffer = new byte[contLen - len];
                            await Task.Delay(100);
                        }
                    }
                    else
                    {
                        receivedBytes.AddRange(readBuffer);
                    }

                    if (receivedBytes.Count == contLen)
                        break;
                }

                var strRet = Encoding.UTF8.GetString(receivedBytes?.Count > 0 ? receivedBytes.ToArray() : readBuffer)
                    .Trim();
                // The default reply reports received and expected byte counts, for example
                // ok:5000/5000.
                var responseString = "ok:" + receivedBytes.Count + "/" + contLen;
                // An incomplete body is answered with TimeOut and is not routed.
                if (contLen > 0 && receivedBytes.Count != contLen)
                {
                    OnError.Invoke(null,
                        new Exception("reciveError:" + receivedBytes.Count + "/" + contLen));
                    responseString = "TimeOut";
                }
                else if (ServiceCenter.PubService == null)
                {
                    responseString = "wait";
                    if (!string.IsNullOrWhiteSpace(strRet) && strRet.Length > 100)
                    {
                        OnReciveMsg?.Invoke(null, strRet);
                    }

                }
                else
                {
                   

                    // A taskId query takes precedence over any body.
                    if (request?.Query?.ContainsKey("taskId") == true)
                    {
                        //Get TaskState
                        responseString = await GetTaskState(request.Query["taskId"]);
                    }
                    else
                    {
                        // Cache writes keep the default ok reply.
                        if (strRet.StartsWith("type"))
                        {
                            await CacheDataIn(strRet).ConfigureAwait(false);
                        }
                        else
                        {
                            // Bodies of up to 100 characters, including empty ones, are used as a
                            // queue key.
                            if (strRet.Length <= 100)
                            {
                                responseString = await GetCacheData(strRet).ConfigureAwait(false);
                            }
                            else if (!string.IsNullOrWhiteSpace(strRet) && strRet.Length > 100)
                            {
                                // DoTask writes its own response, so this method returns without
                                // writing one.
                                if (strRet.StartsWith("{"))
                                {
                                    await DoTask(context, strRet).ConfigureAwait(false);
                                    return;
                                }

                                // Other long bodies are only raised, and the reply stays ok.
                                OnReciveMsg?.Invoke(null, strRet);
                            }
                            else
                            {
                                responseString = "too short";
                              
                            }
                        }

                       
                    }
                }

                #region response

                HttpResponse response = context.Response;
                // Echoes the request Origin, which after the check above is either empty or starts
                // with app:/.
                response.Headers.Add("Access-Control-Allow-Origin", context.Request.Headers["Origin"]);
                response.Headers.Add("Charset", "utf-8");
                JObject jo = new JObject();
                // Plain replies are wrapped as {"Msg": ...}, so wait becomes {"Msg":"wait"}; a
                // reply already starting with { is sent unchanged.
                if (!responseString.StartsWith("{"))
                {
                    jo["Msg"] = responseString;
                }
                else
                {
                    //always json string
                    jo = null;
                }

                var responseBytes = System.Text.Encoding.UTF8.GetBytes(jo != null? jo.ToString():  responseString);
                // The length is set before writing, so the body is sent with a fixed
                // Content-Length.
                response.ContentLength = responseBytes.Length;
                var output = response.Body;
                await output.WriteAsync(responseBytes, 0, responseBytes.Length);
                await output.FlushAsync();

                output.Close();

                #endregion
            }
            catch (Exception e)
            {
                OnError?.Invoke(null, e);
            }
        }

        /// <summary>
        /// Parses the body as JSON, runs it through ServiceCenter.DoTaskNow and writes the result
        /// with the same Msg wrapping as RequestIn. A parse or task failure is reported, and no
        /// body is written.
        /// </summary>
        private async Task DoTask(Microsoft.AspNetCore.Http.HttpContext context, string msg)
        {
            JObject jo = new JObject();
            string resultStr = "ok";

            try
            {
                resultStr = await ServiceCenter.DoTaskNow(JObject.Parse(msg)).ConfigureAwait(false);
                #region responds

                HttpResponse response = context.Response;
                response.Headers.Add("Access-Control-Allow-Origin", context.Request.Headers["Origin"]);
                response.Headers.Add("Charset", "utf-8");

                if (!resultStr.StartsWith("{"))
                {
                    jo["Msg"] = resultStr;
                }
                else
                {
                    //always json string
                    jo = null;
                }

                var responseBytes = System.Text.Encoding.UTF8.GetBytes(jo != null? jo.ToString(): resultStr);
                response.ContentLength = responseBytes.Length;
                var output = response.Body;
                await output.WriteAsync(responseBytes, 0, responseBytes.Length);
                await output.FlushAsync();

                output.Close();

                #endregion
            }
            catch (Exception e)
            {
                OnError?.Invoke(null, e);
            }
        }

        /// <summary>
        /// HTTP entry point; exceptions from RequestIn go to OnError instead of the host.
        /// </summary>
        public async Task ProcessWebRequest(Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            try
            {
                await RequestIn(httpContext);
            }
            catch (Exception e)
            {
                OnError?.Invoke(null, e);
            }
        }

        /// <summary>
        /// WebSocket entry point: it files the socket in a slot, then reads messages until the peer
        /// closes. Loopback callers go to clientName when they pass origin=client without an Origin
        /// header or send an app:/ Origin. All others, and every non-loopback caller, go to
        /// otherName.
        /// </summary>
        public async Task ProcessWebSocketRequst(Microsoft.AspNetCore.Http.HttpContext context, WebSocket webSocket)
        {
            try
            {

                #region CannotDelete

               // origin=client is matched as a substring of the raw query string, which includes
               // the leading '?'.
               var queryValue = context.Request.QueryString.Value;
               // Results go only to the desktop app on this machine: origin=client sent by a program
               // (no Origin header), or the app's own app:/ Origin.
               if (!System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
               {
                   // webSocketIn is not awaited; it runs synchronously up to its first delay, so
                   // in the usual case the socket is filed before reading starts.
                   webSocketIn(webSocket, otherName);
               }
               else if (queryValue.Contains("origin=client") && !context.Request.Headers.ContainsKey("Origin"))
               {
                   webSocketIn(webSocket, clientName);
               }
               else
               {
                   if (context.Request.Headers.TryGetValue("Origin", out var re))
                   {

                       if (re.Count > 0)
                       {
                           if (re[0].ToString().StartsWith("app:/"))
                           {
                               webSocketIn(webSocket, clientName);
                           }
                           else
                           {
                               webSocketIn(webSocket, otherName);
                           }
                       }
                       else
                       {
                           webSocketIn(webSocket, otherName);
                       }
                   }
                   else
                   {
                       webSocketIn(webSocket, otherName);
                   }
               }

                #endregion

                // Uses the same message assembly as GetingData, except that a close frame also
                // ends a message.
                WebSocketReceiveResult lastResult = null;
                while (true)
                {
                    List<byte> resultBytes = new List<byte>();
                    int waitTimes = 50;
                    while (true)
                    {
                        var buffer = new byte[2048];
                        ArraySegment<byte> msgRe = new ArraySegment<byte>(buffer);

                        WebSocketReceiveResult re =
                            await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None).ConfigureAwait(false);
                        lastResult = re;
                        if (re.Count < buffer.Length)
                        {
                            waitTimes--;
                            var left = msgRe.Slice(0, re.Count);
                            resultBytes.AddRange(left);
                        }
                        else
                        {
                            resultBytes.AddRange(msgRe);
                        }

                        if (lastResult?.CloseStatus != null || re.EndOfMessage || waitTimes <= 0)
                            break;
                    }

                    string buf = Encoding.UTF8.GetString(resultBytes.ToArray());
                    if (!string.IsNullOrWhiteSpace(buf))
                    {
                        OnSocketMsg?.Invoke(null, buf?.Trim());
                    }

                    // Each regular message is acknowledged with Receive: plus its character count.
                    if (lastResult != null && !lastResult.CloseStatus.HasValue)
                    {
                        await SendMessage("Receive:"+buf.Length, webSocket);
                        resultBytes = null;
                        continue;
                    }

                    // Completes the close handshake by echoing the peer's status and description.
                    // The slot entry stays, so DoBackList later finds a closed socket and leaves
                    // results queued.
                    await webSocket.CloseAsync(lastResult.CloseStatus.Value, lastResult.CloseStatusDescription,
                       System.Threading.CancellationToken.None);
                    break;
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke(null, e);
            }
        }
    }
}
