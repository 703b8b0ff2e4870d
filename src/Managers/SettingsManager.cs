/*
 * Chooses QA or production URLs from remote config based on the subclass's IsUsingQA, and leaves
 * the test-install flag and device token to platform subclasses.
 */
using System.Threading.Tasks;

namespace NorsaDex.Managers
{
    public abstract class SettingsManager
    {
        protected abstract bool IsUsingQA { get; }

        public static SettingsManager Instance => ApplicationManager.Shared.SettingsManager;

        public string DeviceId { get; set; }

        public string BralezaUrl
        {
            get
            {
                // Both URL properties read remote config on every access, so they follow whatever
                // remote config holds at the time they are read.
                return IsUsingQA ? RemoteConfigKey.plpQAPLPUrl.ValueAsString() : RemoteConfigKey.plpProdPLPUrl.ValueAsString();
            }
        }

        public string EnterpriseServiceUrl
        {
            get
            {
                return IsUsingQA ? RemoteConfigKey.plpQAEnterpriseUrl.ValueAsString() : RemoteConfigKey.plpProdEnterpriseUrl.ValueAsString();
            }
        }

        public abstract bool IsTestInstall { get; }

        public bool IsDebug => false;

        public abstract Task<string> GetDeviceToken();
    }
}
