/*
 * Defines the names used for analytics events (content views, custom events and parameter keys)
 * and the abstract base that each analytics backend extends. Each backend implements the public
 * Log and Set members and the protected LogEventToAnalytics hook. LogCustomEvent is the shared
 * entry point: it passes an event name and a string map straight to that hook. IsEnabled and
 * AllowTracking read the settings, remote config and analytics manager singletons, so those must
 * exist before either is queried.
 */
namespace NorsaDex.Analytics
{
    using System.Collections.Generic;
    using Managers;

    public enum ContentViewType
    {
        StockAnalysis,
        StockAnalysisSharing,
        PremiumWatchLists,
        PremiumScreens,
        MyWatchLists,
        WatchLists,
        WatchListDetail,
        StockDetail,
        Graph,
        Overview,
        ColorGuardVideo,
        Portfolios,
        PortfolioDetail,
        CategorizedWatchLists,
        AgreementsDisplayed,
        AgreementsSigned,
        NotificationSelected,
        WebcastsViewed,
        WatchListCreated,
        OnboardingViewed,
        OnboardingActioned,
        StockScreenDetail,
        VideoWatch,
        ResourceCenterViewed,
        ResourceCenterVideoViewed,
        OptionsMenu,
        ComparisonChartViewed,
        StockPickIdeasItemIneligible,
        ProductWebViewed,
        OnboardingShowLater,
        OnboardingNoThanks,
        ChangeRegionDisplayed,
        ChangeRegionComplete,
    }

    public enum CustomEventType
    {
        WebNavigation,
        WebCommand,
        PurchaseStarted,
        ProductNotFound,
        PurchaseFailed,
        LoginFailed,
        CreateAccountFailed,
        RemoteConfigLoaded,
        RemoteConfigLoadError,
        LoadProductsInAppPurchaseException,
        LoadProductsPurchaseException,
        PurchaseInAppBillingPurchaseException,
        PurchaseProductsPurchaseException,
        AcknowledgeInAppBillingPurchaseException,
        AcknowledgeProductsPurchaseException,
        VerifyPurchaseAndroidUnacknowledged,
        VerifyPurchaseAndroidEnterpriseFailed,
        VerifyPurchaseIosEnterpriseFailed,
        PurchaseBillingConnectionFailed,
        LoadStoreBillingConnectionFailed,
        EnterpriseProductsFailedOrEmpty,
        StoreProductsFailedOrEmpty,
        OpeningLinkInExternalBrowser,
        ReviewRequested,
        UnknownBridgeCommand,
        UpdateStatusBarColorFailed,
        ProductPurchased,
        ProductPurchasedTrial,
        ProductPurchasedDirect,
    }

    public enum EventParameter
    {
        Username,
        UserId,
        Data,
        DeviceId,
        Email,
        AgreeToTerms,
        Tier,
        ItemName,
        ItemId,
        Url,
        CommandType,
        ErrorMessage,
        ProductId,
        ProductCount,
        ErrorDetail,
    }

    public abstract class Analyzer
    {
        protected abstract void LogEventToAnalytics(string eventName, IDictionary<string, string> data);
        
        public abstract void LogCreateAccount(bool success, string data);
        public abstract void LogLogin(bool success, string errorDescription, string email);
        public abstract void LogSubscriptionPurchase(decimal price, string currency, bool success, string itemId);
        public abstract void LogContentView(ContentViewType contentViewType, string content);
        public abstract void LogContentViewWithData(ContentViewType contentViewType, IDictionary<EventParameter, string> data);
        public abstract void SetUserInfo(string userId);
        public abstract void SetUserProperty(string property, string value);

        /// <summary>
        /// Parsed as IsTestInstall ? (flag ?? false) : true, because ?: binds looser than ??. A
        /// normal install returns true without reading remote config. A test install returns the
        /// remote flag, and a missing or non-boolean value counts as false.
        /// </summary>
        public virtual bool IsEnabled()
        {
            return SettingsManager.Instance.IsTestInstall ? RemoteConfigKey.plpShouldSendEventsForTestInstalls.ValueAsBool() ?? false : true;
        }

        /// <summary>
        /// Reads the analytics manager's flag on every access rather than keeping a copy, so it
        /// follows later changes made there.
        /// </summary>
        public bool AllowTracking => AnalyticsManager.Instance.AllowTracking;

        /// <summary>
        /// Empty hooks; a backend overrides only the lifecycle points it needs.
        /// </summary>
        public virtual void OnLaunch() { }
        public virtual void OnActivate() { }

        /// <summary>
        /// Virtual, so a backend can adjust a custom event before it reaches LogEventToAnalytics,
        /// or replace this step entirely.
        /// </summary>
        public virtual void LogCustomEvent(string eventName, IDictionary<string, string> data)
        {
            LogEventToAnalytics(eventName, data);
        }
    }
}
