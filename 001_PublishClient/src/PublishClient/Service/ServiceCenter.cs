/*
 * Static hub that the server, the store and the publisher share. startLocalServer needs httpServer
 * assigned first: it logs the server's errors, hands each received message to PubDataIntoDB and
 * starts listening. Only after the SQLite store initialises does it create PubService. DoTaskNow
 * turns a task into publish data, stores it, marks it Doing and publishes it, then stores the
 * final state, pushes the result to the desktop app through httpServer and returns it as compact
 * JSON.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PubLishClient.AspNetServer;
using PubLishClientCore.SqlLite;
using PublishClient.Common;

namespace PublishClient.Service
{
    public class ServiceCenter
    {
        public static string LogPath = "PublishClient";

        public static HttpAndSocketProcess httpServer;

        public static SqlLiteHelper.LocalDBContext sqlLiteInstance = new SqlLiteHelper.LocalDBContext();

        /// <summary>
        /// Null until the store is ready; until then requests are answered "wait".
        /// </summary>
        public static PubService PubService;

        /// <summary>
        /// Because this is async void, the caller gets control back at the first await, before the
        /// store is ready, and cannot observe exceptions thrown after that point.
        /// </summary>
        public static async void startLocalServer()
        {
            httpServer.OnError += (sender, ex) => LogPath.WriteLog("httpServer", ex.Message, ex: ex);
            httpServer.OnReciveMsg += async (sender, msg) => await PubDataIntoDB.PubDataInProcess(msg);
            httpServer.start(int.Parse(ConfigHelper.listenPort));
            // If initialisation returns false, PubService stays null.
            if (await sqlLiteInstance.InitDbContext())
            {
                PubService = new PubService();
            }
        }

        /// <summary>
        /// 任务列表消息为UTF-8文本的Base64
        /// </summary>
        public static string BaseDecrypt(string msg)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(msg));
        }

        /// <summary>
        /// Runs one task at once and queues its result for the desktop app.
        /// </summary>
        public static async Task<string> DoTaskNow(JObject task)
        {
            JObject header = task["TaskHeaderInput"] as JObject;
            JObject pubData = TaskDataHelper.GetPubTaskData(task, header);
            // Rejected task data is returned as is and nothing is stored, so the task's state
            // later reads as -1.
            if (pubData["tError"] != null)
            {
                return pubData.ToString(Formatting.None);
            }

            string taskId = header["TaskId"]?.ToString();
            await sqlLiteInstance.InsertTaskDataBody(taskId, task);
            await sqlLiteInstance.UpDateTaskState(taskId, TaskState.Doing);
            TaskState state = await PubService.Publish(pubData) ? TaskState.Success : TaskState.Fail;
            await sqlLiteInstance.UpDateTaskState(taskId, state);

            // A successful publish gives {"taskId":"<id>","state":2}; a failed one gives state 3.
            string result = new JObject { { "taskId", taskId }, { "state", (int)state } }.ToString(Formatting.None);
            await httpServer.PostTaskDone(result);
            return result;
        }
    }
}
