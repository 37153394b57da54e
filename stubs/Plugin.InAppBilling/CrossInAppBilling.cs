// Stand-in for the billing service (Plugin.InAppBilling), which no registry here serves and which is
// not rebuilt. It answers unpaid: it holds no purchase, and PurchaseAsync buys nothing. Its one
// product, "full_version", has a localised price.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }

    public enum PurchaseState
    {
        Purchased,
        Canceled,
        Pending
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(string strMessage) : base(strMessage)
        {
        }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public PurchaseState State { get; set; }
        public string PurchaseToken { get; set; }
    }

    public class InAppBillingImplementation
    {
        public Task<bool> ConnectAsync(bool blnEnablePendingPurchases = true)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] aryProductIds)
        {
            // Any id other than "full_version" is dropped and its price is fixed, whereas the real
            // plugin asks the store about every id it is given.
            IEnumerable<InAppBillingProduct> lstProducts = aryProductIds.Where(strId => strId == "full_version")
                .Select(strId => new InAppBillingProduct { ProductId = strId, LocalizedPrice = "£1.99" }).ToList();
            return Task.FromResult(lstProducts);
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(new List<InAppBillingPurchase>());
        }

        // The user is never charged here, so no purchase comes back.
        public Task<InAppBillingPurchase> PurchaseAsync(string strProductId, ItemType itemType, string strPayload)
        {
            return Task.FromResult<InAppBillingPurchase>(null);
        }

        public Task<bool> AcknowledgePurchaseAsync(string strPurchaseToken)
        {
            return Task.FromResult(false);
        }
    }

    public static class CrossInAppBilling
    {
        /// <summary>
        /// Always true here, whereas the real plugin reports whether the platform supports billing.
        /// </summary>
        public static bool IsSupported => true;

        public static InAppBillingImplementation Current { get; } = new InAppBillingImplementation();
    }
}
