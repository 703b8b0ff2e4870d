// Stand-in for the Firebase Analytics SDK: each event is one line on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using NorsaDex.Analytics;

namespace NorsaDex.Desktop
{
    /// <summary>
    /// Turns each app event into an event name plus string parameters and hands them to
    /// LogEventToAnalytics; what reaches LogRestrictedEvent is printed as one console line.
    /// </summary>
    public class FirebaseAnalyzer : Analytics.FirebaseAnalyzer
    {
        protected override void LogRestrictedEvent(string restrictedEventName, IDictionary<string, string> restrictedData)
        {
            // Null data prints the name alone; otherwise the dictionary follows as JSON, as in
            // analytics: SetUserInfo {"UserId":"u-7"}, the form the tests match.
            Console.WriteLine($"analytics: {restrictedEventName}{(restrictedData == null ? "" : " " + JsonConvert.SerializeObject(restrictedData))}");
        }

        public override void OnLaunch()
        {
            // Launch and Activate carry no parameters.
            LogEventToAnalytics("Launch", null);
        }

        public override void OnActivate()
        {
            LogEventToAnalytics("Activate", null);
        }

        public override void LogCreateAccount(bool success, string data)
        {
            // Success logs the fixed name CreateAccount, failure the CustomEventType name
            // CreateAccountFailed; both carry the data under the key Data.
            LogEventToAnalytics(success ? "CreateAccount" : nameof(CustomEventType.CreateAccountFailed),
                new Dictionary<string, string> { { nameof(EventParameter.Data), data } });
        }

        public override void LogLogin(bool success, string errorDescription, string email)
        {
            // The keys are ErrorMessage then Email, the order the tests expect in a LoginFailed
            // line.
            LogEventToAnalytics(success ? "Login" : nameof(CustomEventType.LoginFailed),
                new Dictionary<string, string> { { nameof(EventParameter.ErrorMessage), errorDescription }, { nameof(EventParameter.Email), email } });
        }

        public override void LogSubscriptionPurchase(decimal price, string currency, bool success, string itemId)
        {
            // Price is written with the invariant culture, so 4.99 prints as "4.99" and never
            // "4,99" whatever the machine's locale.
            LogEventToAnalytics(success ? "Purchase" : nameof(CustomEventType.PurchaseFailed),
                new Dictionary<string, string> { { nameof(EventParameter.ItemId), itemId }, { "Price", price.ToString(CultureInfo.InvariantCulture) }, { "Currency", currency } });
        }

        public override void LogContentView(ContentViewType contentViewType, string content)
        {
            // The event name is the enum member's name, with the content under Data.
            LogEventToAnalytics(contentViewType.ToString(), new Dictionary<string, string> { { nameof(EventParameter.Data), content } });
        }

        public override void LogContentViewWithData(ContentViewType contentViewType, IDictionary<EventParameter, string> data)
        {
            // Keys become enum member names; null data is passed on as null rather than as an
            // empty dictionary.
            LogEventToAnalytics(contentViewType.ToString(), data?.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value));
        }

        public override void SetUserInfo(string userId)
        {
            LogEventToAnalytics(nameof(SetUserInfo), new Dictionary<string, string> { { nameof(EventParameter.UserId), userId } });
        }

        public override void SetUserProperty(string property, string value)
        {
            // The property's own name is the key, so each call logs a one-entry dictionary under
            // the SetUserProperty event.
            LogEventToAnalytics(nameof(SetUserProperty), new Dictionary<string, string> { { property, value } });
        }
    }
}
