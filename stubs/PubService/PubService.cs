// Stand-in for the publishing engine that posts to the media platforms of TaskDataHelper.plateMap.
// That engine is not in this repository and can't run here: this one posts nothing, writes the
// publish data it is handed to the log under ServiceCenter.LogPath, and answers that it was
// published.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PublishClient.Common;

namespace PublishClient.Service
{
    public class PubService
    {
        public Task<bool> Publish(JObject pubData)
        {
            ServiceCenter.LogPath.WriteLog("PubService", pubData.ToString());
            return Task.FromResult(true);
        }
    }
}
