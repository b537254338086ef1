/*
 * Runs a one-time connectivity diagnostic and reports each result to the console and to the
 * "check" log under the PublishClient directory. It records the OS and framework, then stops early
 * if HttpListener is unsupported. Otherwise it reports whether a network is available, pings two
 * hosts, resolves one of them through DNS, and fetches an HTTP page twice: once with
 * HttpWebRequest and once through HttpHelp. Each probe has its own catch, so one failure does not
 * skip the probes after it. PortInUse is a separate check against the active TCP listeners.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace PublishClient.Common
{
    public static class NetWorkCheck
    {
        /// <summary>  
        /// 监测本机的IP和相关的TCP端口连接  
        /// </summary>  
        public static async void check()
        {
            try
            {
                string osDescription = RuntimeInformation.OSDescription;

                LogHelp.WriteLog("PublishClient", "check", "系统版本:" + osDescription + " " + RuntimeInformation.FrameworkDescription);
                Console.WriteLine(osDescription + " " + RuntimeInformation.FrameworkDescription);
                if (!HttpListener.IsSupported)
                {
                    LogHelp.WriteLog("PublishClient", "check", "系统版本不受支持");
                    return;
                }

                // Logs only the adapter state; the probes below run whether or not a network is
                // reported.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    LogHelp.WriteLog("PublishClient", "check", "网卡已启用...");
                    Console.WriteLine("网卡已启用...");
                }
                else
                {
                    Console.WriteLine("网卡已禁用...");
                    LogHelp.WriteLog("PublishClient", "check", "网卡已禁用...");
                }

                var ping = new Ping();
                try
                {
                    // Send blocks for up to 3000 ms. A reply other than Success is logged as a
                    // failure, while an exception such as an unresolvable name jumps to the catch
                    // and skips the second ping.
                    if (ping.Send("www.baidu.com", 3000).Status == IPStatus.Success)
                    {
                        Console.WriteLine("ping www.baidu.com success");
                        LogHelp.WriteLog("PublishClient", "check", "ping www.baidu.com success");
                    }
                    else
                    {
                        LogHelp.WriteLog("PublishClient", "check", "ping www.baidu.com fail");
                        Console.WriteLine("ping www.baidu.com fail");
                    }


                    // The result for the second host goes only to the console.
                    if (ping.Send("mp.toutiao.com", 3000).Status == IPStatus.Success)
                    {
                        Console.WriteLine("ping mp.toutiao.com success");
                    }
                    else
                    {
                        Console.WriteLine("ping mp.toutiao.com fail");
                    }
                }
                catch (System.Exception ex)
                {
                    LogHelp.WriteLog("PublishClient", "check", "ping fail " + ex.Message);
                    Console.WriteLine("ping fail " + ex.Message);
                }
                finally
                {
                    ping.Dispose();
                }

                try
                {
                    // Only the first resolved address is reported, even if the name resolves to
                    // several.
                    var addresses = await Dns.GetHostAddressesAsync("mp.toutiao.com");
                    if (addresses != null && addresses.Length > 0)
                    {
                        LogHelp.WriteLog("PublishClient", "check", "DNS mp.toutiao.com SUCCESS " + addresses[0]?.ToString());
                        Console.WriteLine("DNS mp.toutiao.com SUCCESS " + addresses[0]?.ToString());
                    }
                    else
                    {
                        LogHelp.WriteLog("PublishClient", "check", "DNS mp.toutiao.com FAIL");
                        Console.WriteLine("DNS mp.toutiao.com FAIL");
                    }
                    
                }
                catch (System.Exception ex)
                {
                    // This failure branch writes to the log only, with no console output.
                    LogHelp.WriteLog("PublishClient", "check", "DNS mp.toutiao.com FAIL" + ex.Message);
                }

                try
                {
                    var request = System.Net.WebRequest.Create("http://www.baidu.com") as HttpWebRequest;

                    HttpWebResponse response = null;
                    try
                    {
                        response = await request.GetResponseAsync() as HttpWebResponse;
                    }
                    catch (WebException webEx)
                    {
                        // A WebException that carries an HTTP response, such as a 404, still
                        // counts as a reply, and its status code is logged. No response means the
                        // connection itself failed.
                        if (webEx.Response is HttpWebResponse)
                        {
                            response = webEx.Response as HttpWebResponse;
                        }
                        else
                        {
                            response = null;
                            LogHelp.WriteLog("PublishClient", "check", "https to http://www.baidu.com fail " + webEx.Message);
                            Console.WriteLine("https to http://www.baidu.com fail " + webEx.Message);
                        }
                    }

                    if (response != null)
                    {
                        LogHelp.WriteLog("PublishClient", "check", "https to http://www.baidu.com " + response.StatusCode.ToString());
                        Console.WriteLine("https to http://www.baidu.com " + response.StatusCode.ToString());
                    }
                    if (response != null)
                    {
                        response.Close();
                    }
                    response?.Dispose();

                    // A second probe through HttpHelp; its statusCode and ErrorMsg are logged
                    // together after GetAsync completes.
                    var http = new HttpHelp();
                    await http.GetAsync("http://www.baidu.com");
                    LogHelp.WriteLog("PublishClient", "check", "https2 to http://www.baidu.com " + http.statusCode.ToString() + http.ErrorMsg);
                    Console.WriteLine("https2 to http://www.baidu.com " + http.statusCode.ToString() + http.ErrorMsg);

                }
                catch (System.Exception ex)
                {
                    LogHelp.WriteLog("PublishClient", "check", "http fail " + ex.Message);
                }
            }
            catch
            {

            }


        }
        /// <summary>
        /// 检查端口是否被使用
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool PortInUse(int port)
        {
            bool inUse = false;

            // Checks only listening TCP endpoints, on any local address, so outgoing connections
            // and UDP ports are not counted.
            IPEndPoint[] ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }

            return inUse;
        }
    }
}
