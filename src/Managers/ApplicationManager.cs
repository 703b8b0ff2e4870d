/*
 * Gives the app one shared holder for four manager services and for resume and sleep
 * notifications. Each manager property builds its instance on first read from the type stored in
 * the nested Factory, then returns that same instance on later reads. Factory types must be set
 * before a property is first read.
 */
using System;

namespace NorsaDex.Managers
{
    public class ApplicationManager
    {
        /// <summary>
        /// Single instance through which callers reach the managers and lifecycle events.
        /// </summary>
        public static readonly ApplicationManager Shared = new ApplicationManager();

        private SettingsManager settingsManager;
        private BiometricsManager biometricsManager;
        private AnalyticsManager analyticsManager;
        private RemoteConfigManager remoteConfigManager;

        public event EventHandler OnResume;
        public event EventHandler OnSleep;

        public void FireOnResume()
        {
            // Passes null instead of EventArgs.Empty, so handlers must not read the argument; does
            // nothing when there are no subscribers.
            OnResume?.Invoke(this, null);
        }

        public void FireOnSleep()
        {
            OnSleep?.Invoke(this, null);
        }

        public SettingsManager SettingsManager
        {
            get
            {
                if (settingsManager == null)
                {
                    // The type needs a public parameterless constructor and must be
                    // SettingsManager or derive from it, or creation or the cast throws.
                    settingsManager = (SettingsManager)Activator.CreateInstance(Factory.SettingsManagerType);
                }

                return settingsManager;
            }
        }

        public BiometricsManager BiometricsManager
        {
            get
            {
                if (biometricsManager == null)
                {
                    biometricsManager = (BiometricsManager)Activator.CreateInstance(Factory.BiometricsManagerType);
                }

                return biometricsManager;
            }
        }

        public AnalyticsManager AnalyticsManager
        {
            get
            {
                if (analyticsManager == null)
                {
                    analyticsManager = (AnalyticsManager)Activator.CreateInstance(Factory.AnalyticsManagerType);
                }

                return analyticsManager;
            }
        }

        public RemoteConfigManager RemoteConfigManager
        {
            get
            {
                if (remoteConfigManager == null)
                {
                    remoteConfigManager = (RemoteConfigManager)Activator.CreateInstance(Factory.RemoteConfigManagerType);
                }

                return remoteConfigManager;
            }
        }

        /// <summary>
        /// Each type is read only on its manager's first access; changing it later leaves an
        /// already created instance in place.
        /// </summary>
        public static class Factory
        {
            public static Type SettingsManagerType { get; set; }
            public static Type BiometricsManagerType { get; set; }
            public static Type AnalyticsManagerType { get; set; }
            public static Type RemoteConfigManagerType { get; set; }
        }
    }
}
