using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using System;

namespace PatentWaiter
{
    // singleton class
    public class UpdateManager
    {

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Singleton implementation.
        /// Not guarded by a lock, so first use from two threads could create two instances.
        /// </summary>
        public static UpdateManager Instance => instance ?? (instance = new UpdateManager());

        private static UpdateManager instance;
        private RestClient client;
        /// <summary>
        /// Caches the parsed status JSON; after the first successful read, later calls never query
        /// the server again.
        /// </summary>
        public dynamic latestVersionData;

        private UpdateManager()
        {
            RestClientOptions options = new RestClientOptions(Properties.Settings.Default.UpdateServerUrl)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            client = new RestClient(options);
        }

        /// <summary>
        /// Get metadata of latest release. Reads data from server on first invokation.
        /// </summary>
        public dynamic GetLatestVersionData()
        {
            // A failed request leaves this null, so the next call tries the server again.
            if (latestVersionData == null)
            {
                RestRequest request = new RestRequest("/status");
                RestResponse response = client.Execute(request);
                if (response.IsSuccessful)
                {
                    latestVersionData = JObject.Parse(response.Content);
                    return latestVersionData;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return latestVersionData;
            }

        }

        /// <summary>
        /// Get value for latest release version.
        /// </summary>
        public string GetLatestVersion()
        {
            return GetLatestVersionData()?.version;
        }

        /// <summary>
        /// Get value for latest release changelog.
        /// </summary>
        public string GetLatestVersionChangelog()
        {
            // This call fills the cache field, and the field is read below instead of the return
            // value.
            GetLatestVersionData();
            if (latestVersionData != null)
            {
                return latestVersionData.changelog;
            }
            else
            {
                return null;
            }
        }
    }
}
