/*
 * Adds extension methods to IInAppBilling that register an Android purchases-updated callback or
 * an Apple purchase-complete callback, by passing the billing instance and callback to the
 * IPurchaseExtansion implementation that DependencyService resolves.
 */
using System;
using System.Collections.Generic;
using Plugin.InAppBilling;
using Xamarin.Forms;

namespace Books.Purchase
{
    static class PurchaseExtansion
    {
        public static void AddOnAndroidPurchaseUpdate(this IInAppBilling inAppBilling, Action<List<InAppBillingPurchase>> OnPurchasesUpdate)
        {
            DependencyService.Get<IPurchaseExtansion>().OnAndroidPurchasesUpdated(inAppBilling, OnPurchasesUpdate);
        }

        public static void AddOnApplePurchaseComplete(this IInAppBilling inAppBilling, Action<InAppBillingPurchase> onPurchaseComplete)
        {
            DependencyService.Get<IPurchaseExtansion>().OnApplePurchaseComplete(inAppBilling, onPurchaseComplete);
        }

    }
}
