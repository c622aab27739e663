/*
 * Payment data shaped as JSON: purchases, a transaction map with a lock string, and transaction
 * records. The copy constructors build new dictionaries but share their values, so a copied
 * JsPayment still refers to the same JsTransaction objects.
 */
using System.Collections.Generic;
using System.Linq;

namespace Books {

    public class JsPayment {
        public Dictionary<int, string> purchases;
        public JsTransactionParent transactions;
        public JsPayment() { }
        public JsPayment(JsPayment o) {
            purchases = o.purchases.ToDictionary(k => k.Key, v => v.Value);
            transactions = new JsTransactionParent();
            transactions.list = o.transactions.list.ToDictionary(k => k.Key, v => v.Value);
            // The lock string is copied as it is.
            transactions.@lock = o.transactions.@lock;
        }
    }

    public class JsTransactionParent {
        public Dictionary<string, JsTransaction> list;
        public string @lock;
    }

    public class JsTransaction {
        public Dictionary<string, object> account;
        public int buyChannel;
        public int buyMode;
        public long buyseed;
        public Dictionary<int, object> clientTime;
        public string ebook_id;
        public string tariff_price;
        public int appFlag;
        public JsTransaction() { }
        /// <summary>
        /// appFlag is not copied and stays 0 in the copy. A null account or clientTime makes
        /// ToDictionary throw.
        /// </summary>
        public JsTransaction(JsTransaction o) {
            account = o.account.ToDictionary(k => k.Key, v => v.Value);
            clientTime = o.clientTime.ToDictionary(k => k.Key, v => v.Value);
            buyChannel = o.buyChannel;
            buyMode = o.buyMode;
            buyseed = o.buyseed;
            ebook_id = o.ebook_id;
            tariff_price = o.tariff_price;
        }
    }
}
