/*
 * Performs one HTTP GET per call with a new HttpClient, keeps the response status in statusCode
 * and returns the body as text. Failures are reported through ErrorMsg instead of as exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PublishClient.Common
{
    public class HttpHelp
    {
        public HttpStatusCode statusCode { get; set; }

        public string ErrorMsg { get; set; }

        /// <summary>
        /// GET请求，返回响应内容；失败时记下ErrorMsg
        /// </summary>
        public async Task<string> GetAsync(string url)
        {
            try
            {
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url))
                {
                    statusCode = response.StatusCode;
                    // A non-success status still returns the body; the reason phrase is kept as
                    // ErrorMsg.
                    if (!response.IsSuccessStatusCode)
                    {
                        ErrorMsg = response.ReasonPhrase;
                    }
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception is caught, so callers get an empty string and read the cause from
                // ErrorMsg.
                ErrorMsg = ex.Message;
                return "";
            }
        }
    }
}
