/*
 * Starts the Forms app on Android and opens PDFs that other apps hand over. OnCreate registers the
 * platform services, starts AppMetrica, loads App and then passes on its launch Intent.
 * OnNewIntent does the same for each later Intent, which SingleTask delivers to the running
 * activity. OpenPdfFromIntent skips web links and hands LocalPDFFileManager the stream and name
 * read from the Intent.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AppMetrica.Android;
using Books.AppMetrica;
using Books.Droid.Pdf;
using Books.Pdf;
using Books.Purchase;
using Xamarin.Forms;

namespace Books.Droid
{
    /// <summary>
    /// The launcher activity. It also receives PDFs that other apps hand over by an Intent, and
    /// links to the shop (app links).
    /// </summary>
    [Activity(Label = "Books", Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, Exported = true)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "application/pdf")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "bookshop.example")]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            DependencyService.Register<IMessage, MessageAndroid>();
            DependencyService.Register<IPlatformInfo, PlatformInfoAndroid>();
            DependencyService.Register<IStorageInterface, StorageAndroid>();
            DependencyService.Register<IReadStoragePermission, ReadStoragePermissionAndroid>();
            DependencyService.Register<IPurchaseExtansion, PurchaseExtansionAndroid>();
            DependencyService.Register<IAppMetrica, AppMetricaAndroid>();
            // This Get works only after the Register line above, so the order of the two matters.
            DependencyService.Get<IAppMetrica>(DependencyFetchTarget.GlobalInstance).Ini("<APPMETRICA_API_KEY>");

            LoadApplication(new App());
            // This runs after LoadApplication, so App exists before a PDF from the launch Intent
            // is handed on; true marks a fresh start.
            OpenPdfFromIntent(Intent, true);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            OpenPdfFromIntent(intent, false);
        }

        /// <summary>
        /// App links (http, https) are Forms' to handle; any other VIEW Intent may carry a PDF.
        /// </summary>
        void OpenPdfFromIntent(Intent intent, bool isRunApp)
        {
            // StartsWith("http") catches both http and https. An Intent with no Data, such as a
            // plain launch, still goes on to GetContent, and its result decides whether anything
            // opens.
            if (intent.Data != null && intent.Data.Scheme.StartsWith("http"))
                return;
            try
            {
                if (LocalPDFFileSubscribeAndroid.GetContent(intent, this, out Stream fileStream, out string fileName))
                {
                    LocalPDFFileManager.SubscribePdf(isRunApp, fileStream, fileName);
                }
            }
            catch (Exception e)
            {
                // A failure to read the Intent's content is reported with the openFromIntent type
                // and readStream code instead of reaching the caller.
                LocalPDFFileManager.ThrowErrot(LocalPDFFileManager.OpenPDFType.openFromIntent, LocalPDFFileManager.ErrorCode.readStream, e.Message);
            }
        }
    }
}
