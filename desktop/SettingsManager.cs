/*
 * Reads QA mode from NORSADEX_QA, marks a test install when DeviceId is in the
 * androidTestDeviceIds remote list, and takes the push token from the platform.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NorsaDex.Managers;
using NorsaDex.Stubs;

namespace NorsaDex.Desktop
{
    public class SettingsManager : Managers.SettingsManager
    {
        /// <summary>
        /// The setting NORSADEX_QA=true picks the QA addresses.
        /// </summary>
        protected override bool IsUsingQA => bool.TryParse(Environment.GetEnvironmentVariable("NORSADEX_QA"), out var qa) && qa;

        /// <summary>
        /// A null list makes the comparison false.
        /// </summary>
        public override bool IsTestInstall => RemoteConfigKey.androidTestDeviceIds.ValueAsArray()?.Contains(DeviceId) == true;

        public override Task<string> GetDeviceToken() => Task.FromResult(ConsolePlatform.Current.PushToken(DeviceId));
    }
}
