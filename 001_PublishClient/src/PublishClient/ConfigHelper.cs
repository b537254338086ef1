/*
 * Static endpoint settings: taskUrl and updateUrl are recomputed from the assignable baseUrl on
 * every read, while the listen port is fixed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PublishClient
{
    public class ConfigHelper
    {
        public static string baseUrl = "mybaseurl";
        public static string listenPort => "8300";
        public static string taskUrl => ConfigHelper.baseUrl + "mytaskurl";
        public static string updateUrl => ConfigHelper.baseUrl + "myupdateurl";
    }
}
