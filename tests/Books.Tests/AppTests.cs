using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Android.Content;
using Books.AppMetrica;
using Books.Droid.Pdf;
using Device;
using Xamarin.Essentials;
using Xunit;

namespace Books.Tests
{
    /// <summary>
    /// The app, started once as the launcher icon starts it, with the shop and the update server
    /// pointed at a server of the test's.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly FileServer Server = new FileServer();

        /// <summary>
        /// The shop and site URLs are set before Program.Start, so the app's first requests at
        /// start already go to Server.
        /// </summary>
        public AppFixture()
        {
            Preferences.Set("shopUrl", Server.Url);
            Preferences.Set("siteUrl", Server.Url);
            Program.Start();
        }

        public App App => (App)Xamarin.Forms.Application.Current;

        public int Port => ((MainPage)App.MainPage).localPort;

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// xUnit makes one AppFixture for the whole collection and runs its tests one at a time, so a
    /// test that changes shared state must put it back.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    [Collection("app")]
    public class AppTests
    {
        readonly AppFixture app;

        public AppTests(AppFixture app) { this.app = app; }

        /// <summary>
        /// Builds one entry of the "ebooks" object; Book("21", "21!key!100") gives
        /// "21":{"ebook_id":"21",...,"bookpart_filesize":"0","loadStage":0,"isCoverLoaded":0,"loadPercentage":0},
        /// with the file size quoted and the stage numbers not.
        /// </summary>
        static string Book(string id, string passdata, int stage = 0, int percent = 0, int cover = 0, long size = 0) =>
            $"\"{id}\":{{\"ebook_id\":\"{id}\",\"calc_passdata\":\"{passdata}\",\"ebook_type\":\"0\",\"ebook_image_local\":\"../../e.files/icons/c{id}.jpg\"," +
            $"\"bookpart_filesize\":\"{size}\",\"loadStage\":{stage},\"isCoverLoaded\":{cover},\"loadPercentage\":{percent}}}";

        /// <summary>
        /// What theDevice.doStoreData() POSTs: window.DeviceData as JSON.
        /// </summary>
        void Store(string payment = "", params string[] books)
        {
            // payment is spliced in after displayLang, so a non-empty one must start with a comma.
            // With no books the ebooks object is empty, which drops every book stored before.
            string json = "{\"ebooks\":{" + string.Join(",", books) + "},\"bookshelfs\":{\"1\":{\"name\":\"Shelf one\",\"ebook_ids\":\"\"}}," +
                "\"local_settings\":{\"displayLang\":\"en\"" + payment + "},\"local\":{}}";
            // Content-Length counts UTF-8 bytes, not characters, so the body length stays right
            // even for non-ASCII JSON.
            var answer = TestDevice.Http(app.Port, "POST /scripts/devicedata.js HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
            Assert.StartsWith("HTTP/1.1 200", answer.Head);
        }

        static void Tap(string url) => Program.Run("tap " + url);

        static string AppFile(string path) => Path.Combine(TestDevice.AppData, path);

        [Fact]
        public void StartCopiesBundleWritesPortLoadsIndexAndReports()
        {
            // The bundled files are copied into app data before the start page loads, and
            // version.js and eu_master.js are rewritten with the port of the local server.
            TestDevice.WaitFor(0, "load: file://" + AppFile("offline/index2_8tkcoJXLzL8H7UtvDBUr.html?"));
            Assert.True(File.Exists(AppFile("offline/scripts/offline1.js_temp")));
            Assert.Contains("var portNumber=\"" + app.Port + "\"", File.ReadAllText(AppFile("offline/scripts/version.js")));
            Assert.Contains(":" + app.Port + "/scripts/devicedata.js", File.ReadAllText(AppFile("offline/scripts/eu_master.js")));
            TestDevice.WaitFor(0, "appmetrica: activate(android.app.Application, io.appmetrica.analytics.AppMetricaConfig)");
            TestDevice.WaitFor(0, "appmetrica: reportEvent(setNewUserProfile, {})");
            TestDevice.WaitFor(0, "appcenter: event PortStart", "port=" + app.Port);
            TestDevice.WaitFor(0, "js: if(window.apiSetWarns) apiSetWarns(");
        }

        [Fact]
        public void StoredDeviceDataKeepsShelvesAndQueuesNewBook()
        {
            Store("", Book("21", "21!key!100"));
            Assert.StartsWith("window.DeviceData = {", File.ReadAllText(AppFile("offline/scripts/devicedata.js")));
            Assert.Equal("Shelf one", (string)app.App.Data.DeviceData.bookshelfs["1"]["name"]);
            Assert.Contains(app.App.Data.Downloader.DownloadList, d => d.bookId == "21");

            // A store without book 21 removes it from the data and also from the download queue.
            Store();
            Assert.False(app.App.Data.DeviceData.ebooks.ContainsKey("21"));
            Assert.DoesNotContain(app.App.Data.Downloader.DownloadList, d => d.bookId == "21");
        }

        [Fact]
        public void BookDownloadsFromShopAndStopsWhenShopIsUnreachable()
        {
            // The served file is encrypted with the book's passdata, and its length goes into
            // bookpart_filesize below.
            byte[] coded = TestDevice.Encrypt(TestDevice.RandomBytes(150000), "15!shopkey!100");
            lock (app.Server.Files)
            {
                app.Server.Files["e.files/15"] = coded;
                foreach (string size in new[] { "H200", "W180", "W300" })
                    app.Server.Files["e.files/icons/" + size + "/c15.jpg"] = new byte[] { 1, 2, 3 };
            }
            int mark = TestDevice.Mark;
            Store("", Book("15", "15!shopkey!100", size: coded.Length));
            // A finished download reports stage 0 with the cover loaded (2) and 100 percent.
            TestDevice.WaitFor(mark, "js: ebookDownload_onLoadUpdate(", "\"15\":{\"ebook_id\":\"15\",\"loadStage\":0,\"isCoverLoaded\":2,\"loadPercentage\":100}");
            Assert.Equal(coded, File.ReadAllBytes(AppFile("offline/e.files/15")));
            Assert.True(File.Exists(AppFile("offline/e.files/icons/W300/c15.jpg")));

            // Nothing listens on port 1 of the loopback address, so every shop request fails. The
            // finally block restores the URL for the tests that follow.
            Preferences.Set("shopUrl", "http://127.0.0.1:1/");
            try
            {
                // Book 15 is sent already complete, so only book 16 goes into the queue, and that
                // download stops once the shop cannot be reached.
                Store("", Book("15", "15!shopkey!100", 0, 100, 2, coded.Length), Book("16", "16!key!100"));
                TestDevice.WaitUntil(() => app.App.Data.Downloader.DownloadList.Any(d => d.bookId == "16" && d.isStopped));
                mark = TestDevice.Mark;
                // The mark is taken after the stop, so only warnings the page gets from then on
                // count.
                TestDevice.WaitFor(mark, "js: if(window.apiSetWarns) apiSetWarns(0,", ",1)");
                Assert.DoesNotContain(app.App.Data.Downloader.DownloadList, d => d.bookId == "15");
            }
            finally
            {
                Preferences.Set("shopUrl", app.Server.Url);
            }
        }

        [Fact]
        public void OpenPdfShowsViewerThatServesDecodedBookUntilClosed()
        {
            byte[] plain = TestDevice.RandomBytes(100000);
            Directory.CreateDirectory(AppFile("offline/e.files"));
            // The book is placed on disk encrypted and stored as stage 2, so opening it needs no
            // download.
            File.WriteAllBytes(AppFile("offline/e.files/17"), TestDevice.Encrypt(plain, "17!readkey!100"));
            Store("", Book("17", "17!readkey!100", 2, 100, 2, plain.Length));

            int mark = TestDevice.Mark;
            Tap("http://api.openpdf?17");
            TestDevice.WaitFor(mark, "load: file://" + AppFile("offline/viewer.html?edata=17"));
            Assert.Equal(plain, TestDevice.Http(app.Port, "GET /pdf/ HTTP/1.1\r\n\r\n").Body);
            // A second open while the viewer is showing must not load it again; the pause gives
            // that tap time to act before the close.
            Tap("http://api.openpdf?17");
            Thread.Sleep(500);
            Tap("http://api.closepdfwindow");
            TestDevice.WaitFor(mark, "load: about:blank");
            Assert.Equal(1, TestDevice.Count(mark, "load: file://" + AppFile("offline/viewer.html")));

            // Each opening gives the viewer's device data script a new address.
            string viewer = File.ReadAllText(AppFile("offline/viewer.html"));
            // Thirty-six hex digits and dashes is the form of a GUID string.
            Assert.Matches("devicedata\\.js\\?[0-9a-f-]{36}\"", viewer);
            mark = TestDevice.Mark;
            Tap("http://api.openpdf?17");
            TestDevice.WaitFor(mark, "load: file://" + AppFile("offline/viewer.html?edata=17"));
            Assert.NotEqual(viewer, File.ReadAllText(AppFile("offline/viewer.html")));
            Tap("http://api.closepdfwindow");
            TestDevice.WaitFor(mark, "load: about:blank");
        }

        [Fact]
        public void LocalPdfsArePickedReceivedReportedAndDeleted()
        {
            Store();
            string picked = Path.Combine(Path.GetTempPath(), "picked.pdf");
            File.WriteAllBytes(picked, TestDevice.RandomBytes(4000));
            int mark = TestDevice.Mark;
            // "pick" arms the picker for one call only; the first open adds the file, reported
            // with its size of 4000 bytes.
            Program.Run("pick " + picked);
            Tap("http://api.openlocal");
            TestDevice.WaitFor(mark, "js: apiAddLocal(\"openFromPicker\"", "lpicked.pdf\",\"fsize\":4000");

            // The same file picked again is reported as already present instead of being added
            // twice.
            Program.Run("pick " + picked);
            Tap("http://api.openlocal");
            TestDevice.WaitFor(mark, "js: apiAddExistPDF(\"openFromPicker\"", "lpicked.pdf");
            // No file is armed this time, so the picker answers cancelled and the page gets error
            // code 5.
            Tap("http://api.openlocal");
            TestDevice.WaitFor(mark, "js: apiOnErrAddLocalPDF({\"openPdfType\":\"openFromPicker\",\"errorCode\":5})");

            // A view Intent that carries a type but no data gives no content.
            Assert.False(LocalPDFFileSubscribeAndroid.GetContent(new Intent(Intent.ActionView) { Type = "application/pdf" }, null, out _, out _));

            string sent = Path.Combine(Path.GetTempPath(), "sent.pdf");
            File.WriteAllBytes(sent, TestDevice.RandomBytes(3000));
            Program.Run("view " + sent);
            string added = TestDevice.WaitFor(mark, "js: apiAddLocal(\"openFromIntent\"", "lsent.pdf");
            // The id is the text between "id": and the next comma in the line printed for
            // apiAddLocal.
            string id = added.Split("\"id\":")[1].Split(',')[0];
            string saved = AppFile("offline/localPdf/" + id + "lsent.pdf");
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(saved));
            Tap("http://api.getlocalpdfdata");
            TestDevice.WaitFor(mark, "js: apiLocalPDFData(", "\"" + id + "\":{\"fname\":\"" + id + "lsent.pdf\"");
            Tap("http://api.openlocalpdf?" + id);
            TestDevice.WaitFor(mark, "load: file://" + AppFile("offline/viewer.html?edata=" + id));
            Assert.Equal(File.ReadAllBytes(sent), TestDevice.Http(app.Port, "GET /pdf/ HTTP/1.1\r\n\r\n").Body);
            Tap("http://api.closepdfwindow");

            // Deletion is polled for up to 50 × 100 ms, five seconds in all, before the file's
            // absence is asserted.
            Tap("http://api.openlocaldel?" + id);
            for (int i = 0; i < 50 && File.Exists(saved); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void UnpaidTransactionIsReportedWithBuySeedAndConfirmedByPage()
        {
            int mark = TestDevice.Mark;
            Tap("http://api.opentransaction?15,book.fifteen,100,2,777");
            TestDevice.WaitFor(mark, "js: if(window.apiTransaction) apiTransaction('15','777',false,null,'null','book.fifteen')");

            // The transaction key "15-777" is the book id and buy seed; storing it confirms the
            // payment entry for book 15.
            Store(",\"payment\":{\"transactions\":{\"list\":{\"15-777\":{\"ebook_id\":\"15\",\"buyseed\":777,\"buyMode\":2,\"appFlag\":0}}}}");
            Assert.True(app.App.Payment.Data.Books.Single(b => b.EbookId == "15").IsConfirmed);

            // A book already marked purchased is answered with 'IsPurchased' instead of a store
            // purchase.
            lock (app.App.Payment.Data)
                app.App.Payment.Data.Books.Add(new PaymentBookData { EbookId = "40", BuySeed = "1", ProductId = "book_forty", IsPurchased = true });
            Tap("http://api.opentransaction?40,book.forty,100,2,5");
            TestDevice.WaitFor(mark, "js: if(window.apiTransaction) apiTransaction('40','5',false,null,'IsPurchased','book.forty')");
        }

        [Fact]
        public void BookReturnedToStageOneLosesItsFileUnlessAccountWasReset()
        {
            const string account = ",\"account\":{\"sessionId\":\"s1\"}";
            // Book 18 keeps its session and loses its file on going back to stage 1. Book 19 has
            // its account emptied at the same time, and its file stays.
            foreach (bool logout in new[] { false, true })
            {
                string id = logout ? "19" : "18";
                Directory.CreateDirectory(AppFile("offline/e.files"));
                File.WriteAllBytes(AppFile("offline/e.files/" + id), new byte[10]);
                Store(account, Book(id, id + "!key!100"));
                Store(logout ? ",\"account\":{}" : account, Book(id, id + "!key!100", stage: 1));
                Assert.Equal(1, (int)app.App.Data.DeviceData.ebooks[id]["loadStage"]);
                Assert.Equal(logout, File.Exists(AppFile("offline/e.files/" + id)));
            }

            // Sent back while it downloads: the download is cancelled, not started again.
            byte[] book = TestDevice.RandomBytes(3000000);
            lock (app.Server.Files)
            {
                app.Server.Files["e.files/20"] = book;
                foreach (string size in new[] { "H200", "W180", "W300" })
                    app.Server.Files["e.files/icons/" + size + "/c20.jpg"] = new byte[] { 1 };
            }
            string file = AppFile("offline/e.files/20");
            Store("", Book("20", "20!key!100", size: book.Length));
            TestDevice.WaitUntil(() => File.Exists(file) && new FileInfo(file).Length > 0);
            Store("", Book("20", "20!key!100", stage: 1));
            TestDevice.WaitUntil(() => app.App.Data.Downloader.DownloadList.Any(d => d.bookId == "20" && d.isStopped));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void UpdateFromServerInstallsChangedFileAndRefreshesPage()
        {
            string assets = Path.Combine(AppContext.BaseDirectory, "Assets/offline");
            var list = new StringBuilder();
            lock (app.Server.Files)
            {
                foreach (string line in File.ReadAllLines(Path.Combine(assets, "clientFiles.txt")))
                {
                    // Each line of clientFiles.txt starts with a path before its tab. The served
                    // list pairs each path with the lowercase MD5 of the served content, so only
                    // offline1.js, with its appended line, differs from the installed copy.
                    string path = line.Split('\t')[0];
                    byte[] content = File.ReadAllBytes(Path.Combine(assets, path));
                    if (path == "scripts/offline1.js")
                        content = content.Concat(Encoding.UTF8.GetBytes("// updated\n")).ToArray();
                    app.Server.Files[path] = content;
                    list.Append(path + "\t" + Convert.ToHexStringLower(MD5.HashData(content)) + "\n");
                }
                app.Server.Files["server/clientFiles.txt"] = Encoding.UTF8.GetBytes(list.ToString());
            }
            int mark = TestDevice.Mark;
            // Pausing and then resuming makes the app check the update server; the changed file is
            // installed and the page reloads with opt=upd.
            Program.Run("pause");
            Program.Run("resume");
            TestDevice.WaitFor(mark, "load: http://127.0.0.1:" + app.Port + "/index2_8tkcoJXLzL8H7UtvDBUr.html?", "opt=upd");
            Assert.EndsWith("// updated\n", File.ReadAllText(AppFile("offline/scripts/offline1.js")));
        }

        [Fact]
        public void OtherCommandsReachAppMetricaBrowserAndShare()
        {
            int mark = TestDevice.Mark;
            // Each event gives back the JNI reference it takes, so more events than the global
            // reference table holds still go through.
            var appMetrica = Xamarin.Forms.DependencyService.Get<IAppMetrica>();
            for (int i = 0; i < 51200; i++)
                appMetrica.ReportEvent("PageTurned");
            Tap("http://api.openmetrika?ShelfOpened");
            TestDevice.WaitFor(mark, "appmetrica: reportEvent(ShelfOpened, {})");
            Tap("http://api.openweb?https://example.org/page");
            TestDevice.WaitFor(mark, "browser: https://example.org/page");
            // The share arguments are a URL-encoded link and title, split at "&"; the printed line
            // shows them decoded, title first.
            Tap("http://api.openshare?https%3A%2F%2Fexample.org%2Fb&My%20book");
            TestDevice.WaitFor(mark, "share: My book https://example.org/b");
            Tap("https://example.org/outside?via=127.0.0.1");
            TestDevice.WaitFor(mark, "browser: https://example.org/outside?via=127.0.0.1");
        }

        [Fact]
        public void SleepStoresDataResumeServesAppLinkReloadsAndBackGoesToPage()
        {
            int mark = TestDevice.Mark;
            // On pause the app asks the page to store its data; after resume the local server
            // still answers.
            Program.Run("pause");
            TestDevice.WaitFor(mark, "js: theDevice.doStoreData()");
            Program.Run("resume");
            Assert.StartsWith("HTTP/1.1 200", TestDevice.Http(app.Port, "GET /scripts/version.js HTTP/1.1\r\n\r\n").Head);
            // An https link to the shop's site matches one of the activity's filters, so the app
            // reloads its page from the local server with the link's fragment.
            Program.Run("view https://bookshop.example/#shelf=2");
            TestDevice.WaitFor(mark, "load: http://127.0.0.1:" + app.Port + "/index2_8tkcoJXLzL8H7UtvDBUr.html?", "#shelf=2");
            Program.Run("back");
            TestDevice.WaitFor(mark, "js: apiBack()");
        }
    }
}
