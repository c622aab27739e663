// Stand-in for Plugin.InAppBilling, which NuGet does not serve here: only the members the app calls.
// The store answers unpaid: a purchase returns null and the list of purchases is empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseState { Unknown, Purchased, Failed }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string verifyPurchase = null, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
        Task<bool> ConsumePurchaseAsync(string productId, string purchaseToken);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    }

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new UnpaidBilling();

        class UnpaidBilling : IInAppBilling
        {
            /// <summary>
            /// Connecting succeeds at once with no store behind it, and consuming always answers
            /// false, where the plugin goes through Google Play billing.
            /// </summary>
            public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

            public Task DisconnectAsync() => Task.CompletedTask;

            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string verifyPurchase = null, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
            {
                Console.WriteLine("billing: purchase " + productId + " not paid");
                return Task.FromResult<InAppBillingPurchase>(null);
            }

            public Task<bool> ConsumePurchaseAsync(string productId, string purchaseToken) => Task.FromResult(false);

            public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) => Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
        }
    }
}
