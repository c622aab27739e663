using System.Collections.Generic;
using Books.Pdf;
using Newtonsoft.Json;

namespace Books
{
    /// <summary>
    /// Stores the app's data files as JSON. Writes take lckObj, which the page also takes while it
    /// loads.
    /// </summary>
    public static class DataStorageHelper
    {
        public static readonly object lckObj = new object();

        /// <summary>
        /// The data stored under fileName, or emptyData when there is none.
        /// </summary>
        public static T Load<T>(string fileName, string emptyData)
        {
            string json = FileHelper.ReadLocalTextFile(fileName);
            return JsonConvert.DeserializeObject<T>(string.IsNullOrEmpty(json) ? emptyData : json);
        }

        public static void Save(string fileName, object data)
        {
            Write(fileName, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// The device data arrives as JSON text and is stored as the script that sets
        /// window.DeviceData, the form of EbookData's default.
        /// </summary>
        public static void Save(string fileName, string deviceDataJson)
        {
            Write(fileName, "window.DeviceData = " + deviceDataJson + ";");
        }

        /// <summary>
        /// Writes defaultJs when the device data file is missing or empty; local is the saved index
        /// of local PDFs.
        /// </summary>
        public static void Check(string fileName, string defaultJs, out Dictionary<int, LocalPDFFileManager.LocalPDFInfo> local, string appMetricaID)
        {
            if (FileHelper.ReadLocalTextFile(fileName).Trim().Length == 0)
            {
                Write(fileName, defaultJs);
            }
            local = LocalPDFFileManager.Load();
        }

        static void Write(string fileName, string text)
        {
            lock (lckObj)
            {
                FileHelper.WriteTextFile(fileName, text);
            }
        }
    }
}
