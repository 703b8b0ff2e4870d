/*
 * Drives the whole app through AppRun: each test starts a fresh run, feeds console lines to the
 * platform and asserts on what is printed by analytics, the page, the screens and the store and
 * browser stubs. Send returns only what one line printed, while Output holds everything since
 * start.
 */
using Xunit;

namespace NorsaDex.Tests
{
    /// <summary>
    /// What the app does, started as Program starts it and driven through the console platform.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void Launch_LoadsProductionSiteAfterRemoteConfigAndHandsThePageItsDetails()
        {
            // On Android AppRun returns only after the page has been handed its device tokens, so
            // the launch output is complete here.
            using var app = new AppRun();
            var output = app.Output;
            Assert.Contains("analytics: Launch", output);
            // IndexOf gives -1 for a missing line, so the range check fails when
            // RemoteConfigLoaded is absent and when it comes after the page-load line.
            Assert.InRange(output.IndexOf("analytics: RemoteConfigLoaded"), 0, output.IndexOf("PAGE LOADED https://app.plp.example/?plpmobileapp=true"));
            Assert.Contains("analytics: WebNavigation {\"Url\":\"https://app.plp.example/?plpmobileapp=true\"}", output);
            Assert.Contains("page: JSBridge.Controller.injectGlobalMobileUI('Android')", output);
            Assert.Contains("page: JSBridge.Controller.injectIsTestInstall('False')", output);
            // The expected token comes from the same PushToken the app uses, so the test does not
            // depend on the hash's value.
            Assert.Contains($"page: JSBridge.Controller.injectDeviceTokens('device-1', '{app.Platform.PushToken("device-1")}')", output);
        }

        [Fact]
        public void Launch_WithQaSettingLoadsQaSite()
        {
            // qa: true sets NORSADEX_QA, which switches the site to the QA host.
            using var app = new AppRun(qa: true);
            Assert.Contains("PAGE LOADED https://qa.plp.example/?plpmobileapp=true", app.Output);
        }

        /// <summary>
        /// Each row runs the iOS launch once with a tracking answer and whether the user should
        /// then be set.
        /// </summary>
        [Theory]
        [InlineData("y", true)]
        [InlineData("n", false)]
        public void LaunchOnIos_AsksForTrackingFirstAndTheAnswerGatesTheUser(string answer, bool userSet)
        {
            // On iOS AppRun does not wait, so the test waits itself.
            using var app = new AppRun("iOS");
            // Once the y/n prompt is printed, the tracking question is pending and no Launch event
            // has been logged yet.
            app.WaitFor("(y/n)");
            Assert.Contains("screen: TrackingPage", app.Output);
            Assert.DoesNotContain("analytics: Launch", app.Output);
            // The answer is the next handled line, which completes the prompt.
            app.Send(answer);
            app.WaitFor("injectDeviceTokens(");
            Assert.Contains("analytics: Launch", app.Output);
            Assert.Contains("screen: WebPage at //main", app.Output);
            // This verbatim string expects backslash-escaped quotes, unlike the Android test's
            // plain quotes.
            Assert.Contains(@"injectGlobalMobileUI(\'iOS\')", app.Output);
            var printed = app.Send("{\"commandType\":\"USER_ID_RECEIVED\",\"userId\":\"u-7\"}");
            // With y the user id reaches analytics; with n the same command prints no SetUserInfo.
            Assert.Equal(userSet, printed.Contains("analytics: SetUserInfo {\"UserId\":\"u-7\"}"));
        }

        [Fact]
        public void Links_ExternalOpenInTheBrowserAndInternalLoadInThePage()
        {
            using var app = new AppRun();
            var external = app.Send("open https://Example.com/Terms");
            // The logged URL is fully lower-cased, Example.com/Terms becoming example.com/terms.
            Assert.Contains("analytics: OpeningLinkInExternalBrowser {\"Url\":\"https://example.com/terms\"}", external);
            // The browser line has the host in lower case but keeps the path's case, /Terms.
            Assert.Contains("browser: open https://example.com/Terms", external);
            // An external link must not load in the page.
            Assert.DoesNotContain("PAGE LOADED", external);
            // A link on the app's own host loads in the page.
            Assert.Contains("PAGE LOADED https://app.plp.example/account", app.Send("open https://app.plp.example/account"));
        }

        [Fact]
        public void UserIdReceived_SetsTheAnalyticsUser()
        {
            using var app = new AppRun();
            Assert.Contains("analytics: SetUserInfo {\"UserId\":\"u-1\"}", app.Send("{\"commandType\":\"USER_ID_RECEIVED\",\"userId\":\"u-1\"}"));
        }

        [Fact]
        public void RequestReview_ShowsTheStorePromptAndIsLogged()
        {
            using var app = new AppRun();
            var printed = app.Send("{\"commandType\":\"REQUEST_REVIEW\"}");
            Assert.Contains("analytics: ReviewRequested", printed);
            Assert.Contains("store: review prompt shown", printed);
        }

        [Fact]
        public void RequestPushNotifications_HandsThePageTheDeviceTokens()
        {
            using var app = new AppRun();
            Assert.Contains($"page: JSBridge.Controller.injectDeviceTokens('device-1', '{app.Platform.PushToken("device-1")}')",
                app.Send("{\"commandType\":\"REQUEST_PUSH_NOTIFICATIONS\"}"));
        }

        [Fact]
        public void AnalyticsCommands_AreLoggedAndOthersAreUnknownOrDropped()
        {
            using var app = new AppRun();
            // The bridge's errorDescription and emailAddress land under ErrorMessage and Email.
            Assert.Contains("analytics: LoginFailed {\"ErrorMessage\":\"bad password\",\"Email\":\"ann@example.com\"}",
                app.Send("{\"commandType\":\"LOGIN\",\"success\":false,\"errorDescription\":\"bad password\",\"emailAddress\":\"ann@example.com\"}"));
            Assert.Contains("analytics: CreateAccount {\"Data\":\"pro\"}", app.Send("{\"commandType\":\"ACCOUNT_CREATED\",\"success\":true,\"data\":\"pro\"}"));
            // WEB_ANALYTICS takes eventName as the event and passes data's entries through.
            Assert.Contains("analytics: ScreenViewed {\"Screen\":\"home\"}",
                app.Send("{\"commandType\":\"WEB_ANALYTICS\",\"eventName\":\"ScreenViewed\",\"data\":{\"Screen\":\"home\"}}"));
            // The unknown command type is logged; the assertion leaves the rest of the JSON open.
            Assert.Contains("analytics: UnknownBridgeCommand {\"CommandType\":\"DANCE\"", app.Send("{\"commandType\":\"DANCE\"}"));
            // A message with no commandType prints nothing at all.
            Assert.Equal("", app.Send("{\"userId\":\"u-2\"}"));
        }

        [Fact]
        public void SleepAndResume_ReachThePage()
        {
            using var app = new AppRun();
            // sleep reaches the page as onSleep.
            Assert.Contains("page: JSBridge.Controller.onSleep()", app.Send("sleep"));
            var resumed = app.Send("resume");
            Assert.Contains("page: JSBridge.Controller.onResume()", resumed);
            // Resume also logs Activate through the OnResume handler that Program sets up.
            Assert.Contains("analytics: Activate", resumed);
        }
    }
}
