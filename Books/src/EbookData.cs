/*
 * Keeps the app's in-memory device data (ebooks, bookshelves, local settings) and reconciles it
 * with JSON sent from the web layer. Init seeds a default device-data script, loads stored data
 * through DataStorageHelper, and creates a BookDownloader whose progress reports go to the
 * caller's callback. UpdateDeviceDataFromJs is the main path: it merges shelves and settings,
 * passes the settings to PaymentService, decides for each book whether to queue, keep or finish a
 * download, drops books the incoming data no longer lists, saves the raw JSON and raises
 * OnUpdateDiviceData. DeviceData is shared with the downloader and locked during merges, and
 * noDataLoaded changes how the first update treats new books.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Books.Pdf;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Books
{
    public class EbookData
    {
        /// <summary>
        /// Receives the ids of every book currently in the downloader's list. It is invoked on each
        /// download progress report and when a finished download is marked complete during an
        /// update.
        /// </summary>
        public delegate void UpdateProgressCallback(List<String> bookIds);

        public string indexPage = null;

        /// <summary>
        /// Relative path of the stored device-data script. Init seeds it with a default,
        /// getDeviceDataJs reads it, and UpdateDeviceDataFromJs overwrites it with each incoming
        /// JSON.
        /// </summary>
        public const string deviceDataFileName = "offline/scripts/devicedata.js";
        public PaymentService Payment;
        
        public Dictionary<String, Dictionary<String, object>> Books = new Dictionary<string, Dictionary<String, object>>();
        /// <summary>
        /// Cleared at the end of every UpdateDeviceDataFromJs call.
        /// </summary>
        public bool isPendingStoreData = false;
        public string CurrentBookId = null;
        public bool CurrentBookIsLocal = false;

        /// <summary>
        /// Cache script read by getEbookJs; Init switches it to an alternate name for one
        /// package-name prefix, so Init must run before the first read.
        /// </summary>
        private string ebookFile = "ebook.js";
        public bool IsOutOfMem = false;
        public bool IsNoInternet = false;
        public bool IsToDownload = false;

        public string urlHash = "";

        public Dictionary<string, int> EbookColumns = new Dictionary<string, int>();
        
        /// <summary>
        /// Static, so subscribers hear from every instance; raised with the merged DeviceData after
        /// each update is saved.
        /// </summary>
        public static event Action<DeviceDataJson> OnUpdateDiviceData;
        /// <summary>
        /// Set true after each update; only this class or subclasses can change it.
        /// </summary>
        public bool IsDiviceDataChanged { get; protected set; }

        public DeviceDataJson DeviceData;
        public BookDownloader Downloader;
        UpdateProgressCallback updateProgressCallback;
        /// <summary>
        /// Stays true until the first UpdateDeviceDataFromJs finishes. During that first call,
        /// unknown books that carry calc_passdata are added directly and the new-book branch with
        /// its alert does not run for them.
        /// </summary>
        public bool noDataLoaded = true;
        bool needCheckBookUpdatesOnDataLoad = false;
        /// <summary>
        /// Type "1" books use their own id as the file name; other types use calc_passdata. If that
        /// is empty and the purchases map holds the id parsed as an integer, the purchased name is
        /// used. Example: id "42", type "2", empty passdata, purchases {42: "abc"} gives "abc". The
        /// ebooks indexer throws for an unknown id, and Int32.Parse throws on the fallback path for
        /// a non-numeric id.
        /// </summary>
        public string GetBookFileName(string bookId)
        {
            string filename = (DeviceData.ebooks[bookId].GetValue("ebook_type") == "1") ? bookId : DeviceData.ebooks[bookId].GetValue("calc_passdata");
            if (filename.Length == 0 && DeviceData.local_settings.payment!=null && DeviceData.local_settings.payment.purchases!=null && DeviceData.local_settings.payment.purchases.ContainsKey(Int32.Parse(bookId)))
            {
                filename = DeviceData.local_settings.payment.purchases[Int32.Parse(bookId)];
            }
            return filename;
        }

        object lckObj=new object();
        /// <summary>
        /// Starts with empty ebooks and bookshelves and new local settings, so lookups in
        /// UpdateDeviceDataFromJs and GetBookFileName have collections to work on before any data
        /// is parsed.
        /// </summary>
        public EbookData(PaymentService payment)
        {
            this.Payment = payment;
            DeviceData = new DeviceDataJson();
            DeviceData.ebooks= new Dictionary<string, Dictionary<string, object>>();
            DeviceData.bookshelfs = new Dictionary<string, Dictionary<string, object>>();
            DeviceData.local_settings=new JsLocalSettings();
        }

        /// <summary>
        /// Paths are relative and resolved by FileHelper; the file name depends on ebookFile as set
        /// by Init.
        /// </summary>
        public string getEbookJs() => FileHelper.ReadLocalTextFile("offline/server/cache/" + ebookFile);

        public string getOptJs() => FileHelper.ReadLocalTextFile("offline/server/cache/opt.js");
        
        public string getDeviceDataJs() => FileHelper.ReadLocalTextFile(deviceDataFileName);

        /// <summary>
        /// Must run before UpdateDeviceDataFromJs, which uses Downloader and updateProgressCallback
        /// created here.
        /// </summary>
        public void Init(string appMetricaID, UpdateProgressCallback _updateProgressCallback, NoSpaceCallback noSpaceCallback)
        {
            updateProgressCallback = _updateProgressCallback;
            // IndexOf equal to 0 means the package name starts with this prefix, not merely
            // contains it.
            if (AppInfo.PackageName.IndexOf("by.brinoto.reader2") == 0)
            {
                ebookFile = "ebook1_2.js";
            }

            // The progress value is not passed on; the callback instead gets the ids of every book
            // still in the download list.
            Downloader = new BookDownloader(this, progress =>
            {

                updateProgressCallback(Downloader.DownloadList.Select(t => t.bookId).ToList());
            },noSpaceCallback);

            IPlatformInfo platformInfoService = Xamarin.Forms.DependencyService.Get<IPlatformInfo>();
            
            // Default device-data script used by DataStorageHelper.Check: no books, nine empty
            // shelves, default selected ids, display language, platform, device name, app version
            // and profile id. The device name is the platform-provided name when it has more than
            // one character, otherwise DeviceInfo.Name, followed by manufacturer and model in
            // parentheses. It is JavaScript-string-encoded so quotes in the name cannot end the
            // string literal early.
            string jsDevData = "window.DeviceData = { \"ebooks\":{ } ," +
                                "\"bookshelfs\":{ " +
                                    "\"1\":{ \"name\":\"Моя Полка 1\",\"ebook_ids\":\"\"}," +
                                    "\"2\":{ \"name\":\"Моя Полка 2\",\"ebook_ids\":\"\"}," +
                                    "\"3\":{ \"name\":\"Моя Полка 3\",\"ebook_ids\":\"\"}," +
                                    "\"4\":{ \"name\":\"Моя Полка 4\",\"ebook_ids\":\"\"}," +
                                    "\"5\":{ \"name\":\"Моя Полка 5\",\"ebook_ids\":\"\"}," +
                                    "\"6\":{ \"name\":\"Моя Полка 6\",\"ebook_ids\":\"\"}," +
                                    "\"7\":{ \"name\":\"Моя Полка 7\",\"ebook_ids\":\"\"}," +
                                    "\"8\":{ \"name\":\"Моя Полка 8\",\"ebook_ids\":\"\"}," +
                                    "\"9\":{ \"name\":\"Моя Полка 9\",\"ebook_ids\":\"\"}" +
                                 " }," +
                                 "\"local_settings\":{ " +
                                    "\"selected_ids\":{ \"-1\":1,\"0\":1,\"2\":\"\",\"5\":\"\"}, " +
                                    "\"displayLang\":\"ru\", "+
                                    "\"OS\":\""+Device.RuntimePlatform+"\","+
                                    "\"deviceName\":\"" + System.Web.HttpUtility.JavaScriptStringEncode((platformInfoService.Name!=null && platformInfoService.Name.Length>1)?(platformInfoService.Name + " (" + DeviceInfo.Manufacturer + " " + DeviceInfo.Model +")"):(DeviceInfo.Name + " (" + DeviceInfo.Manufacturer + " " + DeviceInfo.Model +")")) + "\"," +
                                    "\"appVer\":\""+VersionTracking.CurrentVersion+"\""+
                                  "}," +
                                "\"appMetricaProfileID\":\""+ appMetricaID+ "\"" +
                               "};";
            
            Dictionary<int, LocalPDFFileManager.LocalPDFInfo> jsLocalPdf;
            // Check receives the stored-file path and the default script and returns local PDF
            // info, which is attached to DeviceData.local.
            DataStorageHelper.Check(EbookData.deviceDataFileName, jsDevData, out jsLocalPdf, appMetricaID);
            DeviceData.local=jsLocalPdf;
        }

        /// <summary>
        /// Returns the id stored in Preferences under "userProfileID". If none is stored, or the
        /// stored one is empty, a new GUID is generated and saved, so later calls return that same
        /// id with isNewUser false.
        /// </summary>
        public static string GetAppMetricaUserProfileID(out bool isNewUser)
        {
            string appMetricaID = null;
            if (Preferences.ContainsKey("userProfileID"))
            {
                appMetricaID = Preferences.Get("userProfileID",null);
            }
            if (!string.IsNullOrEmpty(appMetricaID))
            {
                isNewUser = false;
                return appMetricaID;
            }
            appMetricaID=Guid.NewGuid().ToString();
            Preferences.Set("userProfileID", appMetricaID);
            
            isNewUser = true;
            return appMetricaID;
        }
        
        public void ParseDeviceData(string json)
        {
            try
            {
                // Cuts from the first "{" through the last "}", so a script such as
                // "window.DeviceData = {...};" becomes the bare JSON object. Without braces
                // IndexOf returns -1 and Substring throws; the error goes to App Center Crashes
                // and DeviceData keeps its previous value.
                json = json.Substring(json.IndexOf("{"), json.LastIndexOf("}") - json.IndexOf("{") + 1);
                DeviceData = JsonConvert.DeserializeObject<DeviceDataJson>(json);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Serializes the whole current DeviceData, including data merged by
        /// UpdateDeviceDataFromJs.
        /// </summary>
        public string GetDeviceDataJson()
        {
            return JsonConvert.SerializeObject(DeviceData);
        }

        /// <summary>
        /// Replaces the stored entry for bookId with the incoming dictionary from jsData. An
        /// existing entry is removed first so Add does not throw on a duplicate key. Callers here
        /// hold the DeviceData lock.
        /// </summary>
        public void AddBookDataToDeviceData(string bookId, DeviceDataJson jsData)
        {
            if (DeviceData.ebooks.ContainsKey(bookId))
            {
                int isCoverLoaded;
                if (DeviceData.ebooks[bookId].ContainsKey("isCoverLoaded"))
                {
                    isCoverLoaded = (int)DeviceData.ebooks.GetItemValue(bookId, "isCoverLoaded");
                }
                int loadPercentage;
                if (DeviceData.ebooks[bookId].ContainsKey("isCoverLoaded"))
                {
                    loadPercentage = (int)DeviceData.ebooks.GetItemValue(bookId, "loadPercentage");
                }
                int access_date;
                if (DeviceData.ebooks[bookId].ContainsKey("ebook_access_date"))
                {
                    access_date = (int)DeviceData.ebooks.GetItemValue(bookId, "ebook_access_date");
                }
                DeviceData.ebooks.Remove(bookId);
            }
            DeviceData.ebooks.Add(bookId, jsData.ebooks.GetValue(bookId));
            
        }
        
        public void UpdateBookAccessDate(string bookId)
        {
            if (DeviceData.ebooks.ContainsKey(bookId))
            {
                // Seconds since the Unix epoch, in UTC, cast to int. Books not yet in ebooks are
                // left untouched.
                int ts = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                DeviceData.ebooks.SetItemValue(bookId, "ebook_access_date", ts);
            }
        }

        /// <summary>
        /// Merges incoming web data into DeviceData in order: device id, shelves and settings,
        /// payment check, per-book download decisions, removal of vanished books, save, and event.
        /// The payment, error and confirm callbacks are only passed on to PaymentService.
        /// </summary>
        public void UpdateDeviceDataFromJs(string json,PaymentCallback paymentCallback, PaymentErrorCallback paymentErrorCallback,PaymentConfirmCallback paymentConfirmCallback)
        {
            
            // Stores the device id once. 12 is the length of the "deviceId":" prefix, and the next
            // 36 characters are taken as the value; later calls keep the first stored id.
            if (!Preferences.ContainsKey("deviceId") && json.Contains("\"deviceId\":\""))
            {
                int deviceIdSubStrStart = json.IndexOf("\"deviceId\":\"");
                string deviceIdValue = json.Substring(deviceIdSubStrStart + 12, 36);
                Preferences.Set("deviceId", deviceIdValue);
            }

            var jj = json.Substring(json.IndexOf("local_settings"));
            bool accountIsReset = false;
            // DateParseHandling.None keeps date-like strings as plain strings instead of
            // converting them to DateTime.
            var settings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            };
            DeviceDataJson jsdata = JsonConvert.DeserializeObject<DeviceDataJson>(json, settings);
            lock (DeviceData)
            {
                // Incoming shelves overwrite shelves with the same key; stored shelves missing
                // from the incoming data stay.
                foreach (var bookshelf in jsdata.bookshelfs)
                {
                    //all actual data from bookshelfs would be saved
                    DeviceData.bookshelfs.SetValue(bookshelf.Key, bookshelf.Value);
                }

                // An account counts as reset when the stored account had a sessionId and the
                // incoming account has none. That flag later stops downloaded files from being
                // deleted.
                if (DeviceData.local_settings != null
                    && DeviceData.local_settings.account != null
                    && jsdata.local_settings != null
                    && jsdata.local_settings.account != null
                    && DeviceData.local_settings.account.ContainsKey("sessionId")
                    && !jsdata.local_settings.account.ContainsKey("sessionId"))
                {
                    accountIsReset = true;
                }

                // Settings are replaced as a whole, so anything kept only locally in the old
                // settings object is not carried over.
                DeviceData.local_settings = jsdata.local_settings;
            }
            
            {
                // Runs after the lock is released, using the settings just merged.
                Payment.CheckDataFromJs(DeviceData.local_settings, paymentCallback, paymentErrorCallback,paymentConfirmCallback);
            }

            // Each incoming book gets loadStage 0 if it has none, so the stage checks below always
            // find a value. Books without calc_passdata are not merged or downloaded here, but
            // they still count as present in the removal pass.
            foreach (var item in jsdata.ebooks)
            {
                if (!item.Value.ContainsKey("loadStage"))
                {
                    item.Value.SetValue("loadStage", 0);
                }

                if (item.Value.ContainsKey("calc_passdata"))
                {
                    // First call only: unknown books are copied as they arrive without queuing a
                    // download, so the new-book branch below does not run for them.
                    if (noDataLoaded)
                        if (!DeviceData.ebooks.ContainsKey(item.Key))
                        {
                            lock (DeviceData) 
                            {
                                AddBookDataToDeviceData(item.Key,jsdata);
                            }
                        }
                        
                    lock (DeviceData)
                    {
                        // Makes sure every stored book has a cover flag, defaulting to 0, before
                        // it is compared below.
                        if (DeviceData.ebooks.ContainsKey(item.Key))
                            if (!DeviceData.ebooks[item.Key].ContainsKey("isCoverLoaded"))
                            {
                                DeviceData.ebooks.SetItemValue(item.Key, "isCoverLoaded", 0);
                            }
                    }


                    // After the first call, a book the device did not know is added with cover and
                    // percentage at 0, gets a fresh access date, shows a short alert with book and
                    // download counts, and is queued unless its incoming stage is 2.
                    if (!DeviceData.ebooks.ContainsKey(item.Key))
                    {
                        dynamic loadStage = 0;
                        lock (DeviceData)
                        {
                            AddBookDataToDeviceData(item.Key,jsdata);
                            DeviceData.ebooks.SetItemValue(item.Key, "isCoverLoaded", 0);
                            DeviceData.ebooks.SetItemValue(item.Key, "loadPercentage", 0);
                            UpdateBookAccessDate(item.Key);
                            DependencyService.Get<IMessage>().ShortAlert("New book! " + item.Key + " total books: " + DeviceData.ebooks.Count + " dwnld: " + Downloader.DownloadList.Count);
                        }

                        if (item.Value.ContainsKey("loadStage"))
                        {
                            loadStage = item.Value.GetValue("loadStage");
                        }
                        else
                        {
                            lock (DeviceData)
                            {
                                DeviceData.ebooks.SetItemValue(item.Key, "loadStage", 0);
                            }
                        }

                        if (loadStage != 2 && !noDataLoaded)
                        {
                            Downloader.QueueDownload(item.Key);
                        }

                    }
                    else
                    {
                        dynamic loadStage = 0;
                        if (item.Value.ContainsKey("loadStage"))
                        {
                            loadStage = item.Value.GetValue("loadStage");
                        }
                        else
                        {
                            item.Value.SetValue("loadStage", 0);
                        }

                        // A stored stage of 1 is set back to 0 when the incoming data reports 0.
                        // Dynamic comparison is used because the values are stored as plain
                        // objects.
                        if (DeviceData.ebooks[item.Key]["loadStage"] == 1 && loadStage == 0)
                        {
                            DeviceData.ebooks[item.Key]["loadStage"] = loadStage;
                        }

                        dynamic isCoverLoaded = 0;
                        if (item.Value.ContainsKey("isCoverLoaded"))
                        {
                            isCoverLoaded = item.Value.GetValue("isCoverLoaded");
                        }


                        // calc_passdata, ebook_type and ebook_file_url are taken from the incoming
                        // data when they differ, so GetBookFileName and the downloader see current
                        // values.
                        if (DeviceData.ebooks.GetItemValue(item.Key, "calc_passdata") != item.Value.GetValue("calc_passdata"))
                        {
                            lock (DeviceData)
                            {
                                DeviceData.ebooks[item.Key]["calc_passdata"] = item.Value.GetValue("calc_passdata");
                            }
                        }
                        if (DeviceData.ebooks.GetItemValue(item.Key, "ebook_type") != item.Value.GetValue("ebook_type"))
                        {
                            lock (DeviceData)
                            {
                                DeviceData.ebooks[item.Key]["ebook_type"] = item.Value.GetValue("ebook_type");
                            }
                        }
                        if (DeviceData.ebooks.GetItemValue(item.Key, "ebook_file_url") != item.Value.GetValue("ebook_file_url"))
                        {
                            lock (DeviceData)
                            {
                                DeviceData.ebooks[item.Key]["ebook_file_url"] = item.Value.GetValue("ebook_file_url");
                            }
                        }


                        // isCoverLoaded comes from the incoming data and is 0 when absent, so any
                        // unfinished book whose incoming cover flag is 0 is queued.
                        if (loadStage != 2 && isCoverLoaded == 0)//if loadStage=2 - DL was complete. Not need to load again!
                        {
                            Downloader.QueueDownload(item.Key);
                        }

                        else
                        {
                            lock (DeviceData)
                            {
                                // Stage-1 books and books with no resolvable file name are
                                // skipped. Otherwise the local file is checked before deciding.
                                if (loadStage != 1 && !string.IsNullOrEmpty(GetBookFileName(item.Key)))
                                {
                                    bool needCheckReDL=false;
                                    string fileName = "";
                                    string fileSize="";
                                    var fpath = "";

                                    fileName = GetBookFileName(item.Key);
                                    fileSize = DeviceData.ebooks.GetItemValue(item.Key, "bookpart_filesize");
                                    // Local file path built from the book's file name through
                                    // FileHelper.getPDFEntryName under offline/e.files/.
                                    fpath = "offline/e.files/" + FileHelper.getPDFEntryName(fileName);

                                    //нужно проверить наличие файла и если его нет загружаем заново!
                                    bool fileExists = FileHelper.LocalFileExists(fpath);
                                    bool fileSizeIsValid = false;
                                    if (fileExists)
                                    {
                                        long fileSizeActual = FileHelper.LocalFileSize(fpath);
                                        // The size only matches when the byte count equals the
                                        // stored bookpart_filesize text after trimming. For
                                        // example, "1048576 " matches a 1048576-byte file.
                                        fileSizeIsValid = fileSizeActual.ToString() == fileSize.Trim();
                                    }
                                    // In progress means listed in the downloader with less than
                                    // 100 percent. A missing or wrongly sized file is queued again
                                    // only when it is not in progress.
                                    bool isDownloading = Downloader.DownloadList.Any(t => t.bookId == item.Key) && Downloader.DownloadList.First(t => t.bookId == item.Key).loadPercentage < 100;
                                    needCheckReDL = (!fileExists || !fileSizeIsValid) && !isDownloading;

                                    // A book that is not in the download list and whose incoming
                                    // percentage is not "100" is also queued.
                                    if (needCheckReDL || (!Downloader.DownloadList.Any(t => t.bookId == item.Key) && item.Value.GetValue("loadPercentage").ToString() != "100"))
                                    {
                                        Downloader.QueueDownload(item.Key);
                                    }
                                    else
                                    if (Downloader.DownloadList.Any(t => t.bookId == item.Key))
                                    {
                                        // Still downloading, so the book is left alone.
                                        if (Downloader.DownloadList.First(t => t.bookId == item.Key).loadPercentage != 100)
                                            continue;
                                        else
                                        if (item.Value.GetValue("loadPercentage").ToString()=="100")
                                        {
                                            // Both the downloader and the incoming data report 100
                                            // percent, so the entry leaves the download list.
                                            Downloader.RemoveBookFromList(Downloader.DownloadList.First(t => t.bookId == item.Key));
                                        }
                                        else
                                        {
                                            // The downloader has finished but the incoming data
                                            // does not yet show it. The book is marked 100 percent
                                            // with cover flag 2, and the callback is told so the
                                            // UI can update.
                                            DeviceData.ebooks.SetItemValue(item.Key, "loadPercentage", 100);
                                            DeviceData.ebooks.SetItemValue(item.Key, "isCoverLoaded", 2);
                                            updateProgressCallback(Downloader.DownloadList.Select(t => t.bookId).ToList());
                                        }
                                    }
                                    else
                                    if (!Downloader.DownloadList.Any(t => t.bookId == item.Key) && item.Value.GetValue("loadPercentage").ToString()!="100")
                                    {
                                        Downloader.QueueDownload(item.Key);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Keys are copied with ToList so books can be removed from ebooks while looping.
            lock (DeviceData)
            {
            //если образцов в новом устройстве нет - старые удаляем
            foreach (var bookId in DeviceData.ebooks.Keys.ToList())
                {
                    // A book the incoming data reports as stage 1 at 0 percent, while stored as
                    // stage 0 and not complete, is reset to stage 1 and 0 percent. Its file is
                    // deleted unless the account was reset, and any running download for it is
                    // cancelled.
                    if (jsdata.ebooks.ContainsKey(bookId)
                        && jsdata.ebooks[bookId]["loadStage"].ToString()=="1"
                        && jsdata.ebooks[bookId]["loadPercentage"].ToString()=="0"
                        && DeviceData.ebooks[bookId]["loadPercentage"].ToString()!="100"
                        && DeviceData.ebooks[bookId]["loadStage"].ToString()=="0")
                        {
                            DeviceData.ebooks[bookId]["loadPercentage"] = 0;
                            DeviceData.ebooks[bookId]["loadStage"] = 1;
                            var oldFile = GetBookFileName(bookId);
                            if (oldFile != "")
                            {
                                oldFile = FileHelper.getPDFEntryName(oldFile);
                                if (!accountIsReset)// we need save downloaded files after account logout
                                    FileHelper.DeleteFile("offline/e.files/" + oldFile);
                            }

                            Downloader.DownloadList.Where(t => t.bookId == bookId).ToList().ForEach(b =>
                            {
                                if (b.cancellation != null)
                                {
                                    b.cancellation.Cancel(true);
                                }
                            });
                        }                                
                        // Books missing from the incoming data are removed from ebooks. Their file
                        // is deleted unless the account was reset, and their downloads are
                        // cancelled and dropped from the list.
                        if (!jsdata.ebooks.ContainsKey(bookId))
                        {
                            var oldFile = GetBookFileName(bookId);
                            if (oldFile != "")
                            {
                                oldFile = FileHelper.getPDFEntryName(oldFile);
                                if (!accountIsReset)// we need save downloaded files after account logout
                                    FileHelper.DeleteFile("offline/e.files/" + oldFile);
                            }

                            DeviceData.ebooks.Remove(bookId);
                            Downloader.DownloadList.Where(t => t.bookId == bookId).ToList().ForEach(b =>
                            {
                                if (b.cancellation != null)
                                {
                                    b.cancellation.Cancel(true);
                                }
                                Downloader.RemoveBookFromList(b);
                            });
                        }
                                    
                
                }
            }

            // Saves the raw incoming JSON, not the merged DeviceData, so values set only locally
            // above are not part of this saved copy.
            DataStorageHelper.Save(deviceDataFileName, json);
            
            IsDiviceDataChanged = true;
            
            OnUpdateDiviceData?.Invoke(DeviceData);
            isPendingStoreData = false;

            // On the first call only, iOS asks the billing plugin for in-app purchases on the main
            // thread. The returned task is not awaited, so this method does not wait for the
            // result.
            if (noDataLoaded)// is true  only on first function call
            {
                MainThread.BeginInvokeOnMainThread(()=>{
                    if (Device.RuntimePlatform == "iOS")
                    {
                        Plugin.InAppBilling.CrossInAppBilling.Current.GetPurchasesAsync(Plugin.InAppBilling.ItemType.InAppPurchase);
                    }
                });
            }

            // Cleared last, so everything above in this call still saw the first-call state.
            noDataLoaded = false;

        }
    }
    
}
