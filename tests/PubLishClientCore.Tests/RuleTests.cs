/*
 * Checks parts of the client directly, without HTTP. They cover how TaskDataHelper maps publish
 * and sync tasks to publish data or errors, and how PubDataIntoDB takes messages as JSON or Base64
 * and logs what it cannot use. They also cover how the SQLite store treats blank, duplicate and
 * unknown ids, the local file helpers and where data files land. The tests sit in the client
 * collection so that the host's store is ready.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PubLishClientCore.SqlLite;
using PublishClient.Common;
using PublishClient.Service;
using Xunit;
using static PubLishClientCore.Tests.ClientHost;

namespace PubLishClientCore.Tests
{
    [Collection("client")]
    public class RuleTests
    {
        [Fact]
        public void PubTaskDataTakesPublishAndSyncTasks()
        {
            // The same header serves both calls, so the different platform names come from the
            // apid in the details.
            var header = new JObject { ["TaskId"] = "t1", ["PlatformAccountId"] = "acc", ["PlatformId"] = 7, ["TaskCompleteRequired"] = true };

            var publish = TaskDataHelper.GetPubTaskData(new JObject { ["PublishTaskDetails"] = new JObject { ["apid"] = "19" }, ["guid"] = "g" }, header);
            Assert.Equal("DouYin", (string)publish["taskPlateName"]);
            Assert.Equal("t1", (string)publish["taskId"]);
            Assert.Equal("acc", (string)publish["PlatformAccountId"]);
            // guid is copied from the task's top level, and the other fields come from the header.
            Assert.Equal("g", (string)publish["guid"]);

            // A sync task gets a fixed title and content, mediaType 2, an operType taken from
            // TaskTypeEnum, and the header's TaskCompleteRequired.
            var sync = TaskDataHelper.GetPubTaskData(new JObject { ["SyncDataTaskDetails"] = new JObject { ["apid"] = "201", ["TaskTypeEnum"] = 3 } }, header);
            Assert.Equal("OWeiXinGongZhongHao", (string)sync["taskPlateName"]);
            Assert.Equal("数据同步任务", (string)sync["title"]);
            Assert.Equal("数据同步任务", (string)sync["content"]);
            Assert.Equal(2, (int)sync["mediaType"]);
            Assert.Equal(3, (int)sync["operType"]);
            Assert.True((bool)sync["TaskCompleteRequired"]);

            Assert.Equal("不支持的平台:0", (string)TaskDataHelper.GetPubTaskData(new JObject { ["SyncDataTaskDetails"] = new JObject { ["apid"] = "0" } }, header)["tError"]);
            // Details that are present but have no apid give the missing-body error rather than an
            // unsupported-platform one.
            Assert.Equal("未找到任务体，请检查字段是否有误", (string)TaskDataHelper.GetPubTaskData(new JObject { ["PublishTaskDetails"] = new JObject() }, header)["tError"]);
        }

        [Fact]
        public async Task TaskListMessagesInEachFormat()
        {
            var plain = NewTask("1");
            var encoded = NewTask("2");
            await PubDataIntoDB.PubDataInProcess(plain.ToString());
            await PubDataIntoDB.PubDataInProcess(Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded.ToString())));
            Assert.True(await Eventually(async () => await State(Id(plain)) == "0" && await State(Id(encoded)) == "0"));

            // A task with no details is dropped; one with no id is logged.
            var noDetails = NewTask("1");
            noDetails.Remove("PublishTaskDetails");
            await PubDataIntoDB.TaskDataIntoDB(noDetails);
            // The task was never stored, so its state reads -1.
            Assert.Equal("-1", await State(Id(noDetails)));
            // This task has no TaskHeaderInput, so the log gets Error:NoTaskData.
            await PubDataIntoDB.TaskDataIntoDB(new JObject { ["PublishTaskDetails"] = new JObject { ["apid"] = "1" } });
            Assert.True(await Eventually(() => Task.FromResult(ReadLog("PublishClient", "GetTaskList").Contains("Error:NoTaskData"))));

            // Neither JSON nor Base64, or Base64 of something else: logged with the message.
            var malformed = "not-base64-" + Guid.NewGuid();
            await PubDataIntoDB.PubDataInProcess(malformed);
            var notJson = Guid.NewGuid().ToString();
            await PubDataIntoDB.PubDataInProcess(Convert.ToBase64String(Encoding.UTF8.GetBytes(notJson)));
            Assert.True(await Eventually(() => Task.FromResult(ReadLog("PublishClient", "GetTaskList").Contains(malformed))));
            // The entry is the error text, a line break and then the decoded text.
            Assert.Contains("不支持非json格式数据" + Environment.NewLine + notJson, ReadLog("PublishClient", "GetTaskList"));
        }

        [Fact]
        public async Task StoreRefusesDuplicateAndUnknownIds()
        {
            var store = new SqlLiteHelper.LocalDBContext();
            Assert.True(await store.InitDbContext());
            var task = NewTask("1");

            // A whitespace id inserts nothing and returns 0.
            Assert.Equal(0, await store.InsertTaskDataBody(" ", task));
            Assert.Equal(1, await store.InsertTaskDataBody(Id(task), task));
            // A repeated id returns -1 and keeps the first body, as the read back shows.
            Assert.Equal(-1, await store.InsertTaskDataBody(Id(task), NewTask("2")));
            Assert.Equal(task.ToString(), (await store.GetTaskData(Id(task))).ToString());

            Assert.True(await store.UpDateTaskState(Id(task), TaskState.Fail));
            // TaskState.Fail is stored as 3.
            Assert.Equal("3", (await store.GetTaskState(Id(task))).ToString());

            var unknown = Guid.NewGuid().ToString();
            // For an unknown id the update returns false, the state reads -1 and the data is null.
            Assert.False(await store.UpDateTaskState(unknown, TaskState.Doing));
            Assert.Equal("-1", await store.GetTaskState(unknown));
            Assert.Null(await store.GetTaskData(unknown));
        }

        [Fact]
        public async Task LocalFileRoundTrip()
        {
            // With a fresh name no file exists yet, and GetLocalFile then returns one zero byte.
            PathHelp.localFilePath = "localFile-" + Guid.NewGuid() + ".dat";
            Assert.Equal(new byte[1], await PathHelp.GetLocalFile(null));

            var data = Encoding.UTF8.GetBytes("local data");
            await PathHelp.SetLocalFile(null, data);
            Assert.Equal(data, await PathHelp.GetLocalFile(null));
        }

        [Fact]
        public void DataFileLandsInTheLogFolder()
        {
            var name = "data-" + Guid.NewGuid();
            LogHelp.WriteDataFile("x", name);
            // WriteDataFile takes the text and then the name, and writes Log/<name>.txt under
            // ExcutePath.
            Assert.Equal("x", File.ReadAllText(Path.Combine(PathHelp.ExcutePath, "Log", name + ".txt")));
        }
    }
}
