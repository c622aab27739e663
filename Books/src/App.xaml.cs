/*
 * Runs the app's lifetime. On start it launches App Center telemetry, the file updater, the
 * payment service, the book data and a local web server whose port is written into the HTML
 * templates and passed to the main page. Two repeating timers act only while the app is in the
 * foreground: one polls purchase state on Android, the other refreshes warnings and checks for
 * template updates once per foreground session. On resume the server is restarted and the page
 * reloaded when the port changed or the app slept over an hour.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Xamarin;
using Xamarin.Forms;
using Xamarin.Essentials;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Books.AppMetrica;

namespace Books
{
    public partial class App : Application
    {
        public EbookData Data;
        public PaymentService Payment;
        private WebServer localServer;
        FileUpdater updater = new FileUpdater();


        /// <summary>
        /// Makes the update check run once per foreground session; OnResume clears it so the next
        /// 3-second tick checks again.
        /// </summary>
        private bool isUpdateChecked;

        /// <summary>
        /// Set in OnSleep and compared in OnResume to decide on a full reload; before any sleep it
        /// is DateTime.MinValue, so the hour test passes.
        /// </summary>
        public DateTime toBackgroundTime;


        /// <summary>
        /// Holds the fragment of the last app link, including the '#'. It is kept here because a
        /// link can arrive before Data exists, and OnStart copies it into Data.
        /// </summary>
        string urlHash = "";
        public DateTime AppStartTime = DateTime.Now;
        public DateTime AppResumeTime = DateTime.Now;
        /// <summary>
        /// Starts true so the timers registered in OnStart do nothing until the end of OnStart sets
        /// it false; OnSleep sets it back.
        /// </summary>
        public bool isBackground = true;

        public App()
        {
            InitializeComponent();

            MainPage = new MainPage();

            Books.Pdf.LocalPDFFileManager.OnOpenPDFAsIntent += LocalPDFFileManager_OpenPDFAsIntent;
            Books.Pdf.LocalPDFFileManager.OnErrorAddFile += LocalPDFFileManager_OnErrAddFile;
        }

        void LocalPDFFileManager_OnErrAddFile(Books.Pdf.LocalPDFFileManager.OpenPDFType openPdfType, Books.Pdf.LocalPDFFileManager.ErrorCode errCode, string err)
        {
            // No command is sent until OnStart has created Data.
            if (Data != null)
            {
                // JsonConvert.ToString quotes and escapes the message, and the message field is
                // left out when it is null or empty.
                string error = (string.IsNullOrEmpty(err) ? "" : ",\"message\":" + Newtonsoft.Json.JsonConvert.ToString(err));

                // Doubled braces are literal braces in String.Format. With error code 3 and no
                // message this gives apiOnErrAddLocalPDF({"openPdfType":"X","errorCode":3}), where
                // X is the enum name.
                string cmd = String.Format("apiOnErrAddLocalPDF({{\"openPdfType\":\"{0}\",\"errorCode\":{1}{2}}})", openPdfType.ToString(), (int)errCode, error);
                ((MainPage)MainPage).SendCommand(cmd);
            }
        }

        void LocalPDFFileManager_OpenPDFAsIntent(System.IO.Stream FileStream, string fileName)
        {
            Pdf.LocalPDFFileManager localManager = new Pdf.LocalPDFFileManager();
            // Device data is passed to the PDF manager only when Data exists and reports a change;
            // otherwise null is passed.
            bool dataChanged = Data != null && Data.IsDiviceDataChanged;
            localManager.OpenPDFAsIntent(FileStream, fileName, dataChanged ? Data.DeviceData : null);
        }


        protected override void OnStart()
        {
            // The App Center keys are chosen by whether the package name starts with one specific
            // identifier.
            if (AppInfo.PackageName.IndexOf("by.example.reader2") == 0)
            {
                AppCenter.Start("ios=<IOS_APP_SECRET>;" +
                       "android=<ANDROID_APP_SECRET>", typeof(Analytics), typeof(Crashes));

            }
            else
            {
                AppCenter.Start("ios=<IOS_APP_SECRET_ALT>;" +
                     "android=<ANDROID_APP_SECRET_ALT>", typeof(Analytics), typeof(Crashes));
            }

            VersionTracking.Track();

            updater.Init();

            // The profile ID is read before Data is built, and isNewId triggers a new-user event.
            string deviceId = EbookData.GetAppMetricaUserProfileID(out bool isNewId);
            this.Data_OnGetAppMetricaUserProfileID(deviceId, isNewId);

            this.Payment = new PaymentService();

            this.Payment.OnConsumed += this.Payment_OnConsumed;
            this.Payment.Init(new PaymentCallback(((MainPage)this.MainPage).PaymentCallback), new PaymentErrorCallback(((MainPage)this.MainPage).PaymentErrorCallback));

            if (Device.RuntimePlatform == "Android")
            {
                // Returning true keeps this 10-second poll running for the app's lifetime, but
                // purchase state is only checked while the app is in the foreground.
                Device.StartTimer(TimeSpan.FromSeconds(10), () =>
                {
                    if (!isBackground)
                    {
                        this.Payment.CheckPurchaseState();
                    }

                    return true;
                });

            }  
  


            
            // Data takes the payment service, so Payment must exist first; the pending link
            // fragment and current index page are copied in before Init.
            this.Data = new EbookData(this.Payment);
            this.Data.urlHash = this.urlHash;
            this.Data.indexPage = updater.GetIndexFileName();

            // The error callback marks out-of-memory only for the "mem" code, but refreshes
            // warnings for every error.
            this.Data.Init(deviceId, new EbookData.UpdateProgressCallback(((MainPage)this.MainPage).UpdateProgress), (err) =>
            {
                if (err == "mem")
                {
                    this.Data.IsOutOfMem = true;
                }
                ((MainPage)this.MainPage).SetWarns();
            });


            localServer = new WebServer(this.Data);
            localServer.Start();

            // A port change reported by the server is handled as a resume on the main thread,
            // which restarts the server and rewrites the templates if the port differs.
            localServer.PortChangedEvent += delegate (object sender)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.OnResume();
                });
            };

            // The templates embed the server port, so they are copied only after Start has chosen
            // it.
            updater.CopyHtmlFilesFromTemplates(localServer.currentPort);

            ((MainPage)this.MainPage).localPort = localServer.currentPort;

            Analytics.TrackEvent("PortStart",
               new Dictionary<string, string> {
                     { "port", localServer.currentPort.ToString() }
               });


            if (((MainPage)MainPage).isInitialized)
            {
                ((MainPage)this.MainPage).RefreshWebView();
            }

            if (((MainPage)MainPage).isInitialized)
            {
                ((MainPage)MainPage).SetWarns();
            }


            // Runs every 3 seconds. While the app is in the foreground it refreshes warnings and,
            // once per foreground session, asks the updater for new files.
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (!isBackground)
                {
                    ((MainPage)this.MainPage).SetWarns();

                    if (!isUpdateChecked)
                    {
                        isUpdateChecked = true;

                        
                        try
                        {
                            updater.CheckUpdate((bool needRefresh) =>
                            {
                                try
                                {
                                    updater.CopyHtmlFilesFromTemplates(localServer.currentPort);

                                    // After an update the templates are always rewritten, but the
                                    // page is reloaded only if the updater reports a change and
                                    // the page has initialized.
                                    if (((MainPage)MainPage).isInitialized && needRefresh)
                                    {
                                        this.Data.indexPage = updater.GetIndexFileName();
                                        ((MainPage)this.MainPage).ClosePdf();
                                        ((MainPage)this.MainPage).StoreHash(true);
                                        ((MainPage)this.MainPage).RefreshWebView();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Crashes.TrackError(ex);
                                }
                            }, (needMoreDiscSpace) =>
                            {
                                try
                                {
                                    // Lack of disk space during the update is shown through the
                                    // same out-of-memory warning.
                                    Analytics.TrackEvent("Init needMoreDiscSpace");

                                    this.Data.IsOutOfMem = true;
                                    if (((MainPage)MainPage).isInitialized)
                                    {
                                        ((MainPage)MainPage).SetWarns();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Crashes.TrackError(ex);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                        }
                    }
                }

                return true; // True = repeat again, False = stop the timer
            });

            isBackground = false;
        }

        void Payment_OnConsumed()
        {
            // Exceptions from event reporting are swallowed, so they never reach the payment
            // service.
            try
            {
                DependencyService.Get<IAppMetrica>(DependencyFetchTarget.GlobalInstance).ReportEvent("Purchase");
            }
            catch { }
           
        }

        void Data_OnGetAppMetricaUserProfileID(string deviceId, bool isNewId)
        {
            IAppMetrica appMetrica = DependencyService.Get<IAppMetrica>(DependencyFetchTarget.GlobalInstance);
            appMetrica.SetUserProfileID(deviceId);

            if (isNewId) // новый пользователь
            {
                appMetrica.ReportEvent("setNewUserProfile");
            }
        }

        protected override void OnSleep()
        {
            isBackground = true;
            toBackgroundTime = DateTime.Now;
            ((MainPage)MainPage).storeData();
        }

        protected override void OnResume()
        {
            // The server is restarted on every resume, and comparing the port before and after
            // detects a new port.
            AppResumeTime = DateTime.Now;

            int oldPort = localServer.currentPort;
            localServer.Stop();
            localServer.Start();
            bool isPortChanged = false;

            if (oldPort != localServer.currentPort)
            {
                isPortChanged = true;

                // port changed
                Analytics.TrackEvent("PortChanged",
                new Dictionary<string, string> {
                        { "oldPort", oldPort.ToString() },
                        { "newPort", localServer.currentPort.ToString() }
                });

                var updater = new FileUpdater();
                updater.CopyHtmlFilesFromTemplates(localServer.currentPort);

                ((MainPage)this.MainPage).localPort = localServer.currentPort;
            }

            isBackground = false;
            // Clearing the flag makes the 3-second timer check for updates again after each
            // resume.
            isUpdateChecked = false;

            // обновим страницу
            new System.Threading.Timer((o) =>
            {
                // The one-shot timer fires once after 50 ms. For example, a resume 65 minutes
                // after sleeping passes the 60-minute test and reloads the index page.
                if (isPortChanged || DateTime.Now.Subtract(toBackgroundTime).TotalMinutes > 60)
                {
                    this.Data.indexPage = updater.GetIndexFileName();
                    ((MainPage)this.MainPage).ForceRefreshWebView();
                }
            }, null, 50, Timeout.Infinite);
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            string url = uri.ToString();

            // Only URLs with a '#' after the first character are handled; a URL ending in
            // "#book=7" stores "#book=7".
            int index = url.IndexOf('#');
            if (index > 0)
            {
                urlHash = url.Substring(index);

                if (this.Data != null)
                {
                    this.Data.urlHash = urlHash;
                }

                // The PDF is closed and the page reloaded only once the main page has initialized;
                // otherwise the fragment just waits in urlHash and Data.
                if (this.MainPage != null && ((MainPage)this.MainPage).isInitialized)
                {
                    ((MainPage)this.MainPage).ClosePdf();
                    ((MainPage)this.MainPage).RefreshWebView();
                }
            }
        }
    }
}
