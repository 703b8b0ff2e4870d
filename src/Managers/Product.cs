using System.Linq;
using Plugin.InAppBilling;
using NorsaDex.Analytics;
using NorsaDex.Controls;
using NorsaDex.Services.Enterprise;
using Xamarin.Essentials;

namespace NorsaDex.Managers
{
    /// <summary>
    /// Class created to hold both the product sent down from the server and the product sent from the store.
    /// </summary>
    public class Product
    {
        public ProductData ProductData { get; set; }
        public InAppBillingProduct StoreProduct { get; set; }

        /// <summary>
        /// Either argument may be null; nothing here checks them.
        /// </summary>
        public Product(ProductData productData, InAppBillingProduct storeProduct)
        {
            ProductData = productData;
            StoreProduct = storeProduct;
        }
    }
}
