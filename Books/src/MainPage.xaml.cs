using Books.AppMetrica;
using Books.Pdf;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Books
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Port of the loopback HTTP address that the main page and the viewer load from whenever
        /// file URLs are not used.
        /// </summary>
        public int localPort = 1234;
        EbookData Data { get { return (Application.Current as App).Data; } }
        PaymentService Payment { get { return (Application.Current as App).Payment; } }
        public bool isInitialized;
        public int State = 1; //1 - main window, 2 - viewer window

        public bool hashUsed = false;
        public bool isWebLoaded = false;
        public bool waitFlag;

        string indexPage= "index2_8tkcoJXLzL8H7UtvDBUr.html";
        string viewerPage = "viewer.html";

        public MainPage()
        {
            // IndexOf returning 0 means the package name starts with this prefix, and only then
            // are the alternate main and viewer pages used.
            if (AppInfo.PackageName.IndexOf("by.brinoto.reader2") == 0)
            {
                indexPage = "preview2_8tkcoJXLzL8H7UtvDBUr.html";
                viewerPage = "viewer2.html";
            }

            InitializeComponent();

            // On iOS the web view does not load file URLs, so every page load there goes through
            // the loopback server.
            if (Device.RuntimePlatform == Device.iOS)
            {
                webViewCanLoadLocalFiles = false;
            }

            // Hooks the main web view's navigation before any page loads, so command URLs are
            // intercepted from the first page on.
            reattach();
            isInitialized = true;

            
            // The first page loads only when app data exists and the index page is already in the
            // offline folder; otherwise the view stays empty until RefreshWebView is called.
            if (Data != null && File.Exists(FileSystem.AppDataDirectory + "/offline/" + indexPage))
            {
                RefreshWebView();
            }

            // These static events report PDFs that were added or reopened, and each handler
            // forwards the file's id, escaped name and size to a page function.
            LocalPDFFileManager.OnAddNewFile += LocalPDFFileManager_OnAddNewFile;
            LocalPDFFileManager.OnOpenExistFile += LocalPDFFileManager_OnOpenExistFile;
        }

        private void Payment_OnConsumed()
        {
            SendAppMetricaReport("Purchase");
        }

        private void LocalPDFFileManager_OnOpenExistFile(int id, LocalPDFFileManager.LocalPDFInfo info, LocalPDFFileManager.OpenPDFType openPDFType)
        {
            // Doubled braces in the format string become literal JSON braces; for example id 3,
            // name a.pdf and size 100 give
            // apiAddExistPDF("openFromPicker",{"id":3,"fname":"a.pdf","fsize":100}).
            this.RunInJS(string.Format("apiAddExistPDF(\"{0}\",{{\"id\":{1},\"fname\":\"{2}\",\"fsize\":{3}}})", openPDFType.ToString(), id, JsEscape(info.fname), info.fsize));
        }

        private void LocalPDFFileManager_OnAddNewFile(int id, LocalPDFFileManager.LocalPDFInfo info, LocalPDFFileManager.OpenPDFType openPDFType)
        {
            this.RunInJS(string.Format("apiAddLocal(\"{0}\",{{\"id\":{1},\"fname\":\"{2}\",\"fsize\":{3}}})", openPDFType.ToString(), id, JsEscape(info.fname), info.fsize));
        }

        public void reattach()
        {
            // Removing the handler before adding it keeps exactly one subscription, even when
            // reattach runs again for the same view.
            www.Navigating -= Www_Navigating;
            www.Navigating += Www_Navigating;
        }
        protected override async void OnAppearing()
        {
            
        }

        /// <summary>
        /// Cleared on iOS; decides whether a load can use a file URL instead of the loopback
        /// address.
        /// </summary>
        bool webViewCanLoadLocalFiles = true;
        double width;
        protected override void OnSizeAllocated(double _width, double _height)
        {
            base.OnSizeAllocated(_width, _height);
            width = _width;
        }

        public string GetRandomUrlPart()
        {
            // Gives the millisecond of the current second (0 to 999) as the query string, so
            // successive loads usually differ in address, although a value can repeat.
            return DateTime.Now.Millisecond.ToString();
        }

        /// <summary>
        /// Adds or removes the &amp;opt=upd marker in the stored fragment; for example a null hash
        /// with true becomes "#&amp;opt=upd", "#p=3" with true becomes "#p=3&amp;opt=upd", and
        /// false removes every occurrence of the marker.
        /// </summary>
        public void StoreHash(bool b)
        {
            if ((www != null) && (Data != null))
            {
                String addition = "&opt=upd";
                if (b) {
                    if (String.IsNullOrEmpty(Data.urlHash)) {
                        Data.urlHash = "#" + addition;
                    }else if (!Data.urlHash.Contains(addition))
                    {
                        Data.urlHash += addition;
                    }
                } else if (! String.IsNullOrEmpty(Data.urlHash))
                {
                    Data.urlHash = Data.urlHash.Replace(addition, "");
                }
            }
        }
        /// <summary>
        /// Queues a reload of the main page on the main thread while holding the shared storage
        /// lock, so the reload does not overlap other work that takes the same lock.
        /// </summary>
        public void RefreshWebView()
        {
            if ((www!=null) && (Data != null))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    lock (DataStorageHelper.lckObj)
                    {
                        if (www.Source == null)
                        {
                            if (webViewCanLoadLocalFiles)
                            {
                                www.Source = "file://" + FileSystem.AppDataDirectory + "/offline/" + Data.indexPage + "?" + GetRandomUrlPart() + Data.urlHash;
                            }
                            else
                            {
                                www.Source = "http://127.0.0.1:" + localPort + "/" + Data.indexPage + "?" + GetRandomUrlPart() + Data.urlHash;
                            }
                        }
                        else
                        {
                            www.Source = "http://127.0.0.1:" + localPort + "/" + Data.indexPage + "?" + GetRandomUrlPart() + Data.urlHash;
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Replaces the main web view with a new one instead of changing its address: it closes any
        /// open book, swaps the view inside its parent layout and loads the page again.
        /// </summary>
        public void ForceRefreshWebView()
        {
            if ((www != null) && (Data != null))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    lock (DataStorageHelper.lckObj)
                    {
                        // The main view's parent is cast to StackLayout, and the new view is added
                        // to that same parent.
                        var sl = www.Parent as StackLayout;
                        ClosePdf();
                        sl.Children.Remove(www);
                        www = new WebView()
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };
                        sl.Children.Add(www);
                        if (webViewCanLoadLocalFiles) {
                            www.Source = "file://" + FileSystem.AppDataDirectory + "/offline/" + Data.indexPage + "?" + GetRandomUrlPart() + Data.urlHash;
                        } else {
                            String url = "http://127.0.0.1:" + localPort + "/" + Data.indexPage + "?" + GetRandomUrlPart() + Data.urlHash;
                            www.Source = new UrlWebViewSource()
                            {
                                Url = url
                            };
                        }
                        // The new WebView has no Navigating handler, so the page's command URLs
                        // would not be intercepted without this call.
                        reattach();
                    }
                });
            }
        }

        /// <summary>
        /// The single entry point for page-to-native calls, shared by the main view and the viewer.
        /// Command URLs are cancelled and dispatched, loopback and file URLs load normally and keep
        /// their fragment, and any other address opens in the system browser.
        /// </summary>
        private void Www_Navigating(object sender, WebNavigatingEventArgs e)
        {
            string command = "";
            string parameters = "";
            try {
                String urlPath = "http://api.";
                if (e.Url.IndexOf(urlPath) == 0) {
                    command = e.Url.Contains("?") ? e.Url.Substring(urlPath.Length, e.Url.IndexOf("?") - urlPath.Length) : e.Url.Substring(urlPath.Length);
                    parameters = e.Url.Contains("?") ? e.Url.Substring(e.Url.IndexOf("?") + 1) : "";
                    // An empty command makes Last throw, and the outer catch then logs the error
                    // and cancels the navigation.
                    if (command.Last()=='/')
                    {
                        command = command.Substring(0,command.Length-1);
                    }

                    command = command.ToLower();
                    DumpData(command, parameters);
                    // Cancelling keeps the view on its current page, because the pseudo-address is
                    // never actually loaded.
                    e.Cancel = true;

                    // Commands run after 100 ms in a thread-pool continuation, outside the
                    // navigation event. Exceptions there are reported with the command and its
                    // parameters and then logged.
                    Task.Delay(100).ContinueWith(t => {
                        try {
                            switch (command)
                            {
                                case ("openhelp"):
                                    DumpData("devicedata", Data.getDeviceDataJs());
                                    DumpData("ebook", Data.getEbookJs());
                                    DumpData("opt", Data.getOptJs());
                                    break;
                                case ("opentransaction"):
                                    OpenTransaction(parameters);
                                    break;
                                case ("closepdfwindow"):
                                    // The close command is ignored unless a book is open, and the
                                    // open commands are ignored unless the main window is active,
                                    // so a repeated request cannot open a second viewer.
                                    if (State!=2) break;
                                    ClosePdf();
                                    break;
                                case ("openclose"):
                                    Process.GetCurrentProcess().CloseMainWindow();
                                    break;
                                case ("getlocalpdfdata"):
                                    // The saved list is passed by ref, so SavesIsValid can replace
                                    // it before it is serialised back to the page.
                                    LocalPDFFileManager.SavesIsValid(ref Data.DeviceData.local);
                                    this.RunInJS("apiLocalPDFData(" + JsonConvert.SerializeObject(Data.DeviceData.local) + ")");
                                    break;
                                case ("openweb"):
                                    // The browser is opened on the main thread, and any failure
                                    // there, such as an invalid address, is ignored.
                                    MainThread.InvokeOnMainThreadAsync(async () => {
                                        try { await Browser.OpenAsync(new Uri(parameters), BrowserLaunchMode.External); }
                                        catch { }
                                    }); break;
                                case ("openpdf"):
                                    if (State!=1) break;
                                    OpenPdfInNewByFileBString(parameters, false);
                                    break;
                                case ("openlocalpdf"):
                                    if (State!=1) break;
                                    OpenPdfInNewByFileBString(parameters, true);
                                    break;
                                case ("openmetrika"):
                                    SendAppMetricaReport(parameters);
                                    break;
                                case ("openlocal"):
                                    LocalPDFFileManager localPdf = new LocalPDFFileManager();

                                    // Shows the file picker. A selected path is saved on a
                                    // background task, and an empty result is reported as
                                    // fileNoSelected.
                                    localPdf.LoadPdf(path =>
                                    {
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            Task.Run(() => { 
                                                localPdf.SavePDF(path, this.Data.DeviceData, false);
                                            });
                                        }
                                        else
                                        {
                                            LocalPDFFileManager.ThrowErrot(LocalPDFFileManager.OpenPDFType.openFromPicker, LocalPDFFileManager.ErrorCode.fileNoSelected, null);
                                        }
                                    });
                                    break;
                                case ("openlocaldel"):
                                    LocalPDFFileManager lpdfm = new LocalPDFFileManager();
                                    lpdfm.RemovePDF(parameters, Data.DeviceData);
                                    break;
                                case ("openshare"):
                                    OpenShare(parameters);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex, new Dictionary<string, string>() { { "command", command }, { "parameters", parameters } });
                            DumpData(command, parameters + " Exception:" + ex.ToString());
                        }
                    });
                }
                else
                {
                    // Any URL that does not start as a local file or the loopback server opens in
                    // the system browser and is never loaded inside the app.
                    if ((e.Url.IndexOf("file:") != 0) && (e.Url.IndexOf("http://127.0.0.1:") != 0)) //that is not allowed
                    {
                        e.Cancel = true;
                        var url = e.Url;

                        var uri = new Uri(url);
                        var options = new BrowserLaunchOptions
                        {
                            LaunchMode = BrowserLaunchMode.SystemPreferred,
                            TitleMode = BrowserTitleMode.Show,
                            PreferredToolbarColor = Color.White,
                            PreferredControlColor = Color.Navy
                        };
                        Browser.OpenAsync(uri, options);
                    }else
                    {
                        // For local and loopback pages, everything from '#' onward is stored, so
                        // later reloads restore the page's fragment; an index of -1 (no '#') is
                        // skipped.
                        var hashIndex = e.Url.IndexOf('#');
                        if (hashIndex > 0)
                        {
                            Data.urlHash = e.Url.Substring(hashIndex);
                        }
                    }
                }
            } catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>() { { "url", e.Url } });
                DumpData(command, parameters + " Exception:" + ex.ToString());
                e.Cancel = true;
            }
        }
        
        /// <summary>
        /// Line breaks are removed so that each log entry stays on one console line.
        /// </summary>
        private void DumpData(String name, String data) {
            Console.WriteLine("log: " + name + " " + data.Replace("\r", "").Replace('\n', ' '));
        }
        /// <summary>
        /// Example: "uid1,com.x.book,100,2,seed9&amp;t=1" uses only the part before '&amp;'. That
        /// gives the ebook "uid1", the seed "seed9" and the key "com_x_book"; both prices are
        /// parsed but not passed on. Fewer than five fields throws, and the command handler reports
        /// that.
        /// </summary>
        public void OpenTransaction(String param)
        {
            param = HttpUtility.UrlDecode(param.Split('&')[0]);
            string[] parameters = param.Split(',');
            string ebookUid = parameters[0];
            string productId = parameters[1];
            string priceRub = parameters[2];
            string priceUsd = parameters[3];
            string buySeed = parameters[4];
            string key = productId.Replace('.','_');
            Payment.OpenTransaction(ebookUid, buySeed, key);
        }

        public void PaymentCallback(string ebookid, string buyseed, string productId, string purchaseToken)
        {
            // Product ids are sent back with '_' turned into '.', reversing OpenTransaction. The
            // page function is called only if the page defines it.
            this.RunInJS("if(window.apiTransaction) apiTransaction('" + JsEscape(ebookid) + "','" + JsEscape(buyseed) + "',true,'" + JsEscape(purchaseToken) + "','','" + JsEscape(productId.Replace('_', '.')) + "')");
        }

        public void PaymentErrorCallback(string ebookid, string buyseed, string productId, string error)
        {
            this.RunInJS("if(window.apiTransaction) apiTransaction('" + JsEscape(ebookid) + "','" + JsEscape(buyseed) + "',false,null,'" + JsEscape(error) + "','" + JsEscape(productId.Replace('_', '.')) + "')");
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added later are not doubled. The result
        /// fits inside both single- and double-quoted JavaScript strings; for example a'b becomes
        /// a\'b.
        /// </summary>
        private static string JsEscape(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Queues the script on the main thread and does not wait for its result.
        /// </summary>
        public void RunInJS(String js)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                www.EvaluateJavaScriptAsync(js);
            });
        }

        /// <summary>
        /// State changes at once so that new commands see the main window as active, while removing
        /// the viewer waits on the main thread.
        /// </summary>
        public void ClosePdf()
        {
            State = 1;

            MainThread.BeginInvokeOnMainThread(() => {
                DeleteViewer();
            });
        }

        public void SendCommand(String command)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                www.EvaluateJavaScriptAsync(command);
            });
        }

        public void SetWarns() {
            MainThread.BeginInvokeOnMainThread(() => {
                Data.IsNoInternet = (Connectivity.NetworkAccess != NetworkAccess.Internet);
                // Counts the downloads still in stage 0 below 100 percent, plus those in stage 1
                // whose cover has not loaded. Any such download sets the download warning.
                var downInfo = Data.Downloader.DownloadList.Where(t => t != null && ((t.loadPercentage < 100 && t.loadStage== 0) || (t.isCoverLoaded == 0 && t.loadStage == 1))).ToList().Count();
                Data.IsToDownload = (downInfo) > 0;
                // Sends the three flags as 1 or 0, for example apiSetWarns(0,1,1), and only when
                // the page defines the function.
                www.EvaluateJavaScriptAsync("if(window.apiSetWarns) apiSetWarns(" + (Data.IsOutOfMem ? "1" : "0") + "," + (Data.IsNoInternet ? "1" : "0") + "," + (Data.IsToDownload ? "1" : "0") + ")");
            });
        }

        public void storeData()
        {
            MainThread.BeginInvokeOnMainThread(() => {
                www.EvaluateJavaScriptAsync("theDevice.doStoreData()");
            });
        }
        const int partLength = 512 * 1024;
        /// <summary>
        /// The book viewer; it is null while the main window is active, which DeleteViewer and the
        /// back button rely on.
        /// </summary>
        WebView viever = null;
        StringBuilder sb = new StringBuilder(partLength+200);
        /// <summary>
        /// Hides the main view and adds a viewer that uses the same navigation handler, so the
        /// viewer can send command URLs too.
        /// </summary>
        WebView CreateViewer()
        {
            www.IsVisible = false;
            WebView newViewer = new WebView();
            newViewer.Navigating += Www_Navigating;
            newViewer.HorizontalOptions = LayoutOptions.FillAndExpand;
            newViewer.VerticalOptions = LayoutOptions.FillAndExpand;
            wwwLayout.Children.Add(newViewer);
            return newViewer;
        }
        /// <summary>
        /// Does nothing when no viewer exists. Otherwise it loads about:blank into the removed
        /// viewer and shows the main view again.
        /// </summary>
        public void DeleteViewer()
        {
            if (viever!=null)
            {
                wwwLayout.Children.Remove(viever);
                viever.Source = "about:blank";
                viever = null;
                www.IsVisible = true;
            }
        }
        public void OpenShare(String param)
        {
            // Expects a URL-encoded address and a title as the first two '&'-separated parts, and
            // throws if the title part is missing.
            var par = param.Split('&');

            String uri = HttpUtility.UrlDecode(par[0]);
            String title = HttpUtility.UrlDecode(par[1]);

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Share.RequestAsync(new ShareTextRequest
                {
                    Uri = uri,
                    Title = title
                });

            });
        }

        public void SendAppMetricaReport(string message)
        {
            // Null or empty messages are not sent, and any exception from the metrics service is
            // swallowed.
            try
            {
                if (!string.IsNullOrEmpty(message))
                {
                    var service = DependencyService.Get<IAppMetrica>();
                    service.ReportEvent(message);
                }
            }
            catch { }
        }

        public void OpenPdfInNewByFileBString(String param, bool isLocalBook)
        {
            // State is set before the queued work runs, so a second open command that arrives
            // quickly is already rejected.
            State = 2;
            var par = param.Split('&');
            // Only the first '&' part, URL-decoded, is stored as the current book id; the whole
            // parameter string still goes to the viewer.
            Data.CurrentBookId = HttpUtility.UrlDecode(par[0]);
            Data.CurrentBookIsLocal = isLocalBook;

            MainThread.BeginInvokeOnMainThread(() => {
                // A fresh GUID is put on the devicedata.js script address in the viewer file (in
                // place of any earlier one) so the web view loads it again instead of using a
                // cached copy.
                FileHelper.ReplaceInFile("offline/" + viewerPage,
                    "scripts/devicedata\\.js[^\"]*\"",
                    "scripts/devicedata.js?" + Guid.NewGuid().ToString() + "\"");
                // The viewer is created only after the rewrite above, so it loads the updated
                // script address.
                viever = CreateViewer();
                if (webViewCanLoadLocalFiles) {
                    viever.Source = "file://" + FileSystem.AppDataDirectory + "/offline/" + viewerPage + "?edata=" + param;
                } else {
                    if (isLocalBook)
                    {
                        // On the loopback path a local book is marked with a leading '-'; for
                        // example "42&p=3" becomes viewer.html?edata=-42&p=3. The file URL path
                        // passes the parameters unchanged.
                        param = "-" + param;
                    }
                    viever.Source = "http://127.0.0.1:" + localPort + "/" + viewerPage + "?edata=" + param;
                }

                if (!isLocalBook)
                {//отсылаем отчёт в AppMetrica (статистику) что чтение пошло
                    DependencyService.Get<IAppMetrica>().ReportEvent("Read");
                }
            });
        }

        /// <summary>
        /// Does nothing for an empty list. Otherwise it sends the page every book's progress
        /// together with a map of the changed ids; for example ids a and b give {"a":1,"b":1}.
        /// </summary>
        public void UpdateProgress(List<String> bookIds)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (bookIds.Count > 0)
                {
                    var eb = "";
                    string s = "";
                    // The snapshot and its serialisation happen under a lock on the device data,
                    // so other code that locks the same object cannot change it meanwhile.
                    lock (Data.DeviceData)
                    {
                        eb = string.Join(",", bookIds.Select(t => "\"" + t + "\":1"));
                        var snapshot = new DeviceDataJson(Data.DeviceData);
                        // Each book entry keeps only its id, load percentage, cover flag and load
                        // stage, which keeps the script sent to the page small.
                        snapshot.ebooks.Values.ToList().ForEach(t => t.Keys.Where(k => k != "ebook_id" && k != "loadPercentage" && k != "isCoverLoaded" && k != "loadStage").ToList().ForEach(k => t.Remove(k)));

                        s = JsonConvert.SerializeObject(snapshot);
                    }

                    www.EvaluateJavaScriptAsync("ebookDownload_onLoadUpdate(" + s + ", {" + eb + "})");
                }
            });
        }

        /// <summary>
        /// Copies a file packaged with the app into the same relative path under the app data
        /// folder, creating the folders first and blocking until the package stream opens.
        /// </summary>
        public void CopyFileFromAssets(string path)
        {
            FileHelper.CreateDirForFile(Path.GetDirectoryName(path));

            var assets = FileSystem.OpenAppPackageFileAsync(path);
            using (var s = assets.Result)
            using (BinaryReader br = new BinaryReader(s))
            using (FileStream fs = System.IO.File.Create(FileSystem.AppDataDirectory + "/" + path, 0x200))
            {
                var bytes = new byte[0x200];
                while (true)
                {
                    // Reads in 512-byte blocks. A read that returns 0 marks the end, and returning
                    // from inside the using blocks still closes both streams.
                    int i = br.Read(bytes, 0, 0x200);
                    if (i == 0)
                    {
                        return;
                    }
                    fs.Write(bytes, 0, i);
                }
            }
        }

        //Клавиша Back - заблокирована, чтобы можно было корректно обработать ее с java-скрипта
        protected override bool OnBackButtonPressed()
        {
            // The back key goes to the viewer if a book is open, otherwise to the main page, and
            // the page script handles it.
            MainThread.BeginInvokeOnMainThread(() => {
                if (viever != null)
                {
                    try
                    {
                        viever.EvaluateJavaScriptAsync("apiBack()");
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    www.EvaluateJavaScriptAsync("apiBack()");
                }
            });
            // Returning true stops the platform's default back behaviour.
            return true;
        }
    }
}
