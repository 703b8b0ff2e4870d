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
        static Program()
        {
            // The app becomes active again on each return from the background, as a phone's head tells analytics.
            ApplicationManager.Shared.OnResume += (sender, e) => Managers.AnalyticsManager.Instance.OnActivate();
        }

        public static void Main()
        {
            Start().Run(Console.In);
        }

        /// <summary>
        /// Sets up the platform and the managers, starts remote config, loads the app and tells analytics it is active.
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
            Managers.AnalyticsManager.Instance.OnActivate();
            return platform;
        }
    }
}
