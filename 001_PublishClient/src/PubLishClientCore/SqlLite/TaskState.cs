/*
 * Task lifecycle states stored per task, numbered 0 to 5, with NotExistOrError fixed at -1.
 */
using System.Collections.Concurrent;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PubLishClientCore.SqlLite
{
    public enum TaskState
    {
        Recived,
        Doing,
        Success,
        Fail,
        BackSuc,
        BackFail,
        NotExistOrError = -1
    }
}
