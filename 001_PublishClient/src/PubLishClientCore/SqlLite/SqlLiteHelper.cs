/*
 * Stores task JSON in a local SQLite file through a lazily created singleton helper and a context
 * class that calls it. Init must run first: it picks the database path by OS, creates the file,
 * builds the table and index in one transaction, deletes expired rows, and sets the connection
 * string that every other method uses. Each query method opens and disposes its own connection and
 * reports SQLite errors by logging and returning -1, null or false instead of throwing.
 * LocalDBContext initialises the helper on first use and maps task ids to the taskData and state
 * columns.
 */
using Newtonsoft.Json.Linq;
using PublishClient.Common;
using PublishClient.Service;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PubLishClientCore.SqlLite
{
    /// <summary>
    /// Acts only as a container; the helper, the transaction model and the task context are nested
    /// inside it.
    /// </summary>
    public class SqlLiteHelper
    {
        public class SqliteHelper
        {
            /// <summary>
            /// Creates the single instance on first read; there is no lock, so the check and the
            /// assignment are not atomic.
            /// </summary>
            public static SqliteHelper Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new SqliteHelper();
                    }
                    return _instance;
                }
            }

            private static SqliteHelper _instance;
            /// <summary>
            /// initing is set while Init runs, so a second caller gets false at once instead of
            /// starting a second setup; inited makes every later call return true without touching
            /// the database.
            /// </summary>
            private bool initing;
            private bool inited;
            private SqliteHelper() { }

            /// <summary>
            /// Holds the full database file path once Init has run; conStr is built from it and
            /// stays empty until then.
            /// </summary>
            private string dbPath = "";
            private string conStr = "";
            private string logName = "dblog";
            private string dbName = "localFile.db";

            /// <summary>
            /// taskId is UNIQUE, so a second insert with the same id fails. state defaults to 0,
            /// and insertDateTime defaults to the local time of the insert, which the expiry delete
            /// compares against.
            /// </summary>
            private string cmdCreateTable = "CREATE TABLE IF NOT EXISTS taskData (id INTEGER PRIMARY KEY autoincrement, taskId varchar(40) NOT NULL UNIQUE, taskData text NULL,state smallint default 0, insertDateTime default (datetime('now', 'localtime')),otherData text null);";
            private string createIndex = "create index if not exists taskIdIndex on taskData (taskId)";
            private string deleteExpireData = "delete from taskData where insertDateTime<@expireDate";

            /// <summary>
            /// Returns true only when the table and index were created. The delete of old rows does
            /// not affect the result.
            /// </summary>
            public async Task<bool> Init(DateTime expireDate)
            {
                if (inited)
                {
                    return true;
                }
                if (initing)
                {
                    return false;
                }
                initing = true;
                try
                {
                    // Caps the cutoff at seven days ago. For example, LocalDBContext passes
                    // DateTime.Now, which is later than now minus 7 days, so the cutoff becomes
                    // now minus 7 days and only rows older than a week are deleted. An earlier
                    // date passed in is kept as it is.
                    if (expireDate > DateTime.Now.AddDays(-7))
                    {
                        expireDate = DateTime.Now.AddDays(-7);
                    }
                    //windows
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // On Windows the folder is created under the system drive named by the
                        // environment variable, and the file name is appended afterwards.
                        var tmpPath = Environment.GetEnvironmentVariable("systemdrive");
                        dbPath = Path.Combine(tmpPath, "ixlaviafile");
                        if (!Directory.Exists(dbPath))
                        {
                            Directory.CreateDirectory(dbPath);
                        }
                        dbPath = Path.Combine(dbPath, this.dbName);
                    }
                    else
                    {
                        dbPath = "/usr/local/ixlaviafile/";
                        if (!Directory.Exists(dbPath))
                        {
                            Directory.CreateDirectory(dbPath);
                        }
                        // Plain concatenation works here because the path literal already ends
                        // with a separator.
                        dbPath += this.dbName;
                    }
                    this.conStr = "Data Source=" + dbPath;
                    // Creates an empty file only when none exists, so data from earlier runs is
                    // kept.
                    if (!File.Exists(dbPath))
                    {
                        //创建新数据库
                        SQLiteConnection.CreateFile(dbPath);
                    }
                    var tmpList = new List<TransModel>();
                    tmpList.Add(new TransModel { CmdText = this.cmdCreateTable });
                    tmpList.Add(new TransModel { CmdText = this.createIndex });
                    var expireDatep = new SQLiteParameter { ParameterName = "expireDate", Value = expireDate };
                    // Table and index are created in one transaction before the delete runs,
                    // because the delete needs the table to exist.
                    var result = await ExecTransaction(tmpList);
                    //删除过期数据,表建好之后
                    await ExecuteNonQuery(deleteExpireData, expireDatep);
                    // inited follows only the transaction result. A failed delete is logged by
                    // ExecuteNonQuery as -1 and does not fail Init.
                    inited = result;
                    return result;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as directory creation, is logged and reported as
                    // false.
                    ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    return false;
                }
                finally
                {
                    // Cleared on every path, so a later call can retry after a failed attempt.
                    initing = false;
                }
            }

            /// <summary>
            /// 执行CRUD sql语句，返回影响的行数，失败返回-1
            /// </summary>
            /// <param name="cmdText"></param>
            /// <param name="paramters"></param>
            /// <returns></returns>
            public async Task<int> ExecuteNonQuery(string cmdText, params SQLiteParameter[] paramters)
            {
                // Opens a new connection for each call and disposes it on return; conStr must
                // already be set by Init.
                using (SQLiteConnection con = new SQLiteConnection(conStr))
                {
                    try
                    {
                        //打开连接
                        con.Open();
                        //创建命令
                        using (SQLiteCommand cmd = new SQLiteCommand(con))
                        {
                            //将sql语句赋给cmd
                            cmd.CommandText = cmdText;
                            // A null array means no parameters.
                            if (paramters != null)
                            {
                                //将参数列表赋给cmd
                                cmd.Parameters.AddRange(paramters);
                            }
                            //执行非查询语句，并返回影响的行数
                            return await cmd.ExecuteNonQueryAsync();//执行失败返回-1
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    }
                    // Reached only after a SQLiteException has been logged. Other exception types
                    // propagate to the caller.
                    return -1;
                }
            }

            /// <summary>
            /// 执行带参sql语句并返回结果集中的第一行第一列，失败返回null
            /// </summary>
            /// <param name="cmdText"></param>
            /// <param name="parameters"></param>
            /// <returns></returns>
            public async Task<object> ExecuteScalar(string cmdText, params SQLiteParameter[] parameters)
            {
                using (SQLiteConnection conn = new SQLiteConnection(conStr))
                {
                    try
                    {
                        //打开连接
                        conn.Open();
                        //创建命令
                        using (SQLiteCommand cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = cmdText;
                            cmd.Parameters.AddRange(parameters);
                            // When no row matches, the scalar is null as well, so callers cannot
                            // tell a missing row from a logged error.
                            return await cmd.ExecuteScalarAsync();
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    }
                    return null;
                }
            }

            /// <summary>
            /// 执行sql语句并返回结果集中的第一行第一列，失败返回null
            /// </summary>
            /// <param name="cmdText"></param>
            /// <returns></returns>
            public async Task<object> ExecuteScalar(string cmdText)
            {
                // Same as the parameterised overload, but for statements without parameters.
                using (SQLiteConnection conn = new SQLiteConnection(conStr))
                {
                    try
                    {
                        //打开连接
                        conn.Open();
                        //创建命令
                        using (SQLiteCommand cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = cmdText;
                            return await cmd.ExecuteScalarAsync();
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    }
                    return null;
                }
            }

            /// <summary>
            /// 获取数据表
            /// </summary>
            /// <param name="cmdText"></param>
            /// <param name="parameters"></param>
            /// <returns></returns>
            public DataTable GetDataTable(string cmdText, params SQLiteParameter[] parameters)
            {
                using (SQLiteConnection conn = new SQLiteConnection(conStr))
                {
                    try
                    {
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand(conn))
                        {
                            DataTable dt = new DataTable();
                            cmd.CommandText = cmdText;
                            cmd.Parameters.AddRange(parameters);
                            // The adapter runs the command and fills dt with the result's columns
                            // and rows.
                            SQLiteDataAdapter sqLiteData = new SQLiteDataAdapter(cmd);
                            sqLiteData.Fill(dt);
                            return dt;
                        }

                    }
                    catch (SQLiteException ex)
                    {
                        ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    }
                    // Returns null only after a logged SQLiteException. An empty result still
                    // returns an empty table.
                    return null;
                }
            }

            /// <summary>
            /// 执行事务
            /// </summary>
            /// <param name="models">一个事务中要执行的trans对象集合</param>
            public async Task<bool> ExecTransaction(List<TransModel> models)
            {
                // Runs every statement on one connection and one command inside a single
                // transaction, so they all apply or none do.
                using (SQLiteConnection con = new SQLiteConnection(conStr))
                {
                    try
                    {
                        //打开连接
                        con.Open();
                        //开启事务
                        using (SQLiteTransaction trans = con.BeginTransaction())
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(con))
                            {
                                //将执行事务与command关联
                                cmd.Transaction = trans;
                                try
                                {
                                    // Statements run in list order. An empty list commits an empty
                                    // transaction and returns true.
                                    foreach (var item in models)
                                    {
                                        //将sql命令放入command的sql语句
                                        cmd.CommandText = item.CmdText;
                                        if (item.Paras != null)
                                        {
                                            //如果参数有值，将参数列表加入command参数列表
                                            cmd.Parameters.AddRange(item.Paras);
                                        }
                                        //执行命令
                                        await cmd.ExecuteNonQueryAsync();
                                    }
                                    //提交事务
                                    trans.Commit();
                                    return true;
                                }
                                catch (SQLiteException ex)
                                {
                                    // A failing statement rolls back every earlier one in the
                                    // list, then control falls through to return false.
                                    ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                                    //回滚事务
                                    trans.Rollback();
                                }

                            }
                        }

                    }
                    catch (SQLiteException ex)
                    {
                        // This outer catch covers failures while opening the connection or
                        // beginning the transaction.
                        ServiceCenter.LogPath.WriteLog(this.logName, ex.Message);
                    }
                }
                // Returned after a rollback or an outer failure.
                return false;

            }

        }

        /// <summary>
        /// 事务需要参数model
        /// </summary>
        public class TransModel
        {
            /// <summary>
            /// Statement text, run as a non-query inside ExecTransaction.
            /// </summary>
            public string CmdText { get; set; }

            /// <summary>
            /// Null when the statement has no parameters; ExecTransaction skips adding it then.
            /// </summary>
            public SQLiteParameter[] Paras { get; set; }
        }

        public class LocalDBContext
        {
            public LocalDBContext()
            {
            }

            /// <summary>
            /// Stays null until InitDbContext or the first data call fetches the singleton.
            /// </summary>
            private SqliteHelper helper;

            public async Task<bool> InitDbContext()
            {
                helper = SqliteHelper.Instance;
                // Passing now makes Init clamp the cutoff to seven days ago.
                return await helper.Init(DateTime.Now);
            }

            public async Task<int> InsertTaskDataBody(string taskId, JObject task)
            {
                // A blank id returns 0 without touching the database, which is distinct from 1 for
                // an insert and -1 for a logged error.
                if (string.IsNullOrWhiteSpace(taskId))
                {
                    return 0;
                }
                // When InitDbContext was never called, the first data call fetches the helper and
                // runs Init here; the Init result is not checked.
                if (helper == null)
                {
                    helper = SqliteHelper.Instance;
                    await helper.Init(DateTime.Now);
                }
                string tmpSql = "insert into taskData(taskId,taskData) values(@taskid,@taskdata)";
                var taskidp = new SQLiteParameter { ParameterName = "taskid", Value = taskId };
                var taskdatap = new SQLiteParameter { ParameterName = "taskdata", Value = task.ToString() };
                // The task is stored as its JSON text. A duplicate taskId violates the UNIQUE
                // constraint, which is logged and returns -1.
                return await helper.ExecuteNonQuery(tmpSql, taskidp, taskdatap);
            }

            public async Task<bool> UpDateTaskState(string taskId, TaskState taskState)
            {
                if (helper == null)
                {
                    helper = SqliteHelper.Instance;
                    await helper.Init(DateTime.Now);
                }
                string tmpsql = "update taskData set state=@state where taskId=@taskid";
                var statep = new SQLiteParameter { ParameterName = "state", Value = taskState };
                var taskidp = new SQLiteParameter { ParameterName = "taskid", Value = taskId };
                // True only when a row with this id was updated. No match gives 0 and an error
                // gives -1, so both return false.
                return (await helper.ExecuteNonQuery(tmpsql, statep, taskidp)) > 0;
            }

            public async Task<object> GetTaskState(string taskId)
            {
                if (helper == null)
                {
                    helper = SqliteHelper.Instance;
                    await helper.Init(DateTime.Now);
                }
                string tmpsql = "select state from taskData where taskId=@taskId";
                var taskidp = new SQLiteParameter { ParameterName = "taskId", Value = taskId };
                // A found state comes back as the database value. A missing row or a logged error
                // comes back as null here.
                var state = await helper.ExecuteScalar(tmpsql, taskidp);
                if (state == null)
                {
                    // Null is replaced by the NotExistOrError value as a string, so callers always
                    // get a non-null object.
                    state = ((int)TaskState.NotExistOrError).ToString();
                }
                return state;
            }

            public async Task<JObject> GetTaskData(string taskId)
            {
                if (helper == null)
                {
                    helper = SqliteHelper.Instance;
                    await helper.Init(DateTime.Now);
                }
                string tmpsql = "select taskData from taskData where taskId=@taskId";
                var taskidp = new SQLiteParameter { ParameterName = "taskId", Value = taskId };
                // A null result becomes an empty string, so the brace check below fails and the
                // method returns null.
                var taskDataStr = (await helper.ExecuteScalar(tmpsql, taskidp))?.ToString() ?? "";
                // Only text wrapped in braces is parsed. Text in braces that is not valid JSON
                // still throws from JObject.Parse.
                if (taskDataStr.StartsWith("{") && taskDataStr.EndsWith("}"))
                {
                    return JObject.Parse(taskDataStr);
                }
                else
                {
                    return null;
                }
            }
        }

    }
}
