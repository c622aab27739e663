using System;
using System.Collections.Generic;
using Books.Purchase;
using Plugin.InAppBilling;

namespace Books.Droid
{
    /// <summary>
    /// On Android purchases are checked by PaymentService itself, so neither hook has work to do.
    /// </summary>
    public class PurchaseExtansionAndroid : IPurchaseExtansion
    {
        public void OnAndroidPurchasesUpdated(IInAppBilling inAppBilling, Action<List<InAppBillingPurchase>> OnPurchasesUpdate)
        {
        }

        public void OnApplePurchaseComplete(IInAppBilling inAppBilling, Action<InAppBillingPurchase> onPurchaseComplete)
        {
        }
    }
}
