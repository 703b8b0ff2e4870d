/*
 * Lists the remote config keys, each carrying its fallback value in a DefaultValue attribute. The
 * extension methods read that fallback through reflection and read live values through the manager
 * singleton. The abstract manager leaves loading and raw lookup to a platform subclass, and shares
 * one pending load among concurrent InitializeAsync callers. It converts the raw strings into
 * ints, doubles, bools or string arrays, and returns null whenever a value is missing or does not
 * convert. DefaultsDictionary gives subclasses a map from key name to fallback value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorsaDex.Managers
{
    /// <summary>
    /// Holds any object, including arrays, so one attribute type serves string, number, bool and
    /// list keys.
    /// </summary>
    public class DefaultValueAttribute : Attribute
    {
        public Object DefaultValue { get; }

        public DefaultValueAttribute(Object defaultValue)
        {
            DefaultValue = defaultValue;
        }
    }

    /// <summary>
    /// A key without a DefaultValue attribute gets a null default from DefaultValue() and in
    /// DefaultsDictionary.
    /// </summary>
    public enum RemoteConfigKey
    {
        [DefaultValue("")]
        androidTestDeviceIds,
        [DefaultValue(3600)]
        plpFetchDuration, // seconds
        [DefaultValue(false)]
        plpShouldSendEventsForTestInstalls,
        [DefaultValue("https://qa.plp.example/?plpmobileapp=true")]
        plpQAPLPUrl,
        [DefaultValue("https://app.plp.example/?plpmobileapp=true")]
        plpProdPLPUrl,
        [DefaultValue("http://qa.enterprise.example/enterprise/v1")]
        plpQAEnterpriseUrl,
        [DefaultValue("https://api.enterprise.example/enterprise/v1")]
        plpProdEnterpriseUrl,
        [DefaultValue(new string[] { "app.plp.example", "qa.plp.example", "-agreement/", "/agreements/", "/ecomab/", "yodlee.com", "fl4.prod.yodlee.com", "fl4.preprod.yodlee.com" })]
        plpUrlPathsToOpenInternally,
        [DefaultValue(new string[] { "://" })]
        plpUrlPathsToOpenExternally,
        [DefaultValue("#2a529d")]
        plpPrimaryBlue,
        [DefaultValue(2021)]
        iOSStatusBarViewTag,
        [DefaultValue("com.pelrirel.plp")]
        productIdPrefix
    };

    public static class RemoteConfigKeysExtensions
    {
        public static Object DefaultValue(this RemoteConfigKey key)
        {
            var defaultAttribute = GetDefaultValueAttribute(key);

            // Arrays are turned into JSON text so that they match the form ArrayValue parses; the
            // "://" list becomes ["://"]. Other types are returned as they are, and a missing
            // attribute gives null.
            return defaultAttribute?.DefaultValue.GetType().IsArray == true ? JsonConvert.SerializeObject(defaultAttribute.DefaultValue) : defaultAttribute?.DefaultValue;
        }

        private static DefaultValueAttribute GetDefaultValueAttribute(RemoteConfigKey key)
        {
            // The key must be a defined member: an undefined numeric value gives a name GetMember
            // cannot find, and [0] then throws.
            var memInfo = typeof(RemoteConfigKey).GetMember(key.ToString())[0];

            return (DefaultValueAttribute)Attribute.GetCustomAttribute(memInfo, typeof(DefaultValueAttribute));
        }

        /// <summary>
        /// These helpers all read through RemoteConfigManager.Instance, so
        /// ApplicationManager.Shared must already hold a manager.
        /// </summary>
        public static string ValueAsString(this RemoteConfigKey key)
        {
            return RemoteConfigManager.Instance.StringValue(key);
        }

        public static int? ValueAsInt(this RemoteConfigKey key)
        {
            return RemoteConfigManager.Instance.IntValue(key);
        }

        public static double? ValueAsDouble(this RemoteConfigKey key)
        {
            return RemoteConfigManager.Instance.DoubleValue(key);
        }

        public static bool? ValueAsBool(this RemoteConfigKey key)
        {
            return RemoteConfigManager.Instance.BoolValue(key);
        }

        public static IEnumerable<string> ValueAsArray(this RemoteConfigKey key)
        {
            return RemoteConfigManager.Instance.ArrayValue(key);
        }
    }

    public abstract class RemoteConfigManager
    {
        /// <summary>
        /// Not cached here; each access asks ApplicationManager.Shared again.
        /// </summary>
        public static RemoteConfigManager Instance => ApplicationManager.Shared.RemoteConfigManager;
        /// <summary>
        /// Non-null only while a load is running; DoInitialization clears it when the load ends.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<object> InitializationSource;

        protected abstract System.Threading.Tasks.Task InitializeInternalAsync();
        protected abstract string GetValueForKey(RemoteConfigKey key);

        public System.Threading.Tasks.Task InitializeAsync()
        {
            var pending = InitializationSource;
            if (pending != null)
            {
                // A second caller during a running load gets the same task instead of starting
                // another load.
                return pending.Task;
            }

            // The local copy is returned because the field may already be null by the return line.
            var initializationSource = InitializationSource = new System.Threading.Tasks.TaskCompletionSource<object>();

            AnalyticsManager.Instance.SetUserProperty("isTestInstall", SettingsManager.Instance.IsTestInstall.ToString());

            // Not awaited; loading may end, and clear InitializationSource, before the lines below.
            DoInitialization();

            AnalyticsManager.Instance.SetUserProperty("isTestInstall", SettingsManager.Instance.IsTestInstall.ToString());

            return initializationSource.Task;
        }

        async System.Threading.Tasks.Task DoInitialization()
        {
            try
            {
                await InitializeInternalAsync();
            }
            finally
            {
                // Completing and clearing the source, even when loading fails, lets waiters go on
                // with the defaults, WaitIfInitializingAsync return at once afterwards, and a later
                // call load again.
                InitializationSource?.SetResult(null);
                InitializationSource = null;
            }
        }

        public System.Threading.Tasks.Task WaitIfInitializingAsync()
        {
            // Task.Delay(0) is an already-completed task, so callers can always await the result.
            return InitializationSource?.Task ?? System.Threading.Tasks.Task.Delay(0);
        }

        public string StringValue(RemoteConfigKey key)
        {
            var value = GetValueForKey(key);

            // Turns the three characters backslash, backslash, n into a newline, so a remote value
            // a\\nb becomes two lines; a missing key stays null.
            return value?.Replace("\\\\n", "\n");
        }

        public int? IntValue(RemoteConfigKey key)
        {
            try
            {
                var value = StringValue(key);

                // Convert.ToInt32 uses the current culture. "3600" gives 3600, while "abc" or an
                // out-of-range number throws and is turned into null.
                return (value == null) ? (int?)null : Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        public double? DoubleValue(RemoteConfigKey key)
        {
            try
            {
                var value = StringValue(key);

                // The invariant culture makes "1.5" parse as 1.5 even on a device whose locale
                // uses a comma as the decimal separator.
                return (value == null) ? (double?)null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        public bool? BoolValue(RemoteConfigKey key)
        {
            try
            {
                var value = StringValue(key);

                // Accepts "true" or "false" in any letter case; "1" or "yes" throws, so the result
                // is null.
                return (value == null) ? (bool?)null : Convert.ToBoolean(value);
            }
            catch
            {
                return null;
            }
        }

        public IEnumerable<string> ArrayValue(RemoteConfigKey key)
        {
            try
            {
                var value = StringValue(key);

                // A null value or malformed JSON throws inside the try, so both give null.
                return JsonConvert.DeserializeObject<string[]>(value);
            }
            catch
            {
                return null;
            }
        }

        protected Dictionary<object, object> DefaultsDictionary()
        {
            var dict = new Dictionary<object, object>();
            foreach (RemoteConfigKey item in Enum.GetValues(typeof(RemoteConfigKey)))
            {
                // Keys are the enum member names as strings; array defaults appear as JSON text,
                // because DefaultValue() converts them.
                dict.Add(item.ToString(), item.DefaultValue());
            }

            return dict;
        }
    }

}
