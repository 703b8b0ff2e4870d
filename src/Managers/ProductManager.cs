/*
 * Builds the list of subscription products and runs the purchase flow. GetProductsAsync joins the
 * product catalog from the enterprise service with store details from the billing plugin, matching
 * them by store id. PurchaseSubscriptionProductAsync passes this object to the plugin as the
 * verifier. The plugin then calls VerifyPurchase, which sends the iOS receipt, or the acknowledged
 * Android purchase token, to the enterprise service. The user name is the only state shared
 * between these steps: it is stored before the purchase starts and read during verification. Every
 * failure is logged as an analytics event and turned into an empty list, null or false; exceptions
 * are not passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.StoreReview;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorsaDex.Analytics;
using NorsaDex.Models;
using NorsaDex.Services.Enterprise;

namespace NorsaDex.Managers
{
    public class ProductManager : IInAppBillingVerifyPurchase
    {
        /// <summary>
        /// Created once in the constructor, so it keeps the enterprise URL that remote config gave
        /// at that moment.
        /// </summary>
        private readonly EnterpriseService enterpriseService;

        /// <summary>
        /// Stays "" until the first purchase starts, and afterwards keeps the name from the most
        /// recent purchase.
        /// </summary>
        private string _userName = "";

        public ProductManager()
        {
            enterpriseService = new EnterpriseService(SettingsManager.Instance.EnterpriseServiceUrl);
        }

        public async Task<List<Product>> GetProductsAsync()
        {
            ProductCollectionResponse collectionResponse = await enterpriseService.GetProductsAsync();
            if (!collectionResponse.WasSuccessful || collectionResponse.Collection == null)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.EnterpriseProductsFailedOrEmpty);
                return new List<Product>();
            }

            // Ids are sent to the store in catalog order, and each catalog entry adds one id.
            string[] keys = collectionResponse.Collection.Select(value => value.AppStoreId).ToArray();
            var storeProducts = await LoadStoreProductsAsync(keys);
            if (storeProducts == null)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.StoreProductsFailedOrEmpty);
                return new List<Product>();
            }
            // ToDictionary throws if two catalog entries share an AppStoreId, and the lookup below
            // requires every ProductId the store returns to be one of these keys.
            var productDict = collectionResponse.Collection.ToDictionary(x => x.AppStoreId);
            // The result follows the store's order, and a catalog entry the store did not return
            // is left out. Example: for catalog ids A, B and C where the store returns C and A,
            // the result is [C, A].
            return storeProducts.Select(x => new Product(productDict[x.ProductId], x)).ToList();
        }

        async Task<IEnumerable<InAppBillingProduct>> LoadStoreProductsAsync(string[] productIds)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    AnalyticsManager.Instance.LogEvent(CustomEventType.LoadStoreBillingConnectionFailed);
                    return null;
                }

                return await billing.GetProductInfoAsync(ItemType.Subscription, productIds);
            }
            catch (InAppBillingPurchaseException ibpex)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.LoadProductsInAppPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, ibpex.PurchaseError.ToString() },
                    { EventParameter.ErrorMessage, ibpex.Message }
                });
            }
            catch (Exception e)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.LoadProductsPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, e.ToString() },
                    { EventParameter.ErrorMessage, e.Message }
                });
            }
            finally
            {
                // Also runs after the early return for a failed connection and after either catch,
                // so billing is disconnected when this method ends.
                await billing.DisconnectAsync();
            }

            // Reached only after an exception has been logged, so the caller treats it exactly
            // like a failed connection.
            return null;
        }

        public async Task<bool> PurchaseSubscriptionProductAsync(Product product, string userName)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    AnalyticsManager.Instance.LogEvent(CustomEventType.PurchaseBillingConnectionFailed);
                    return false;
                }

                // Must be set before PurchaseAsync, because the plugin calls VerifyPurchase while
                // the purchase is still in progress and that method reads this field.
                _userName = userName;
                // Passing this as the verifier makes the plugin call VerifyPurchase during the
                // purchase.
                var purchase = await billing.PurchaseAsync(product.StoreProduct.ProductId, ItemType.Subscription, this);
                if (purchase == null)
                {
                    // A null purchase gives false without logging any event.
                    return false;
                }

                return true;
            }
            catch (InAppBillingPurchaseException ibpex)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.PurchaseInAppBillingPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, ibpex.PurchaseError.ToString() },
                    { EventParameter.ErrorMessage, ibpex.Message }
                });
            }
            catch (Exception e)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.PurchaseProductsPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, e.ToString() },
                    { EventParameter.ErrorMessage, e.Message }
                });
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return false;
        }

        public async Task<bool> VerifyPurchase(string signedData, string signature,
                                               string productId = null, string transactionId = null)
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // On iOS the signed data is sent unchanged as the receipt, and productId and
                // transactionId are not used.
                var receipt = new AppStoreReceiptData { Username = _userName, Receipt = signedData };
                var response = await enterpriseService.PostAppStoreReceiptAsync(receipt);
                if (!response.WasSuccessful)
                {
                    AnalyticsManager.Instance.LogEvent(CustomEventType.VerifyPurchaseIosEnterpriseFailed, new Dictionary<EventParameter, string>
                    {
                        { EventParameter.ErrorMessage, response.ErrorMessage },
                        { EventParameter.ErrorDetail, response.HttpStatusCode.ToString() }
                    });
                }
                return response.WasSuccessful;
            }
            else
            {
                var purchaseToken = GetPurchaseToken(signedData);
                // The purchase must be acknowledged before the token is sent to the enterprise
                // service. This makes no ConnectAsync call of its own; during a purchase it runs
                // on the connection that PurchaseSubscriptionProductAsync opened.
                if (await AcknowledgePurchaseAsync(purchaseToken))
                {
                    // The SKU is the productId argument, which is null when the caller leaves it
                    // out.
                    var purchaseReceipt = new PlayStorePurchaseData { Username = _userName, PurchaseToken = purchaseToken, SubscriptionSku = productId };
                    var response = await enterpriseService.PostPlayStorePurchaseAsync(purchaseReceipt);
                    if (!response.WasSuccessful)
                    {
                        AnalyticsManager.Instance.LogEvent(CustomEventType.VerifyPurchaseAndroidEnterpriseFailed, new Dictionary<EventParameter, string>
                        {
                            { EventParameter.ErrorMessage, response.ErrorMessage },
                            { EventParameter.ErrorDetail, response.HttpStatusCode.ToString() }
                        });
                    }
                    return response.WasSuccessful;
                }
                else
                {
                    AnalyticsManager.Instance.LogEvent(CustomEventType.VerifyPurchaseAndroidUnacknowledged);
                    return false;
                }
            }
        }

        private string GetPurchaseToken(string signedData)
        {
            // signedData must be a JSON object; a parse error is not caught here and leaves
            // VerifyPurchase as an exception.
            var purchase = JsonConvert.DeserializeObject<JObject>(signedData, GetJsonSerializerSettings());
            // Returns null when the object has no purchaseToken property.
            return (string)purchase.GetValue("purchaseToken");
        }

        private async Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                return await billing.AcknowledgePurchaseAsync(purchaseToken);
            }
            catch (InAppBillingPurchaseException ibpex)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.AcknowledgeInAppBillingPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, ibpex.PurchaseError.ToString() },
                    { EventParameter.ErrorMessage, ibpex.Message }
                });
            }
            catch (Exception e)
            {
                AnalyticsManager.Instance.LogEvent(CustomEventType.AcknowledgeProductsPurchaseException, new Dictionary<EventParameter, string>
                {
                    { EventParameter.ErrorDetail, e.ToString() },
                    { EventParameter.ErrorMessage, e.Message }
                });
            }

            // Reached only after one of the catches, so any exception during acknowledgement
            // counts as not acknowledged.
            return false;
        }

        /// <summary>
        /// The only caller uses the default, so null values are always ignored.
        /// </summary>
        private static JsonSerializerSettings GetJsonSerializerSettings(bool ignoreNull = true)
        {
            var settings = new JsonSerializerSettings();
            if (ignoreNull)
            {
                // Ignore null values.
                settings.NullValueHandling = NullValueHandling.Ignore;
            }
            return settings;
        }
    }
}
