/*
 * Platform hooks for Plugin.InAppBilling: on Android a callback receives updated purchase lists,
 * and on Apple one receives each completed purchase.
 */
using System.Collections.Generic;
using Plugin.InAppBilling;

namespace Books.Purchase
{
    public interface IPurchaseExtansion
    {
        void OnAndroidPurchasesUpdated(IInAppBilling inAppBilling, System.Action<List<InAppBillingPurchase>> OnPurchasesUpdate);

        void OnApplePurchaseComplete(IInAppBilling inAppBilling, System.Action<InAppBillingPurchase> onPurchaseComplete);
    }
}
