/*
 * Client for the enterprise product and purchase endpoints, built on ServiceBase, which does the
 * sending, error mapping and JSON parsing. GetProductsAsync fetches the product list for the
 * current platform and app version. The two post methods send store purchase evidence, an App
 * Store receipt or a Play Store purchase token, and report only whether the call succeeded.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace NorsaDex.Services.Enterprise
{
    #region Outgoing Model Objects

    public class ProductData
    {
        public string Title { get; set; }
        public string AppStoreId { get; set; }
        public string BlockProfessionals { get; set; }
        public string PrimaryRegion { get; set; }
        public string MarketingName { get; set; }
    }

    public class AppStoreReceiptData
    {
        public string Username { get; set; }
        public string Receipt { get; set; }
    }

    public class PlayStorePurchaseData
    {
        public string Username { get; set; }
        public string PurchaseToken { get; set; }
        public string SubscriptionSku { get; set; }
    }

    #endregion

    #region Response Objects

    public class ProductCollectionResponse : ServiceCollectionResponse<ProductData> { }

    #endregion

    #region Service

    public class EnterpriseService : ServiceBase
    {
        /// <summary>
        /// "ENT" is the service name that ServiceBase puts in front of logged request payloads;
        /// apiUrl is joined to each path with no separator, and these paths already start with "/".
        /// </summary>
        public EnterpriseService(string apiUrl) : base("ENT", apiUrl)
        {
        }

        #region Public Methods

        /// <summary>
        /// Product list is chosen by lower-cased platform name, e.g.
        /// "/products/android?version=1.2&amp;appType=NorsaDex".
        /// </summary>
        public async Task<ProductCollectionResponse> GetProductsAsync()
        {
            string version = AppInfo.VersionString;
            // Platform enum text is lower-cased, so a value printing as "iOS" becomes "ios" in the
            // path.
            string platform = DeviceInfo.Platform.ToString().ToLower();
            string appType = "NorsaDex";
            // The response body must be a JSON array of products; ServiceBase wraps it in the
            // response's Collection.
            return await GetWithJsonCollectionResponse<ProductCollectionResponse, ProductData>($"/products/{platform}?version={version}&appType={appType}");
        }

        public async Task<ServiceResponse> PostAppStoreReceiptAsync(AppStoreReceiptData data)
        {
            // The body is ignored: any 2xx status gives WasSuccessful true, and any other status
            // gives a failed response carrying that status.
            return await PostWithNoResponse("/AppStoreReceipt", data);
        }

        public async Task<ServiceResponse> PostPlayStorePurchaseAsync(PlayStorePurchaseData data)
        {
            return await PostWithNoResponse("/PlayStorePurchase", data);
        }

        #endregion
    }

    #endregion
}
