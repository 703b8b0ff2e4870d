// Stand-in for the remote config service: the fetched values are a JSON file, remote-config.json
// beside the program or the file that NORSADEX_REMOTE_CONFIG names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorsaDex.Analytics;
using NorsaDex.Managers;

namespace NorsaDex.Desktop
{
    public class RemoteConfigManager : Managers.RemoteConfigManager
    {
        Dictionary<string, string> fetched = new Dictionary<string, string>();
        readonly Dictionary<object, object> defaults;

        public RemoteConfigManager()
        {
            defaults = DefaultsDictionary();
        }

        protected override async Task InitializeInternalAsync()
        {
            var path = Environment.GetEnvironmentVariable("NORSADEX_REMOTE_CONFIG") ?? Path.Combine(AppContext.BaseDirectory, "remote-config.json");
            fetched = new Dictionary<string, string>();
            try
            {
                // Lists and other values that are not strings are kept as JSON text, as the service sends them.
                fetched = JObject.Parse(await File.ReadAllTextAsync(path)).Properties().ToDictionary(
                    value => value.Name, value => value.Value.Type == JTokenType.String ? (string)value.Value : value.Value.ToString(Formatting.None));
                Managers.AnalyticsManager.Instance.LogEvent(CustomEventType.RemoteConfigLoaded);
            }
            catch (Exception e)
            {
                Managers.AnalyticsManager.Instance.LogEvent(CustomEventType.RemoteConfigLoadError, EventParameter.ErrorMessage, e.Message);
            }
        }

        protected override string GetValueForKey(RemoteConfigKey key) =>
            fetched.TryGetValue(key.ToString(), out var value) ? value : defaults[key.ToString()]?.ToString();
    }
}
