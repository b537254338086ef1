/*
 * Turns a received task JSON into the flat object the publish step uses, and defines the record
 * for a task log entry. GetPubTaskData looks first for a non-empty "PublishTaskDetails" object,
 * then for "SyncDataTaskDetails", resolves its apid through plateMap into taskPlateName, and
 * copies ids from the header onto it. Any failure is logged and turned into an object holding only
 * "tError", so callers check that key instead of catching exceptions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PublishClient.Common;

namespace PublishClient.Service
{
    /// <summary>
    /// 任务数据转换类，不同类型的任务会有很多的字段不一致
    /// </summary>
    public class TaskDataHelper
    {
        /// <summary>
        /// 重新分配和定义平台ID
        /// </summary>
        public static readonly Dictionary<string, string> plateMap = new Dictionary<string, string>()
        {
            { "1", "TouTiaoHao" },
            { "2", "BaiJiaHao" },
            { "3", "QiEHao" },
            { "4", "YiDianHao" },
            { "5", "SoHuHao" },
            { "6", "DaYuHao" },
            { "7", "WangYiHao" },
            { "8", "QuTouTiao" },
            { "9", "DongFangHao" },
            { "10", "XinLangKanDian" },
            { "11", "KuaiChuanHao" },
            { "12", "DaFengHao" },
            { "13", "AiQiYiHao" },
            { "14", "MiaoPaiHao" },
            { "15", "BiLiBiLi" },
            { "16", "YouKu" },
            { "17", "SoHuShiPin" },
            { "18", "HuiTouTiao" },
            { "19", "DouYin" },
            { "20", "WeiXinGongZhongHaoNew" },
            { "201", "WeiXinGongZhongHao" },
            { "21", "XinLangWeiBo" },
            { "211", "XinLangWeiBoTouTiao" },
            { "22", "SouGouHao" },
            { "23", "JianShuHao" },
            { "24", "KuaiShou" },
            { "25", "QiEHao" },
            { "26", "TengXunShiPin" },
            { "27", "MeiPai" },
            { "28", "BaiHuaHao" },
            { "29", "ZhiHu" },
        };

        /// <summary>
        /// 返回适合服务公共平台发布的数据
        /// </summary>
        /// <param name="taskData"></param>
        /// <returns></returns>
        public static JObject GetPubTaskData(JObject taskData,JObject header)
        {
            // The child object taken from taskData is edited in place and returned, so the
            // caller's taskData carries the added fields as well.
            try
            {
                // The publish section wins when both are present; a missing key, a non-object
                // value or an empty object moves on to the sync section.
                JObject pubTask = taskData["PublishTaskDetails"] as JObject;
                if (pubTask?.Count > 0)
                {
                    // plateMap keys are apid values as strings compared exactly, so "01" or " 1"
                    // are rejected; ids "3" and "25" resolve to the same name.
                    if (!plateMap.ContainsKey(pubTask?["apid"]?.ToString() ?? ""))
                    {
                        throw new Exception("不支持的平台:" + pubTask?["apid"]?.ToString());
                    }

                    pubTask["taskPlateName"] = plateMap[pubTask["apid"].ToString() ];
                    // Header values are copied as JSON tokens, and a missing header key leaves the
                    // field null; the header's TaskId is stored under the lower-case key taskId.
                    pubTask["PlatformAccountId"] = header["PlatformAccountId"];
                    pubTask["PlatformId"] = header["PlatformId"];
                    pubTask["taskId"] = header["TaskId"];
                    pubTask["guid"] = taskData["guid"];
                    return pubTask;
                }

                JObject syncTask = taskData["SyncDataTaskDetails"] as JObject;
                if (syncTask?.Count > 0)
                {
                    if (!plateMap.ContainsKey(syncTask?["apid"]?.ToString() ?? ""))
                    {
                        throw new Exception("不支持的平台:" + syncTask?["apid"]?.ToString());
                    }

                    // Sync tasks get the mapped name with an "O" prefix, so apid "5" gives "O"
                    // followed by the name mapped from "5".
                    syncTask["taskPlateName"] ="O"+ plateMap[syncTask["apid"].ToString()];
                    // Blank title and content get a fixed placeholder text, and mediaType is
                    // always set to 2 for sync tasks.
                    if (string.IsNullOrWhiteSpace(syncTask["title"]?.ToString()))
                    {
                        syncTask["title"] = "数据同步任务";
                    }
                    if (string.IsNullOrWhiteSpace(syncTask["content"]?.ToString()))
                    {
                        syncTask["content"] = "数据同步任务";
                    }
                    syncTask["mediaType"] = 2;
                    //附加字段
                    syncTask["TaskCompleteRequired"] = header["TaskCompleteRequired"];
                    // operType copies the sync section's own TaskTypeEnum field.
                    syncTask["operType"] = syncTask["TaskTypeEnum"];
                    syncTask["PlatformAccountId"] = header["PlatformAccountId"];
                    syncTask["PlatformId"] = header["PlatformId"];
                    syncTask["taskId"] = header["TaskId"];
                    syncTask["guid"] = taskData["guid"];
                    return syncTask;
                }

                // With neither section present the body is logged here, and the catch below logs
                // it again as ParseTaskError.
                LogHelp.WriteLog("TaskCheck", "NoTaskBody",taskData?.ToString());
                throw new Exception("未找到任务体，请检查字段是否有误");
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog("TaskCheck","ParseTaskError", taskData?.ToString(), ex : ex);
                // A null taskData or header also ends here, through the exception thrown when it
                // is indexed, giving {"tError": message}.
                return new JObject() { { "tError",( ex.Message) } };
            }
        }
    }

    #region 留存任务数据

    /// <summary>
    /// One task log entry; every field is nullable or a string, so a partial record can be built
    /// with the remaining fields left unset.
    /// </summary>
    public class TaskLogsInputDto

    {
        /// <summary>
        /// 任务创建时间
        /// </summary>
        public DateTime? TaskCreateTime { get; set; }

        /// <summary>
        /// 任务消耗时间
        /// </summary>
        public DateTime? TaskConsumptionTime { get; set; }

        /// <summary>
        /// 任务状态为完成时间
        /// </summary>
        public DateTime? TaskCompleteTime { get; set; }

        /// <summary>
        /// 写入日志时间(不管任务是否成功、日志是否正常写入)
        /// </summary>
        public DateTime? WriteLogsTime { get; set; }

        /// <summary>
        /// 用户Id
        /// </summary>
        public Guid? UserId { get; set; }

        /// <summary>
        /// 采集客户端设备码
        /// </summary>
        public Guid? DeviceNo { get; set; }

        /// <summary>
        /// 任务消耗客户端设备码
        /// </summary>
        public Guid? TaskConsumptionDeviceNo { get; set; }

        /// <summary>
        /// 任务状态完成客户端设备码
        /// </summary>
        public Guid? TaskCompleteTimeDeviceNo { get; set; }

        /// <summary>
        /// dll的MD5串
        /// </summary>
        public string dllMD5 { get; set; }

        /// <summary>
        /// 任务Id
        /// </summary>
        public Guid? TaskId { get; set; }

        /// <summary>
        /// 平台Id
        /// </summary>
        public int? PlatformId { get; set; }

        public int? apid { get; set; }

        /// <summary>
        /// 账号Id
        /// </summary>
        public Guid? PlatformAccountId { get; set; }

        /// <summary>
        /// 日志类型
        /// </summary>
        public int? LogType { get; set; }

        /// <summary>
        /// 错误类型
        /// </summary>
        public int? ErrorType { get; set; }

        /// <summary>
        /// 任务数据
        /// </summary>
        public string TaskData { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get; set; }
    }

    #endregion
}
