using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using System;
using Xamarin.Essentials;



namespace Books
{
    /// <summary>
    /// Класс для записив файле истории покупок
    /// </summary>
    public class PaymentBookData
    {
        public string EbookId;
        public string BuySeed;
        public string ProductId;
        public bool IsPurchased;
        public bool IsError;
        public bool IsConfirmed;
        public bool IsConsumed;
        public string PurchaseId;
        public string Error;
        public DateTime Date;
        public string History;
        /// <summary>
        /// This record is kept in the purchase history file. The Is* flags record how far each
        /// purchase has progressed.
        /// </summary>
        public string PurchaseToken;//внутренний идентификатор транзакции для Google и Marcket
    }
}
