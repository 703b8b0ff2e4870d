using System;
using NorsaDex.Managers;
using NorsaDex.Stubs;

namespace NorsaDex.Desktop
{
    /// <summary>
    /// The desktop head: starts the app as the Android and iOS heads do, over the console platform.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Start().Run(Console.In);
        }

        /// <summary>
        /// Sets up the platform and the managers, starts remote config and loads the app.
        /// </summary>
        public static ConsolePlatform Start()
        {
            var platform = ConsolePlatform.Init();
            ApplicationManager.Factory.SettingsManagerType = typeof(SettingsManager);
            ApplicationManager.Factory.BiometricsManagerType = typeof(BiometricsManager);
            ApplicationManager.Factory.AnalyticsManagerType = typeof(AnalyticsManager);
            ApplicationManager.Factory.RemoteConfigManagerType = typeof(RemoteConfigManager);
            Managers.SettingsManager.Instance.DeviceId = Environment.GetEnvironmentVariable("NORSADEX_DEVICE_ID") ?? Environment.MachineName;
            _ = Managers.RemoteConfigManager.Instance.InitializeAsync();
            platform.LoadApplication(new App());
            return platform;
        }
    }
}
