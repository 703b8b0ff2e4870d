/*
 * Start-up page painted in the Primary resource colour. Each time it appears, it awaits the
 * analytics tracking-permission prompt, logs a launch event, then swaps the main page for a new
 * AppShell routed to //main.
 */
using System.Threading.Tasks;
using NorsaDex.Managers;
using Xamarin.Forms;

namespace NorsaDex.Views
{
    public class TrackingPage : ContentPage
    {
        public TrackingPage()
        {
            BackgroundColor = (Color)Application.Current.Resources["Primary"];
        }

        private async Task NavigateToWebPageAsync()
        {
            AnalyticsManager.Instance.OnLaunch();

            // The main page must be replaced first, because Shell.Current resolves to the shell
            // set as MainPage and GoToAsync runs on it.
            Application.Current.MainPage = new AppShell();
            await Shell.Current.GoToAsync("//main");
        }

        private async Task AskForTrackingPermissionAsync()
        {
            await AnalyticsManager.Instance.AskIfAllowedToTrackAsync();

            await NavigateToWebPageAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The task is discarded so OnAppearing can stay synchronous; the prompt-then-navigate
            // chain continues after it returns.
            _ = AskForTrackingPermissionAsync();
        }
    }
}
