/*
 * Plain settings container matching JSON fields. The copy constructor makes new selected_ids and
 * oWarn dictionaries with shared values, copies displayLang and revisionApproved, and leaves
 * account, payment, OS, deviceName and appVer unset.
 */
using System.Collections.Generic;
using System.Linq;

namespace Books {
    public class JsLocalSettings {
        public Dictionary<string, object> selected_ids;
        public Dictionary<string, object> oWarn;
        public Dictionary<string, object> account;
        public JsPayment payment;
        public string displayLang;
        public int revisionApproved;
        public string OS;
        public string deviceName;
        public string appVer;

        public JsLocalSettings() { }
        public JsLocalSettings(JsLocalSettings o) {
            selected_ids = o.selected_ids.ToDictionary(k => k.Key, v => v.Value);
            oWarn = o.oWarn.ToDictionary(k => k.Key, v => v.Value);
            displayLang = o.displayLang;
            revisionApproved = o.revisionApproved;
        }
    }
}
