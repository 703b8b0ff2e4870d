/*
 * Hosts the remote web app in a HybridWebView and acts as the native side of its bridge. The
 * constructor points the view at BralezaUri, hooks the navigation events and registers a BridgeAPI
 * built around this page. The view is shown only after remote config finishes initializing. Each
 * completed navigation is logged and followed by pushes of platform info, the test-install flag
 * and device tokens through the bridge. Navigations that match configured external paths go to the
 * system browser instead. Bridge callbacks from the page drive purchases, user identification,
 * store review prompts and token resends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NorsaDex.Analytics;
using NorsaDex.Controls;
using NorsaDex.Managers;
using NorsaDex.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorsaDex.Views
{
    public class WebPage : ContentPage, IBridgeActionHandler
    {
        private readonly HybridWebView webView;
        /// <summary>
        /// Built with this page as its action handler, so web-side actions arrive at the
        /// IBridgeActionHandler methods below; it also carries native-to-web messages.
        /// </summary>
        private readonly BridgeAPI BridgeAPI;

        public WebPage()
        {
            BridgeAPI = new BridgeAPI(this);

            webView = new HybridWebView
            {
                Source = BralezaUri.AbsoluteUri,
            };

            webView.Navigated += WebView_Navigated;
            webView.Navigating += WebView_Navigating;

            webView.RegisterAPI(BridgeAPI);

            // Not awaited: the page starts with no Content, and the already configured web view is
            // attached once remote config is ready.
            WaitForRemoteConfig();
        }

        private async Task WaitForRemoteConfig()
        {
            await RemoteConfigManager.Instance.WaitIfInitializingAsync();

            Content = webView;
        }

        /// <summary>
        /// Rebuilt from settings on each read; a malformed or relative URL string makes the Uri
        /// constructor throw.
        /// </summary>
        public Uri BralezaUri => new Uri(ApplicationManager.Shared.SettingsManager.BralezaUrl);

        private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            AnalyticsManager.Instance.LogEvent(
                CustomEventType.WebNavigation,
                EventParameter.Url,
                e.Url
            );

            Console.WriteLine("PAGE LOADED " + e.Url);
            // Sent after every completed navigation so each newly loaded page receives the native
            // state again.
            BridgeAPI.SendPlatformInfo();
            BridgeAPI.SendIsTestInstall();
            BridgeAPI.SendDeviceTokens();
        }

        private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            if (ShouldOpenInExternalBrowser(e))
            {
                // The URL opens outside the app without waiting, and cancelling keeps the web view
                // on its current page.
                _ = Launcher.OpenAsync(new Uri(e.Url));
                e.Cancel = true;
                return;
            }

            e.Cancel = false;
        }

        private bool ShouldOpenInExternalBrowser(WebNavigatingEventArgs e)
        {
            // Lowercased, so matching ignores case only when the configured path fragments are
            // themselves lowercase.
            string url = e.Url.ToLower();

            var internalPaths = RemoteConfigKey.plpUrlPathsToOpenInternally.ValueAsArray();

            var externalPaths = RemoteConfigKey.plpUrlPathsToOpenExternally.ValueAsArray();

            // Internal fragments override external ones. With external ["/checkout"] and internal
            // ["/checkout/app"], a URL containing /checkout/pay opens externally, while one
            // containing /checkout/app stays inside. An empty external list keeps everything
            // internal.
            if (externalPaths.Any(url.Contains) && !internalPaths.Any(url.Contains))
            {
                AnalyticsManager.Instance.LogEvent(
                    CustomEventType.OpeningLinkInExternalBrowser,
                    EventParameter.Url,
                    url
                );

                return true;
            }

            return false;
        }

        /// <summary>
        /// async void: the bridge call returns at the first await, and the web side hears of the
        /// outcome only through ProductPurchased at the end.
        /// </summary>
        private async void PurchaseProduct(string productId, string userName)
        {
            if (productId == null || userName == null)
            {
                // Missing input is recorded as a failed purchase with amount 0, using "MISSING"
                // when the product id is absent; nothing is sent back over the bridge.
                AnalyticsManager.Instance.LogSubscriptionPurchase(0, null, false, productId ?? "MISSING");
                return;
            }

            AnalyticsManager.Instance.LogEvent(
                CustomEventType.PurchaseStarted,
                new System.Collections.Generic.Dictionary<EventParameter, string>
                {
                    { EventParameter.ProductId, productId },
                    { EventParameter.Username, userName },
                }
            );

            ProductManager productManager = new ProductManager();
            var products = await productManager.GetProductsAsync();
            Console.WriteLine($"Loaded {products.Count} products");

            // The match on the store product id is exact and case-sensitive, and the first match
            // wins.
            var productToPurchase = products.FirstOrDefault(x => x.StoreProduct.ProductId == productId);
            if (productToPurchase is null)
            {
                AnalyticsManager.Instance.LogEvent(
                    CustomEventType.ProductNotFound,
                    new System.Collections.Generic.Dictionary<EventParameter, string>
                    {
                        { EventParameter.ProductId, productId },
                        { EventParameter.Username, userName },
                        { EventParameter.ProductCount, products.Count.ToString() }
                    }
                );

                Console.WriteLine("Product unavailable for purchase.");
                return;
            }

            var purchased = await productManager.PurchaseSubscriptionProductAsync(productToPurchase, userName);

            var purchaseResult = purchased ? "Successful" : "Unsuccessful";
            Console.WriteLine("Purchase was " + purchaseResult);

            AnalyticsManager.Instance.LogSubscriptionPurchase(
             Convert.ToDecimal(productToPurchase.StoreProduct.MicrosPrice),
             productToPurchase.StoreProduct.CurrencyCode,
             purchased,
             productToPurchase.StoreProduct.ProductId);

            // Only this path reports back to the page; the early returns above leave the web side
            // without a result.
            BridgeAPI.ProductPurchased(purchased);
        }

        #region BridgeAPI calls
        public void DoProductPurchase(DoProductPurchaseActionData data)
        {
            // Returns as soon as PurchaseProduct reaches its first await; the purchase then
            // continues in the background.
            PurchaseProduct(data.ProductId, data.Username);
        }

        public void UserIdReceived(UserIdReceivedActionData data)
        {
            // A null id is ignored rather than passed to analytics.
            if (data.UserId != null)
            {
                AnalyticsManager.Instance.SetUserInfo(data.UserId);
            }
        }

        public void RequestReview()
        {
            // The event is logged before the store prompt is requested, whether or not a prompt is
            // actually shown.
            AnalyticsManager.Instance.LogEvent(CustomEventType.ReviewRequested);
            Plugin.StoreReview.CrossStoreReview.Current.RequestReview(false);
        }

        public void RequestPushNotifications()
        {
            // Resends on demand the same tokens that every completed navigation already pushes.
            BridgeAPI.SendDeviceTokens();
        }

        #endregion BridgeAPI calls
    }
}
