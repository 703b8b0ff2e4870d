/*
 * Forwards lifecycle, login, account, purchase, content-view and custom analytics events to a list
 * of analyzers that subclasses fill, giving each analyzer its own try so a failure in one does not
 * stop the rest. Most methods skip analyzers whose IsEnabled returns false, but SetUserInfo and
 * SetUserProperty call every analyzer, and SetUserInfo is instead gated as a whole by
 * AllowTracking. The enum-based LogEvent overloads turn names and keys into strings and all end in
 * the string overload. Successful subscription purchases also emit derived purchase events through
 * LogEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorsaDex.Analytics;
using Xamarin.Essentials;

namespace NorsaDex.Managers
{
    public abstract class AnalyticsManager
    {
        /// <summary>
        /// Resolved on each access through ApplicationManager.Shared, so the concrete subclass held
        /// there decides which analyzers receive events.
        /// </summary>
        public static AnalyticsManager Instance => ApplicationManager.Shared.AnalyticsManager;

        /// <summary>
        /// Starts empty and nothing in this class adds to it, so with no subclass entries every
        /// method here does nothing; analyzers see each event in list order.
        /// </summary>
        protected List<Analyzer> analyzers;

        public AnalyticsManager()
        {
            analyzers = new List<Analyzer>();
        }
        
        public void OnLaunch()
        {
            // A failing analyzer is reported on the console and the loop moves on to the next one.
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.OnLaunch();
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions. You never know. :)
                    Console.WriteLine("Failed to launch:" + analyzer.GetType().Name);
                }
            }
        }

        public void OnActivate()
        {
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.OnActivate();
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions. You never know. :)
                    Console.WriteLine("Failed to activate:" + analyzer.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Sends an empty dictionary rather than null, so analyzers always get a parameter map from
        /// this overload.
        /// </summary>
        public void LogEvent(CustomEventType customEventType)
        {
            LogEvent(customEventType, new Dictionary<EventParameter, string>());
        }

        /// <summary>
        /// e.g. (ProductPurchased, ItemId, "x") reaches analyzers as event "ProductPurchased" with
        /// {"ItemId": "x"}.
        /// </summary>
        public void LogEvent(CustomEventType customEventType, EventParameter eventParameter, string value)
        {
            LogEvent(customEventType, new Dictionary<EventParameter, string>
            {
                { eventParameter, value }
            });
        }

        public void LogEvent(CustomEventType customEventType, IDictionary<EventParameter, string> data)
        {
            var customEventString = customEventType.ToString();
            // Keys become their enum names; a null data passes through as null instead of an empty
            // map, so analyzers must accept a null dictionary here.
            var eventData = data?.Keys.ToDictionary(key => key.ToString(), key => data[key]);
            LogEvent(customEventString, eventData);
        }
        
        public void LogEvent(string customEventString, IDictionary<string, string> data)
        {
            // Unlike the other loops, the console message includes the exception text.
            foreach (var analyzer in analyzers.Where(analyzer => analyzer.IsEnabled()))
            {
                try
                {
                    analyzer.LogCustomEvent(customEventString, data);
                }
                catch (Exception e)
                {
                    // Ignore analytics exceptions. You never know. :)
                    Console.WriteLine("Failed to log event:" + customEventString + " on "+analyzer.GetType().Name +" with exception: "+e.ToString());
                }
            }
        }
        
        public void LogCreateAccount(bool success, string data)
        {
            // Failures from LogCreateAccount and LogLogin are swallowed with no console output.
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.LogCreateAccount(success, data);
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions.  You never know. :)
                }
            }
        }
        
        public void LogLogin(bool success, string errorDescription, string email)
        {
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.LogLogin(success, errorDescription, email);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// One try surrounds the whole body, so an exception from any analyzer or from the id
        /// handling ends the method silently and skips every later step.
        /// </summary>
        public void LogSubscriptionPurchase(decimal price, string currency, bool success, string itemId)
        {
            try
            {
                foreach (var analyzer in analyzers.Where(analyzer => analyzer.IsEnabled()))
                {
                    analyzer.LogSubscriptionPurchase(price, currency, success, itemId);
                }

                // Failed purchases stop after the analyzer calls, with none of the derived events
                // below.
                if (!success) return;
                
                var parameters = new Dictionary<EventParameter, string>
                {
                    {EventParameter.ItemId, itemId}
                };

                LogEvent(CustomEventType.ProductPurchased, parameters);
                // Any item id containing "trial", in any letter case, counts as a trial; every
                // other id counts as a direct purchase.
                LogEvent(itemId.Contains("trial", StringComparison.OrdinalIgnoreCase) 
                    ? CustomEventType.ProductPurchasedTrial : CustomEventType.ProductPurchasedDirect, parameters);
                
                // Takes the segment after the first occurrence of the configured prefix; e.g. with
                // a prefix "pro." the id "pro.monthly" splits to ["", "monthly"] and logs
                // "Purchasedmonthly". An id without the prefix yields one element, so index 1
                // throws and the catch ends the method; Split never returns null, so the
                // null-conditional has no effect.
                var productLength = itemId.Split(RemoteConfigKey.productIdPrefix.ValueAsString())?[1];
                // An id ending with the prefix gives an empty segment, which passes this check and
                // logs an event named just "Purchased".
                if (productLength != null)
                {
                    // Uses the string overload because the event name is built at run time; the
                    // key is written as the enum name so it matches the other purchase events.
                    LogEvent("Purchased"+productLength,  new Dictionary<string, string>
                    {
                        {EventParameter.ItemId.ToString(), itemId}
                    });
                }
            }
            catch (Exception)
            {
            }
        }
        
        public void LogContentView(ContentViewType contentViewType, string content)
        {
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.LogContentView(contentViewType, content);
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions. You never know. :)
                }
            }
        }

        /// <summary>
        /// The enum-keyed dictionary reaches analyzers unchanged, without the string conversion
        /// LogEvent does.
        /// </summary>
        public void LogContentViewWithData(ContentViewType contentViewType, IDictionary<EventParameter, string> data)
        {
            foreach (var analyzer in analyzers)
            {
                if (!analyzer.IsEnabled()) continue;
                try
                {
                    analyzer.LogContentViewWithData(contentViewType, data);
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions. You never know. :)
                }
            }
        }

        /// <summary>
        /// Send UserId value to analytics services so events can be tied to that user
        /// </summary>
        public void SetUserInfo(string userId)
        {
            // This is the only method that consults AllowTracking; when it is false no analyzer
            // gets the id.
            if (!AllowTracking) return;
            
            // IsEnabled is not checked, so disabled analyzers also receive the id.
            foreach (var analyzer in analyzers)
            {
                try
                {
                    analyzer.SetUserInfo(userId);
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions.  You never know. :)
                }
            }
        }

        /// <summary>
        /// Set custom user property in analytics
        /// </summary>
        public void SetUserProperty(string property, string value)
        {
            // Neither AllowTracking nor IsEnabled is checked here.
            foreach (var analyzer in analyzers)
            {
                try
                {
                    analyzer.SetUserProperty(property, value);
                }
                catch (Exception)
                {
                    // Ignore analytics exceptions.  You never know. :)
                }
            }
        }

        /// <summary>
        /// Subclasses override this to block SetUserInfo; the base allows it.
        /// </summary>
        public virtual bool AllowTracking => true;
        
        /// <summary>
        /// The base reports that no permission prompt is needed.
        /// </summary>
        public virtual bool NeedToAskIfAllowedToTrack => false;

        public virtual async Task AskIfAllowedToTrackAsync()
        {
            // override and ask user for permission if they allow us to track them
            await Task.Delay(0);
        }
    }
}
