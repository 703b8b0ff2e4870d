// Stand-in for Xamarin.Essentials, the phone's device APIs, which have no working build off a phone.
// Only the members that NorsaDex calls. The platform comes from the setting NORSADEX_PLATFORM
// (Android by default, or iOS); the browser, the main thread and the secure store are this machine's.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public sealed class DevicePlatform
    {
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public override string ToString() => name;
    }

    public sealed class DeviceIdiom
    {
        public static DeviceIdiom Phone { get; } = new DeviceIdiom();

        public override string ToString() => "Phone";
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform =>
            string.Equals(Environment.GetEnvironmentVariable("NORSADEX_PLATFORM"), "iOS", StringComparison.OrdinalIgnoreCase)
                ? DevicePlatform.iOS : DevicePlatform.Android;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public static class AppInfo
    {
        public static string VersionString => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// The device's store, kept in memory for the life of the process.
    /// </summary>
    public static class SecureStorage
    {
        static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public static Task<string> GetAsync(string key) => Task.FromResult(values.TryGetValue(key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            values[key] = value;
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => values.TryRemove(key, out _);
    }

    /// <summary>
    /// The console is read on one thread, which is the main thread: actions run at once, as they do
    /// on a phone when already on its main thread.
    /// </summary>
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => action();
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine($"browser: open {uri}");
            return Task.CompletedTask;
        }
    }
}
