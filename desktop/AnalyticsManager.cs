/*
 * Sends analytics through a FirebaseAnalyzer and, on iOS, bases tracking consent on the platform's
 * stored answer: TrackingAllowed stays null until AskIfAllowedToTrackAsync stores the reply, so
 * NeedToAskIfAllowedToTrack holds until then. Off iOS every member defers to the base manager.
 */
using System.Threading.Tasks;
using NorsaDex.Stubs;
using Xamarin.Essentials;

namespace NorsaDex.Desktop
{
    /// <summary>
    /// Sends to Firebase; on iOS tracking waits for the device's tracking prompt.
    /// </summary>
    public class AnalyticsManager : Managers.AnalyticsManager
    {
        public AnalyticsManager()
        {
            analyzers.Add(new FirebaseAnalyzer());
        }

        static bool IsIOS => DeviceInfo.Platform == DevicePlatform.iOS;

        /// <summary>
        /// Only true allows tracking; null (not yet asked) and false both refuse it.
        /// </summary>
        public override bool AllowTracking => IsIOS ? ConsolePlatform.Current.TrackingAllowed == true : base.AllowTracking;

        public override bool NeedToAskIfAllowedToTrack => IsIOS ? ConsolePlatform.Current.TrackingAllowed == null : base.NeedToAskIfAllowedToTrack;

        public override async Task AskIfAllowedToTrackAsync()
        {
            if (IsIOS)
                ConsolePlatform.Current.TrackingAllowed = await ConsolePlatform.Current.AskAsync("Allow NorsaDex to track your activity across other companies' apps and websites?");
            else
                await base.AskIfAllowedToTrackAsync();
        }
    }
}
