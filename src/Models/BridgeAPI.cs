/*
 * Connects a hosted web page to native code in both directions. Outgoing calls, including app
 * sleep and resume notices, are built as JavaScript calls on JSBridge.Controller and handed to an
 * executor that must be assigned through the interface before any of them run. Incoming JSON
 * messages arrive through InvokeAction, are logged to analytics, then dispatched by commandType:
 * purchase, user-id, review and push requests go to the action handler on the main thread, while
 * login, account-creation and web-analytics messages go straight to AnalyticsManager on the
 * calling thread.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NorsaDex.Analytics;
using NorsaDex.Controls;
using NorsaDex.Managers;
using Xamarin.Essentials;

namespace NorsaDex.Models
{
    public class BridgeAPI : IBridgeAPI
    {
        #region Definitions

        /// <summary>
        /// Matched against the incoming commandType with an exact, case-sensitive string
        /// comparison.
        /// </summary>
        private static class ActionTypes
        {
            public const string UserIdReceived = "USER_ID_RECEIVED";
            public const string DoProductPurchase = "DO_PRODUCT_PURCHASE";
            public const string RequestReview = "REQUEST_REVIEW";
            public const string RequestPushNotifications = "REQUEST_PUSH_NOTIFICATIONS";
            public const string Login = "LOGIN";
            public const string AccountCreated = "ACCOUNT_CREATED";
            public const string WebAnalytics = "WEB_ANALYTICS";
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null until set through IBridgeAPI.BridgeExecutor; every outgoing call and both lifecycle
        /// handlers use it unchecked, so it must be set before the first Send call or lifecycle
        /// event.
        /// </summary>
        private IBridgeExecutor _executor;
        IBridgeExecutor IBridgeAPI.BridgeExecutor
        {
            get => _executor;
            set => _executor = value;
        }

        private IBridgeActionHandler BridgeActionHandler { get; set; }

        #endregion

        #region Initializer

        ~BridgeAPI()
        {
            ApplicationManager.Shared.OnResume -= OnResume;
            ApplicationManager.Shared.OnSleep -= OnSleep;
        }

        public BridgeAPI(IBridgeActionHandler bridgeActionHandler)
        {
            BridgeActionHandler = bridgeActionHandler;
            ApplicationManager.Shared.OnSleep += OnSleep;
            ApplicationManager.Shared.OnResume += OnResume;
        }

        /// <summary>
        /// e.g. runs JSBridge.Controller.onResume() in the page.
        /// </summary>
        private void OnResume(object sender, EventArgs e)
        {
            System.Console.WriteLine("BridgeAPI:OnResume");
            _executor.ExecuteCommand(BuildJavaScriptCommand("onResume()"));
        }

        private void OnSleep(object sender, EventArgs e)
        {
            System.Console.WriteLine("BridgeAPI:OnSleep");
            _executor.ExecuteCommand(BuildJavaScriptCommand("onSleep()"));
        }

        #endregion

        #region Public Methods

        public void SendPlatformInfo()
        {
            // The platform name is placed inside single quotes, so the page receives it as a
            // string argument.
            _executor.ExecuteCommand(
                BuildJavaScriptCommand($"injectGlobalMobileUI('{DeviceInfo.Platform}')"));
        }
        
        public void SendIsTestInstall()
        {
            _executor.ExecuteCommand(BuildJavaScriptCommand(
                $"injectIsTestInstall('{SettingsManager.Instance.IsTestInstall}')"));
        }

        /// <summary>
        /// As an async void method it returns to the caller at the first await and sends the
        /// command only once the token arrives, so callers cannot wait for it.
        /// </summary>
        public async void SendDeviceTokens()
        {
            var deviceToken = await SettingsManager.Instance.GetDeviceToken();

            _executor.ExecuteCommand(
                BuildJavaScriptCommand(
                    $"injectDeviceTokens('{SettingsManager.Instance.DeviceId}', '{deviceToken}')"));
        }

        public void ProductPurchased(bool success)
        {
            // The bool is formatted inside quotes, so the page gets the string 'True' or 'False',
            // not a boolean.
            _executor.ExecuteCommand(BuildJavaScriptCommand($"productPurchased('{success}')"));
        }

        private string BuildJavaScriptCommand(string command)
        {
            return $"JSBridge.Controller.{command}";
        }

        #region IBridgeAPI interface

        void IBridgeAPI.InvokeAction(string data)
        {
            // JObject.Parse throws for text that is not a JSON object and nothing here catches it;
            // a message without commandType is dropped before any logging.
            var commandType = JObject.Parse(data)["commandType"]?.ToString();

            if (commandType == null)
            {
                return;
            }

            // Every message with a command type, known or not, is logged with its full raw text
            // before dispatch.
            AnalyticsManager.Instance.LogEvent(CustomEventType.WebCommand, new Dictionary<EventParameter, string>
            {
                { EventParameter.CommandType, commandType },
                { EventParameter.Data, data }
            });

            switch (commandType)
            {
                case ActionTypes.DoProductPurchase:
                {
                    // Deserialization runs on the calling thread; only the handler call is queued
                    // to the main thread, and InvokeAction does not wait for it.
                    var productPurchaseData = JsonConvert.DeserializeObject<DoProductPurchaseActionData>(
                        data, GetJsonSerializerSettings());
                    InvokeOnMain(() => { BridgeActionHandler.DoProductPurchase(productPurchaseData); });
                    break;
                }
                case ActionTypes.UserIdReceived:
                {
                    var userIdReceivedData =
                        JsonConvert.DeserializeObject<UserIdReceivedActionData>(data,
                            GetJsonSerializerSettings());
                    InvokeOnMain(() => { BridgeActionHandler.UserIdReceived(userIdReceivedData); });
                    break;
                }
                case ActionTypes.RequestReview:
                {
                    InvokeOnMain(() => { BridgeActionHandler.RequestReview(); });
                    break;
                }
                case ActionTypes.RequestPushNotifications:
                {
                    InvokeOnMain(() => { BridgeActionHandler.RequestPushNotifications(); });
                    break;
                }
                case ActionTypes.Login:
                {
                    var actionData = JsonConvert.DeserializeObject<LoginActionData>(data,
                        GetJsonSerializerSettings());
                    // A null result ends the call without logging.
                    if (actionData == null)
                    {
                        return;
                    }

                    AnalyticsManager.Instance.LogLogin(actionData.Success, actionData.ErrorDescription,
                        actionData.EmailAddress);
                    break;
                }
                case ActionTypes.AccountCreated:
                {
                    var actionData = JsonConvert.DeserializeObject<AccountCreatedActionData>(data,
                        GetJsonSerializerSettings());
                    if (actionData == null)
                    {
                        return;
                    }
                    AnalyticsManager.Instance.LogCreateAccount(actionData.Success, actionData.Data);
                    break;
                }
                case ActionTypes.WebAnalytics:
                {
                        var actionData = JsonConvert.DeserializeObject<WebAnalyticsActionData>(data,
                            GetJsonSerializerSettings());
                        if (actionData == null)
                        {
                            return;
                        }
                        AnalyticsManager.Instance.LogEvent(actionData.EventName, actionData.Data);
                        break;
                }
                default:
                {
                    // Unknown commands are logged a second time here, so they produce two
                    // analytics events.
                    AnalyticsManager.Instance.LogEvent(CustomEventType.UnknownBridgeCommand, new Dictionary<EventParameter, string>
                    {
                        { EventParameter.CommandType, commandType },
                        { EventParameter.Data, data }
                    });
                    break;
                }
            }
        }
        #endregion

        private void InvokeOnMain(Action action)
        {
            MainThread.BeginInvokeOnMainThread(action);
        }

        private static JsonSerializerSettings GetJsonSerializerSettings(bool ignoreNull = true)
        {
            // Camel-case naming maps properties such as EventName to JSON keys such as eventName.
            var settings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            if (ignoreNull)
            {
                // A JSON null then leaves the target property at its default instead of assigning
                // null.
                settings.NullValueHandling = NullValueHandling.Ignore;
            }
            return settings;
        }

        #endregion
    }
}
