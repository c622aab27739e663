/*
 * Tracks in-app book purchases as per-book records saved to a local file, runs the store purchase
 * and consumption through the billing plugin, and reconciles those records with the store and with
 * transaction data from the JavaScript side. Init must run first: it stores the two callbacks,
 * picks the product id prefix, loads Data and registers the Apple completion handler.
 * OpenTransaction creates a record and calls Pay. Pay, CheckPurchaseState and CheckPurchaseConsume
 * each run on a background task holding apiLock, so only one connect, work and disconnect sequence
 * talks to the store at a time. Data is shared between the caller's thread and those tasks and is
 * guarded by lock(Data).
 */
using Books.Purchase;
using Microsoft.AppCenter.Crashes;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Books
{
    public class PaymentService
    {
        /// <summary>
        /// Root of the saved file. OpenTransaction replaces any earlier record for the same ebook
        /// id, so the lookups by EbookId below use FirstOrDefault.
        /// </summary>
        public class PaymentData
        {
            public List<PaymentBookData> Books;
        }
        public PaymentData Data;
        /// <summary>
        /// Content handed to DataStorageHelper.Load together with the file name: a payment record
        /// whose Books list is empty.
        /// </summary>
        private string emptyData = "{\"Books\":[]}";
        private string dataFileName = "paymenttransactionsdata.js";

        /// <summary>
        /// Set by Init and used by OpenTransaction, both Check methods and OnSuccessPayment; they
        /// stay null until Init runs.
        /// </summary>
        private PaymentCallback _paymentCallback;
        private PaymentErrorCallback _paymentErrorCallback;

        /// <summary>
        /// Raised after a purchase is marked consumed: in OpenTransaction's Android path, in
        /// CheckPurchaseState after a successful consume, and on each Apple completion before
        /// OnSuccessPayment runs.
        /// </summary>
        public event Action OnConsumed;
        /// <summary>
        /// Prepended to product ids sent to the store and matched again in OnSuccessPayment. It
        /// stays empty only when the package name contains the reader id that Init checks.
        /// </summary>
        private string prefix = "";
        /// <summary>
        /// Serializes the background store sequences; each one connects, works and disconnects, so
        /// without this lock they could disconnect each other midway.
        /// </summary>
        private object apiLock = new object();
        public void Init(PaymentCallback paymentCallback, PaymentErrorCallback paymentErrorCallback)
        {
            _paymentCallback = paymentCallback;
            _paymentErrorCallback = paymentErrorCallback;
            if (AppInfo.PackageName.IndexOf("by.brinoto.reader2") == -1)
                prefix = "brinotomedia_";

            // Every method below except Pay dereferences Data, so this load has to happen before
            // any of them is called.
            Data = DataStorageHelper.Load<PaymentData>(dataFileName, emptyData);

            CrossInAppBilling.Current.AddOnApplePurchaseComplete(OnApplePurchaseComplete);
        }

        /// <summary>
        /// OnConsumed fires before the record lookup, so listeners are notified even when
        /// OnSuccessPayment finds no matching record.
        /// </summary>
        void OnApplePurchaseComplete(InAppBillingPurchase purchase)
        {
            OnConsumed?.Invoke();
            OnSuccessPayment(purchase.Id, purchase.ProductId);
        }

        /// <summary>
        /// Holds lock(Data) for the whole setup. It rejects an ebook that is already purchased,
        /// writes a fresh record, starts Pay with callbacks that update the record, and saves.
        /// </summary>
        public void OpenTransaction(string ebookid, string buyseed, string productId)
        {
            lock (Data)
            {
                // An ebook counts as purchased once any record for it has IsPurchased, so a repeat
                // purchase is refused with the reason "IsPurchased".
                if (Data.Books.Any(t => t.EbookId == ebookid && t.IsPurchased))
                {
                    _paymentErrorCallback(ebookid, buyseed, productId, "IsPurchased");
                    return;
                }

                // Dropping earlier records for this ebook, including failed ones, keeps the
                // FirstOrDefault lookups in the callbacks pointed at the new record.
                Data.Books.RemoveAll(t => t.EbookId == ebookid);
                Data.Books.Add(new PaymentBookData { EbookId = ebookid, BuySeed = buyseed, ProductId = productId, Date = DateTime.Now, History = "New" });

                // The store sees the prefixed id, while the record and the callbacks keep the
                // plain one. The lambdas run on Pay's background task and wait on lock(Data) until
                // this method has saved and released it.
                Pay(prefix + productId, (purchaseId, purchaseToken, isCosumed) => {
                    // Pay calls the success callback only on Android; on other platforms
                    // completion arrives through OnApplePurchaseComplete instead.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if (isCosumed)
                        {
                            lock (Data)
                            {
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).IsPurchased = true;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).PurchaseId = purchaseId;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).PurchaseToken = purchaseToken;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).IsConsumed = true;
                                DataStorageHelper.Save(dataFileName, Data);
                            }
                            OnConsumed?.Invoke();
                            _paymentCallback(ebookid, buyseed, productId, purchaseId);
                        }
                        else
                        {
                            // Pay's first call comes before consumption. Saving the record as
                            // purchased but not consumed lets CheckPurchaseState and
                            // CheckPurchaseConsume retry the consume if it fails or the app stops
                            // first.
                            lock (Data)
                            {
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).IsPurchased = true;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).PurchaseId = purchaseId;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).PurchaseToken = purchaseToken;
                                Data.Books.FirstOrDefault(t => t.EbookId == ebookid).IsConsumed = false;
                                DataStorageHelper.Save(dataFileName, Data);
                            }
                        }
                    }
                }, (error) =>
                {
                    // The error text comes from Pay: "null" when the store returned no purchase,
                    // "error" when an exception ended the purchase.
                    lock (Data)
                    {
                        Data.Books.FirstOrDefault(t => t.EbookId == ebookid).IsError = true;
                        Data.Books.FirstOrDefault(t => t.EbookId == ebookid).Error = error;
                        DataStorageHelper.Save(dataFileName, Data);
                    }
                    _paymentErrorCallback(ebookid, buyseed, productId, error);
                });
                // Saves the new record before the purchase has any outcome, so the attempt and its
                // date survive a restart.
                DataStorageHelper.Save(dataFileName, Data);
            }
        }

        /// <summary>
        /// Android only. A background task lists the store's purchases and consumes those still in
        /// the Purchased state. It reverts records whose purchase Failed and flags records that the
        /// store no longer lists. Saving happens before the success callbacks for consumed items
        /// are fired.
        /// </summary>
        internal void CheckPurchaseState()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                Task task = new Task(() => {
                    lock (apiLock) {
                        InAppBillingPurchase purchaseObj = null;
                        bool isDataChanged = false;
                        IEnumerable<InAppBillingPurchase> list = null;

                        try {
                            // The store is contacted only when some record is purchased, not yet
                            // consumed and has a token; otherwise the task does nothing.
                            if (Data.Books.Any(t => t.IsPurchased && !t.IsConsumed && !string.IsNullOrEmpty(t.PurchaseToken))) {
                                CrossInAppBilling.Current.ConnectAsync(true).Wait();
                                Task<IEnumerable<InAppBillingPurchase>> getPurchases = CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                                getPurchases.Wait();
                                list = getPurchases.Result;

                                var consumedItemList = new List<PaymentBookData>();

                                foreach (var purchase in list) {
                                    try {
                                        purchaseObj = purchase;
                                        // Purchased entries are consumed, and the record is marked
                                        // consumed only when the store reports success. Failed
                                        // entries are reset so the book can be bought again.
                                        if (purchase.State == PurchaseState.Purchased) {
                                            Task<bool> consumed = CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                                            consumed.Wait();
                                            if (consumed.Result) {
                                                lock (Data) {
                                                    // Store purchases are matched to records by purchase
                                                    // token, which Pay's first callback stored on the
                                                    // record.
                                                    var item = Data.Books.FirstOrDefault(x => x.PurchaseToken == purchase.PurchaseToken);
                                                    item.IsConsumed = true;
                                                    consumedItemList.Add(item);
                                                    isDataChanged = true;
                                                    OnConsumed?.Invoke();
                                                }
                                            }
                                        } else if (purchase.State == PurchaseState.Failed) {
                                            var item = Data.Books.FirstOrDefault(x => x.PurchaseToken == purchase.PurchaseToken);
                                            item.IsConsumed = false;
                                            item.IsPurchased = false;
                                            isDataChanged = true;
                                        }
                                    } catch (Exception ex) {
                                        // purchaseObj holds the purchase currently being processed
                                        // so this handler can report its product id.
                                        Crashes.TrackError(ex, new Dictionary<string, string> {
                                            ["Activity"] = "CheckPurchaseState consume",
                                            ["productId"] = purchaseObj.ProductId
                                        });
                                    }
                                }

                                // Any record still purchased, unconsumed and error-free whose
                                // token the store no longer lists is turned into an error. For
                                // example, a pending purchase that vanished from the store list
                                // gets IsPurchased false and the error callback.
                                lock (Data) {
                                    for (var i = 0; i < Data.Books.Count; i++) {
                                        if (Data.Books[i].IsPurchased && !Data.Books[i].IsConsumed && !Data.Books[i].IsError && !list.Any(x => x.PurchaseToken == Data.Books[i].PurchaseToken)) {
                                            isDataChanged = true;
                                            Data.Books[i].IsError = true;
                                            Data.Books[i].IsPurchased = false;
                                            Data.Books[i].Error = "panding timeout";
                                            _paymentErrorCallback(Data.Books[i].EbookId, Data.Books[i].BuySeed, Data.Books[i].ProductId, "panding timeout");
                                        }
                                    }
                                }
                                if (isDataChanged) {
                                    lock (Data) {
                                        DataStorageHelper.Save(dataFileName, Data);
                                    }
                                }
                                // Success callbacks run after the save and outside lock(Data), so
                                // a handler that reads the records sees them consumed.
                                foreach (var item in consumedItemList) {
                                    _paymentCallback(item.EbookId, item.BuySeed, item.ProductId, item.PurchaseId);
                                }
                                CrossInAppBilling.Current.DisconnectAsync().Wait();

                            }
                        } catch (Exception ex) {
                            Crashes.TrackError(ex, new Dictionary<string, string> {
                                ["Activity"] = "CheckPurchaseState Consume"
                            });
                        } finally {
                            CrossInAppBilling.Current.DisconnectAsync().Wait();
                        }
                    }
                });
                task.Start();
            }
        }

        /// <summary>
        /// Runs on every platform. A background task marks every purchased, unconsumed record that
        /// has a token as consumed, saves, then fires the success callback for each one marked.
        /// </summary>
        internal void CheckPurchaseConsume()
        {
            Task task = new Task(() => {
                lock (apiLock) {
                    try {
                        Task<bool> connection = CrossInAppBilling.Current.ConnectAsync(true);
                        connection.Wait();

                        var b = connection.Result;

                        var consumedItemList = new List<PaymentBookData>();

                        bool isDataChanged = false;
                        lock (Data) {
                            // The store consume calls block while lock(Data) is held, so other
                            // threads that need the records wait until this loop ends.
                            foreach (var item in Data.Books.Where(t => t.IsPurchased && !t.IsConsumed && !string.IsNullOrEmpty(t.PurchaseToken))) {
                                try {
                                    // Only Android makes the store call; on other platforms the
                                    // record is marked consumed directly.
                                    if (Device.RuntimePlatform == Device.Android) {
                                        Task<bool> consumed = CrossInAppBilling.Current.ConsumePurchaseAsync(item.ProductId, item.PurchaseToken);
                                        consumed.Wait();
                                        var a = consumed.Result;
                                    }
                                    // Reached whenever the consume call returned without throwing,
                                    // whatever its bool result. An exception skips these lines,
                                    // leaving the record pending for a later run.
                                    item.IsConsumed = true;
                                    consumedItemList.Add(item);
                                    isDataChanged = true;
                                } catch (Exception ex) {
                                    Crashes.TrackError(ex, new Dictionary<string, string> {
                                        ["Activity"] = "Consume",
                                        ["productId"] = item.ProductId
                                    });
                                }
                            }
                        }

                        lock (Data) {
                            if (isDataChanged) {
                                DataStorageHelper.Save(dataFileName, Data);
                            }
                        }

                        foreach (var item in consumedItemList) {
                            _paymentCallback(item.EbookId, item.BuySeed, item.ProductId, item.PurchaseId);
                        }
                    } catch (Exception ex) {
                        Crashes.TrackError(ex, new Dictionary<string, string> {
                            ["Activity"] = "CheckPurchaseConsume"
                        });
                    } finally {
                        CrossInAppBilling.Current.DisconnectAsync();
                    }
                }
            });
            task.Start();

        }

        /// <summary>
        /// Completes the record for a store-reported purchase. It finds the record, marks it
        /// purchased and consumed unless it already was, saves, and fires the success callback.
        /// </summary>
        void OnSuccessPayment(string purchaseId, string productId)
        {
            PaymentBookData bookData = null;
            lock (Data)
            {
                // Matches on the prefixed id, because the store reports the id Pay sent. With
                // prefix P, a record with ProductId "book1" matches "Pbook1". LastOrDefault takes
                // the newest such record.
                bookData = Data.Books.LastOrDefault(t => prefix + t.ProductId == productId);
                if (bookData != null && !bookData.IsPurchased)
                {
                    bookData.IsPurchased = true;
                    bookData.IsConsumed = true;
                    bookData.PurchaseId = purchaseId;
                    DataStorageHelper.Save(dataFileName, Data);
                }
            }
            // The callback fires whenever a record matched, even one already purchased. It passes
            // the store's prefixed product id, unlike the callbacks in OpenTransaction.
            if (bookData != null)
                _paymentCallback(bookData.EbookId, bookData.BuySeed, productId, purchaseId);
        }

        /// <summary>
        /// Runs a background task under apiLock that connects, buys productId and, on Android,
        /// consumes it. Results go through the callbacks: a success callback with isConsumed false,
        /// then one with true; or an error callback with "null" or "error".
        /// </summary>
        public void Pay(string productId, PayCallback paymentCallback, PayErrorCallback paymentErrorCallback)
        {
            Task task = new Task(() =>
            {
                lock (apiLock)
                {
                    try
                    {
                        Task<bool> connection = CrossInAppBilling.Current.ConnectAsync(true);
                        connection.Wait();

                        var b = connection.Result;

                        Task<InAppBillingPurchase> purchase = CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase, null, null, null);
                        purchase.Wait();

                        var purchaseObj = purchase.Result;

                        if (purchaseObj == null)
                        {
                            paymentErrorCallback("null");
                        }
                        else
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                try
                                {
                                    // The first call lets the caller record the purchase before
                                    // the consume is attempted. The second follows once
                                    // ConsumePurchaseAsync completes without throwing, whatever
                                    // its bool result.
                                    paymentCallback(purchaseObj.Id, purchaseObj.PurchaseToken, false);
                                    Task<bool> consumed = CrossInAppBilling.Current.ConsumePurchaseAsync(productId, purchaseObj.PurchaseToken);
                                    consumed.Wait();
                                    var a = consumed.Result;
                                    paymentCallback(purchaseObj.Id, purchaseObj.PurchaseToken, true);
                                }
                                catch (Exception ex)
                                {
                                    // A consume failure is only tracked. Neither the error
                                    // callback nor the second success call happens, so the
                                    // caller's record stays purchased but unconsumed.
                                    Crashes.TrackError(ex, new Dictionary<string, string> {
                                        ["Activity"] = "Consume",
                                        ["productId"] = productId
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex, new Dictionary<string, string> {
                            ["Activity"] = "Pay",
                            ["productId"] = productId
                        });

                        // Any failure in connecting or purchasing reaches the caller only as
                        // "error"; the details go to Crashes.TrackError.
                        paymentErrorCallback("error");
                    }
                    finally
                    {
                        CrossInAppBilling.Current.DisconnectAsync();
                    }
                }
            });
            task.Start();
        }

        /// <summary>
        /// Compares the records with the JavaScript transaction list, which is keyed
        /// "EbookId-BuySeed". It confirms records that the list shows as settled, re-sends success
        /// for completed ones, and drops records that were confirmed earlier or are older than a
        /// day. It does nothing unless the whole list path is present.
        /// </summary>
        public void CheckDataFromJs(JsLocalSettings local_settings, PaymentCallback paymentCallback, PaymentErrorCallback paymentErrorCallback, PaymentConfirmCallback paymentConfirmCallback)
        {
            lock (Data)
            {
                if (local_settings.payment != null && local_settings.payment.transactions != null && local_settings.payment.transactions.list != null)
                {
                    var isChanged = false;
                    var confirmedItems = new List<PaymentBookData>();
                    foreach (var dataItem in Data.Books)
                    {
                        // For a record with EbookId "42" and BuySeed "7", the key looked for is
                        // "42-7".
                        var jsDataPair = local_settings.payment.transactions.list.FirstOrDefault(t => dataItem.EbookId + "-" + dataItem.BuySeed == t.Key);
                        // A missing entry gives the default pair, whose Key is null, so it fails
                        // this test. A match also needs buyMode above 1 and appFlag other than 1.
                        if (jsDataPair.Key != null && jsDataPair.Value != null && jsDataPair.Value.buyMode > 1 && jsDataPair.Value.appFlag != 1)
                        {
                            isChanged = true;
                            dataItem.IsConfirmed = true;
                            paymentConfirmCallback(dataItem.EbookId, dataItem.BuySeed);
                        }
                        else
                        {
                            // A record confirmed on an earlier pass is dropped once its JavaScript
                            // entry no longer matches the test above.
                            if (dataItem.IsConfirmed)
                            {
                                isChanged = true;
                                confirmedItems.Add(dataItem);
                            }
                            else
                            {
                                if (dataItem.IsPurchased && dataItem.IsConsumed)
                                {
                                    // Purchased and consumed records get their success callback
                                    // again on every pass until they are confirmed or removed.
                                    paymentCallback(dataItem.EbookId, dataItem.BuySeed, dataItem.ProductId, dataItem.PurchaseId);
                                }

                                // Records dated more than one day ago are dropped whether or not
                                // they completed.
                                if ((DateTime.Now - dataItem.Date).TotalDays > 1)
                                {
                                    confirmedItems.Add(dataItem);
                                }
                            }
                        }
                    }
                    // Removal waits until after the loop because changing a List while a foreach
                    // enumerates it throws InvalidOperationException.
                    confirmedItems.ForEach(t => { Data.Books.Remove(t); });
                    if (isChanged)
                    {
                        DataStorageHelper.Save(dataFileName, Data);
                    }
                }
            }
        }
    }
}
