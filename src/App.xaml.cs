/*
 * Starts the app by picking the first page: on iOS, when analytics still has to ask about
 * tracking, it shows the tracking page; otherwise it records a launch and opens the main shell.
 * Sleep and resume events are passed on to the shared application manager.
 */
using Xamarin.Forms;
using NorsaDex.Views;
using NorsaDex.Managers;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace NorsaDex
{
    public partial class App : Xamarin.Forms.Application
    {
        public App()
        {
            InitializeComponent();
            // On Android the window resizes when the soft keyboard opens, so inputs stay visible.
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.SetWindowSoftInputModeAdjust(this, WindowSoftInputModeAdjust.Resize);
            // On the tracking-page path this constructor does not call OnLaunch.
            if(Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS && AnalyticsManager.Instance.NeedToAskIfAllowedToTrack)
                MainPage = new TrackingPage();
            else {
                AnalyticsManager.Instance.OnLaunch();
                MainPage = new AppShell();
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
            ApplicationManager.Shared.FireOnSleep();
        }

        protected override void OnResume()
        {
            ApplicationManager.Shared.FireOnResume();
        }
    }
}
