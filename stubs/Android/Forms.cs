// Stand-in for the Xamarin.Forms Android platform (Xamarin.Forms.Platform.Android): Forms.Init
// with the platform services on the main looper, and FormsAppCompatActivity, which loads the app
// and plays the WebView renderer: each page a WebView loads prints "load: URL" and each script the
// app evaluates in it prints "js: SCRIPT".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
        }

        class ResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class AndroidDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// These are fixed values in this stub; Xamarin.Forms reads them from the device's
            /// display.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        class AndroidPlatformServices : IPlatformServices
        {
            readonly Handler handler = new Handler(Looper.MainLooper);

            public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// This is always Light here; on Android it follows the system's dark theme setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => handler.Post(action);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                void Tick()
                {
                    if (callback())
                        handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
                }
                handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
            }

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input)));

            /// <summary>
            /// Every named size is 14 here, whatever the size or element.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

            public Color GetNamedColor(string name) => Color.Default;

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

            /// <summary>
            /// This prints the URI; the platform opens it in a browser or other app.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("browser: " + uri);

            public void QuitApplication() { }

            public Ticker CreateTicker() => throw new NotSupportedException();

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool paused;
        readonly List<WebView> webViews = new List<WebView>();

        protected void LoadApplication(Application application)
        {
            this.application = application;
            foreach (WebView webView in application.MainPage.Descendants().OfType<WebView>())
                Attach(webView);
            application.MainPage.DescendantAdded += (sender, e) =>
            {
                if (e.Element is WebView webView)
                    Attach(webView);
            };
            application.SendStart();
            CheckForAppLink(Intent);
        }

        protected internal override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            CheckForAppLink(intent);
        }

        protected internal override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            if (paused)
                application?.SendResume();
            paused = false;
        }

        /// <summary>
        /// The result is dropped here; Forms runs the activity's default back handling, which
        /// closes it, when the page does not handle the press.
        /// </summary>
        public override void OnBackPressed() => application?.MainPage.SendBackButtonPressed();

        /// <summary>
        /// The user follows a link in the page shown: the last visible WebView on the page.
        /// </summary>
        public void Tap(string url)
        {
            WebView shown = webViews.LastOrDefault(w => w.IsVisible && w.Parent != null);
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)shown).SendNavigating(args);
            if (!args.Cancel)
                Console.WriteLine("load: " + url);
        }

        void CheckForAppLink(Intent intent)
        {
            if (intent?.Action == Intent.ActionView && intent.Data != null)
                application?.SendOnAppLinkRequestReceived(new Uri(intent.DataString));
        }

        void Attach(WebView webView)
        {
            webViews.Add(webView);
            webView.EvaluateJavaScriptRequested += script =>
            {
                Console.WriteLine("js: " + script);
                // The script is never run here and every evaluation returns null, while a real
                // WebView returns the script's result.
                return Task.FromResult<string>(null);
            };
            webView.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                    PrintLoad(webView);
            };
            PrintLoad(webView);
        }

        static void PrintLoad(WebView webView)
        {
            if (webView.Source is UrlWebViewSource source)
                Console.WriteLine("load: " + source.Url);
        }
    }
}
