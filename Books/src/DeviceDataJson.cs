/*
 * Holds per-device e-book, bookshelf, settings and local PDF data, plus a constructor copying the
 * e-book and local PDF maps.
 */
using System.Collections.Generic;
using System.Linq;
using Books.Pdf;

namespace Books
{
    public class DeviceDataJson
    {
        public Dictionary<string, Dictionary<string, dynamic>> ebooks;
        public Dictionary<string, Dictionary<string, object>> bookshelfs;
        public JsLocalSettings local_settings;
        public Dictionary<int, LocalPDFFileManager.LocalPDFInfo> local = new Dictionary<int, LocalPDFFileManager.LocalPDFInfo>();
        public string appMetricaProfileID = null;

        public DeviceDataJson() { }

        public DeviceDataJson (DeviceDataJson o)
        {
            // New outer and inner dictionaries are built, so adding or removing keys on the copy
            // leaves o untouched, but the values stay shared.
            ebooks = o.ebooks.ToDictionary(k => k.Key, v => v.Value.ToDictionary(kk => kk.Key, vv => vv.Value));
            local = o.local.ToDictionary(x => x.Key, v => v.Value);
        }
    }
}
