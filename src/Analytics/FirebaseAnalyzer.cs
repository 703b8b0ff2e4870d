/*
 * Adds an event-cleaning step to the analytics base before each event is sent on.
 * LogEventToAnalytics trims the event name and every parameter key to 40 characters and every
 * value to 100. Names and keys also have non-alphanumeric characters replaced. The cleaned event
 * then goes to the abstract LogRestrictedEvent, which the concrete backend implements. An event
 * whose name is null or empty is dropped and never reaches the backend.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NorsaDex.Analytics
{
    public abstract class FirebaseAnalyzer : Analyzer
    {
        protected abstract void LogRestrictedEvent(string restrictedEventName, IDictionary<string, string> restrictedData);


        // https://developers.google.com/gtagjs/devguide/linking#restrictions 
        const int eventNameAndParameterKeyLimit = 40;
        /// <summary>
        /// Values are only shortened; unlike names and keys, their characters are never replaced.
        /// </summary>
        const int parameterValueLimit = 100;
        static Regex notAlphaNumericRegex = new Regex("[^0-9a-zA-Z]");

        protected override void LogEventToAnalytics(string eventName, IDictionary<string, string> data)
        {
            var restrictedEventName = RestrictString(eventName, eventNameAndParameterKeyLimit, true);
            // A null or empty name stays that way after RestrictString, so the event is dropped
            // here.
            if (restrictedEventName == null || restrictedEventName == "")
            {
                return;
            }
            var restrictedData = RestrictKeyValues(data);

            LogRestrictedEvent(restrictedEventName, restrictedData);
        }

        IDictionary<string, string> RestrictKeyValues(IDictionary<string, string> parameters)
        {
            // Returns null, not an empty map, so the backend must accept a null parameter set.
            if (parameters == null || parameters.Count == 0)
            {
                return null;
            }

            var restrictedParameters = new Dictionary<string, string>();

            foreach (var key in parameters.Keys)
            {
                string value;
                if (parameters.TryGetValue(key, out value))
                {
                    var restrictedKey = RestrictString(key, eventNameAndParameterKeyLimit, true);
                    if (restrictedKey != null && restrictedKey != "")
                    {
                        var restrictedValue = RestrictString(value, parameterValueLimit, false);
                        // Add throws on a repeated key, so input keys must stay distinct after
                        // restriction; "a b" and "a-b" both become "a_b".
                        restrictedParameters.Add(restrictedKey, restrictedValue);
                    }
                }
            }

            return restrictedParameters;
        }

        string RestrictString(string str, int characterLimit, bool isAlphaNumericOnly)
        {
            if (str == null || str.Length == 0)
            {
                return str;
            }

            // Truncation runs before replacement, so the limit counts original characters; each
            // replaced character is one-for-one and the length does not change.
            string restrictedString = str.Length > characterLimit ? str.Substring(0, characterLimit) : str;

            if (isAlphaNumericOnly)
            {
                // Example: " page view!" becomes "_page_view_", and the leading-underscore rule
                // then turns it into "Xpage_view_". A leading digit is kept.
                restrictedString = notAlphaNumericRegex.Replace(restrictedString, "_");
                if (restrictedString.StartsWith("_"))
                {
                    restrictedString = "X" + restrictedString.Substring(1); // replacing a non-alpha first character with X
                }
            }

            return restrictedString;
        }
    }
}
