/*
 * Turns an incoming message into task objects and stores each one. A message that starts with a
 * brace or bracket is parsed directly; anything else is passed through ServiceCenter.BaseDecrypt
 * and checked again. Each object goes to TaskDataIntoDB, which inserts it under its header TaskId.
 * Failures are logged under GetTaskList rather than thrown.
 */
using Newtonsoft.Json.Linq;
using PublishClient.Common;
using System;
using System.Threading.Tasks;

namespace PublishClient.Service
{
    public class PubDataIntoDB
    {
        public static async Task PubDataInProcess(string msg)
        {
            try
            {
                // A null msg throws here and is logged by the catch below.
                if (msg.StartsWith("{"))
                {
                    // TaskDataIntoDB is called without await, and it does not await its own insert
                    // either, so this method can return before the row is written.
                    PubDataIntoDB.TaskDataIntoDB(JObject.Parse(msg));
                    return;
                }
                else
                {
                    string str = "";
                    if (msg.StartsWith("["))
                    {
                        str = msg;
                        JArray jArray = JArray.Parse(str);
                        if (jArray != null && jArray.Count != 0)
                        {
                            foreach (JToken jToken in jArray)
                                PubDataIntoDB.TaskDataIntoDB(jToken as JObject);
                            return;
                        }
                        else
                            return;
                    }
                    else
                    {
                        // Anything that does not start with a brace or bracket is treated as
                        // encoded and decoded first.
                        str = ServiceCenter.BaseDecrypt(msg);
                        if (str.StartsWith("{"))
                        {
                            PubDataIntoDB.TaskDataIntoDB(JObject.Parse(str));
                            return;
                        }
                        else if (str.StartsWith("["))
                        {
                            JArray jArray = JArray.Parse(str);
                            if (jArray != null && jArray.Count != 0)
                            {
                                foreach (JToken jToken in jArray)
                                    PubDataIntoDB.TaskDataIntoDB(jToken as JObject);
                                return;
                            }
                            else
                                return;
                        }
                        else
                        {
                            // Decoded text that is still neither an object nor an array is logged
                            // with its content and dropped.
                            ServiceCenter.LogPath.WriteLog("GetTaskList", "不支持非json格式数据" + Environment.NewLine + str);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceCenter.LogPath.WriteLog("GetTaskList", ex.Message + msg);
            }
        }

        public static async Task TaskDataIntoDB(JObject taskData)
        {
            try
            {
                JObject header = taskData["TaskHeaderInput"] as JObject;
                // A missing PublishTaskDetails, or one that is not an object, counts as 0, so the
                // task is not stored.
                if (((taskData["PublishTaskDetails"] as JObject)?.Count ?? 0) > 0)
                {
                    if (header?["TaskId"] != null)
                    {
                        ServiceCenter.sqlLiteInstance.InsertTaskDataBody(header["TaskId"]?.ToString(), taskData);
                        ServiceCenter.LogPath.WriteLog("GetTaskList", "Pub:" + header["TaskId"]?.ToString());
                        return;
                    }
                }
                // NoTaskData is logged only when TaskId is missing or blank. A task with an id but
                // empty details is dropped without a log entry.
                if (string.IsNullOrWhiteSpace(header?["TaskId"]?.ToString()))
                    ServiceCenter.LogPath.WriteLog("GetTaskList", "Error:NoTaskData");
            }
            catch (Exception ex)
            {
                ServiceCenter.LogPath.WriteLog("GetTaskList", "Error:" + ex.Message);
            }
        }
    }
}
