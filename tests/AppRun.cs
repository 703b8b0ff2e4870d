using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NorsaDex.Desktop;
using NorsaDex.Stubs;
using Xunit;

// The app's managers and the platform are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorsaDex.Tests
{
    /// <summary>
    /// Starts the app as Program does, with the given settings, and reads what it prints.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        static readonly TextWriter stdout = Console.Out;
        readonly StringWriter output = new StringWriter();

        public ConsolePlatform Platform { get; }

        /// <param name="remoteConfig">The fetched values as JSON; null: the shipped remote-config.json.</param>
        public AppRun(string platform = "Android", string remoteConfig = null, bool qa = false, string deviceId = "device-1")
        {
            Environment.SetEnvironmentVariable("NORSADEX_PLATFORM", platform);
            Environment.SetEnvironmentVariable("NORSADEX_QA", qa ? "true" : null);
            Environment.SetEnvironmentVariable("NORSADEX_DEVICE_ID", deviceId);
            string path = null;
            if (remoteConfig != null)
            {
                path = Path.GetTempFileName();
                File.WriteAllText(path, remoteConfig);
            }
            Environment.SetEnvironmentVariable("NORSADEX_REMOTE_CONFIG", path);
            Console.SetOut(TextWriter.Synchronized(output));
            Platform = Program.Start();
            if (platform == "Android")
                WaitFor("injectDeviceTokens(");
        }

        public string Output => output.ToString();

        /// <summary>
        /// What the app printed while the action ran.
        /// </summary>
        public string Printed(Action action)
        {
            var start = Output.Length;
            action();
            return Output.Substring(start);
        }

        /// <summary>
        /// Hands the platform one input line and gives what the app printed.
        /// </summary>
        public string Send(string line) => Printed(() => Platform.Handle(line));

        public void WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text) && clock.Elapsed < TimeSpan.FromSeconds(15))
                Thread.Sleep(20);
            Assert.Contains(text, Output);
        }

        public void Dispose()
        {
            Console.SetOut(stdout);
        }
    }
}
