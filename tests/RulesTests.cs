/*
 * Checks the shared managers: analytics fan-out and event-name cleanup, typed remote config reads
 * with their defaults, recovery from a failed config load, and the biometrics prompt and stored
 * login. Each test opens an AppRun first, which captures output through Printed and Output and
 * answers console prompts through Send. Nested subclasses inject failing analyzers or a failing
 * config load, so error paths can run without outside services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorsaDex.Analytics;
using FirebaseAnalyzer = NorsaDex.Desktop.FirebaseAnalyzer;
using NorsaDex.Managers;
using Xunit;

namespace NorsaDex.Tests
{
    /// <summary>
    /// The rules the app rests on: analytics, remote config and biometrics.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Fills the protected analyzers list directly, so the test controls which analyzers
        /// receive each call.
        /// </summary>
        class FanOut : Managers.AnalyticsManager
        {
            public FanOut(params Analyzer[] list) => analyzers.AddRange(list);
        }

        /// <summary>
        /// Throws from both the launch and the event call, so the fan-out must survive a failing
        /// analyzer in either path.
        /// </summary>
        class FailingAnalyzer : FirebaseAnalyzer
        {
            public override void OnLaunch() => throw new System.InvalidOperationException();

            public override void LogCustomEvent(string eventName, IDictionary<string, string> data) => throw new System.InvalidOperationException();
        }

        [Fact]
        public void Analytics_FanOutSkipsAFailingAnalyzer()
        {
            using var app = new AppRun();
            var manager = new FanOut(new FailingAnalyzer(), new FirebaseAnalyzer());
            // Printed returns only the output written during the action; the second, working
            // analyzer must still log after the first one throws.
            Assert.Contains("analytics: Launch", app.Printed(manager.OnLaunch));
            Assert.Contains("analytics: ReviewRequested", app.Printed(() => manager.LogEvent(CustomEventType.ReviewRequested)));
        }

        [Theory]
        [InlineData("false", false)]
        [InlineData("true", true)]
        public void Analytics_TestInstallSendsOnlyWhenRemoteConfigAllows(string flag, bool sent)
        {
            // The listed device id marks this run as a test install, as the injected True shows,
            // and the flag then decides whether events go out.
            using var app = new AppRun(remoteConfig: $"{{\"androidTestDeviceIds\": [\"device-1\"], \"plpShouldSendEventsForTestInstalls\": {flag}}}");
            Assert.Contains("injectIsTestInstall('True')", app.Output);
            Assert.Equal(sent, app.Send("{\"commandType\":\"REQUEST_REVIEW\"}").Contains("analytics: ReviewRequested"));
        }

        [Fact]
        public void Firebase_CutsAndCleansNamesKeysAndValues()
        {
            using var app = new AppRun();
            // The 50-character name "_my event-" plus 40 e's comes out as "Xmy_event_" plus 30
            // e's, which is 40 characters; the key "the key!" becomes "the_key_", the
            // 120-character value is cut to 100, and the empty key is dropped.
            var printed = app.Printed(() => Managers.AnalyticsManager.Instance.LogEvent("_my event-" + new string('e', 40),
                new Dictionary<string, string> { { "the key!", new string('v', 120) }, { "", "dropped" } }));
            Assert.Contains($"analytics: Xmy_event_{new string('e', 30)} {{\"the_key_\":\"{new string('v', 100)}\"}}", printed);
            // An empty event name with null data prints nothing at all.
            Assert.Equal("", app.Printed(() => Managers.AnalyticsManager.Instance.LogEvent("", null)));
        }

        [Fact]
        public void RemoteConfig_TypedReadsOfFetchedValuesAndDefaults()
        {
            // The verbatim text holds four backslashes before the n, yet the string read below
            // returns a real newline.
            using var app = new AppRun(remoteConfig: @"{""plpFetchDuration"": 60, ""plpPrimaryBlue"": ""one\\\\ntwo"",
                ""plpShouldSendEventsForTestInstalls"": ""sometimes"", ""plpUrlPathsToOpenExternally"": [""/pdf/""]}");
            Assert.Equal(60, RemoteConfigKey.plpFetchDuration.ValueAsInt());
            Assert.Equal("one\ntwo", RemoteConfigKey.plpPrimaryBlue.ValueAsString());
            // "sometimes" is not a boolean, so the typed read gives null instead of a default.
            Assert.Null(RemoteConfigKey.plpShouldSendEventsForTestInstalls.ValueAsBool());
            Assert.Equal(new[] { "/pdf/" }, RemoteConfigKey.plpUrlPathsToOpenExternally.ValueAsArray());
            // This key and the next are absent from the fetched JSON, so their built-in defaults
            // serve; androidTestDeviceIds has no default and reads as null.
            Assert.Equal(2021.0, RemoteConfigKey.iOSStatusBarViewTag.ValueAsDouble());
            Assert.Contains("yodlee.com", RemoteConfigKey.plpUrlPathsToOpenInternally.ValueAsArray());
            Assert.Null(RemoteConfigKey.androidTestDeviceIds.ValueAsArray());
        }

        [Fact]
        public void RemoteConfig_BrokenFileIsLoggedAndTheDefaultsServe()
        {
            // Malformed JSON is logged, yet the page still loads and plpFetchDuration falls back
            // to 3600.
            using var app = new AppRun(remoteConfig: "{ broken");
            Assert.Contains("analytics: RemoteConfigLoadError", app.Output);
            Assert.Contains("PAGE LOADED https://app.plp.example/?plpmobileapp=true", app.Output);
            Assert.Equal(3600, RemoteConfigKey.plpFetchDuration.ValueAsInt());
        }

        class FailingRemoteConfig : Managers.RemoteConfigManager
        {
            /// <summary>
            /// Throws synchronously rather than returning a faulted task.
            /// </summary>
            protected override Task InitializeInternalAsync() => throw new IOException("fetch failed");
            protected override string GetValueForKey(RemoteConfigKey key) => null;
        }

        [Fact]
        public void RemoteConfig_AFailedLoadEndsTheWaitAndALaterCallLoadsAgain()
        {
            using var app = new AppRun();
            var manager = new FailingRemoteConfig();
            var load = manager.InitializeAsync();
            // The failed load has already ended, so anyone waiting is released at once, and the
            // next InitializeAsync returns a new task, which means the failure is not cached.
            Assert.True(load.IsCompleted);
            Assert.True(manager.WaitIfInitializingAsync().IsCompleted);
            Assert.NotSame(load, manager.InitializeAsync());
        }

        [Fact]
        public async Task Biometrics_CheckTakesThePromptsAnswerAndTheLoginIsSavedAndCleared()
        {
            using var app = new AppRun();
            var manager = Managers.BiometricsManager.Instance;
            // Each check shows a y/n prompt; y resolves it true and n resolves it false.
            var check = manager.DoBiometricsCheck();
            Assert.Contains("(y/n)", app.Output);
            app.Send("y");
            Assert.True(await check);
            check = manager.DoBiometricsCheck();
            app.Send("n");
            Assert.False(await check);
            // A caller that checks again when cancelled, its continuation run inline as on the UI thread.
            async Task<bool> CheckAgainIfCancelled() => await manager.DoBiometricsCheck() || await manager.DoBiometricsCheck();
            Assert.True(await Task.Run(() =>
            {
                // The first answer, n, cancels the first check and the retry takes y; WaitAsync
                // turns a hang into a failure after five seconds instead of blocking the test.
                var retried = CheckAgainIfCancelled();
                app.Send("n");
                app.Send("y");
                return retried.WaitAsync(TimeSpan.FromSeconds(5));
            }));

            // An empty password is saved and read back as empty rather than null, while clearing
            // leaves both fields null.
            await manager.SaveLoginInfo(new Managers.BiometricsManager.BiometricsLoginInfo { Username = "ann", Password = "" });
            var saved = await manager.GetLoginInfo();
            Assert.Equal(("ann", ""), (saved.Username, saved.Password));
            await manager.ClearLoginInfo();
            saved = await manager.GetLoginInfo();
            Assert.Equal((null, null), (saved.Username, saved.Password));
        }
    }
}
