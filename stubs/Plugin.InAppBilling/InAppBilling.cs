// Stand-in for Plugin.InAppBilling, the phone's app store billing, which NuGet does not serve.
// Only the members that NorsaDex calls. The store's listing is store-listing.json beside the
// program. Every purchase answers unpaid unless a test's own call sets Paid; a paid purchase hands
// its JSON to the verifier, and only tokens that this store issued can be acknowledged.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        Subscription,
    }

    public enum PurchaseError
    {
        InvalidPurchase,
    }

    public class InAppBillingPurchaseException : Exception
    {
        public PurchaseError PurchaseError { get; }

        public InAppBillingPurchaseException(PurchaseError error) : base($"The purchase failed: {error}")
        {
            PurchaseError = error;
        }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public long MicrosPrice { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
    }

    public interface IInAppBillingVerifyPurchase
    {
        Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
    }

    public class InAppBilling
    {
        static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        readonly ConcurrentDictionary<string, bool> issuedTokens = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// False: the buyer never pays and every purchase answers unpaid. Only a test sets it.
        /// </summary>
        public bool Paid { get; set; }

        public Task<bool> ConnectAsync(bool enablePendingPurchases) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            var listing = JsonConvert.DeserializeObject<List<InAppBillingProduct>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "store-listing.json")));
            return Task.FromResult(listing.Where(product => productIds.Contains(product.ProductId)));
        }

        /// <summary>
        /// Null when unpaid; throws when the verifier refuses the paid purchase.
        /// </summary>
        public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, IInAppBillingVerifyPurchase verifyPurchase)
        {
            if (!Paid)
            {
                Console.WriteLine($"store: {productId} not paid");
                return null;
            }

            var purchase = new InAppBillingPurchase { ProductId = productId, PurchaseToken = Guid.NewGuid().ToString("N") };
            issuedTokens[purchase.PurchaseToken] = true;
            Console.WriteLine($"store: {productId} paid, token {purchase.PurchaseToken}");
            var signedData = JsonConvert.SerializeObject(purchase, jsonSettings);
            if (!await verifyPurchase.VerifyPurchase(signedData, "", productId, purchase.PurchaseToken))
            {
                throw new InAppBillingPurchaseException(PurchaseError.InvalidPurchase);
            }
            return purchase;
        }

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken) =>
            Task.FromResult(purchaseToken != null && issuedTokens.ContainsKey(purchaseToken));
    }

    public static class CrossInAppBilling
    {
        public static InAppBilling Current { get; } = new InAppBilling();
    }
}
