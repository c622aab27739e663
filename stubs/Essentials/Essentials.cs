// Stand-in for the device side of Xamarin.Essentials on the stand-in Android device: only the
// members the app calls, with the kinds and types of the real package. The device folder is
// $DEVICE_DIR (default: "device" in the temp folder); the APK's assets and manifest are the
// Assets folder and AndroidManifest.xml beside the program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.OS;

namespace Xamarin.Essentials
{
    static class Device
    {
        public static string Dir => Environment.GetEnvironmentVariable("DEVICE_DIR") ?? Path.Combine(Path.GetTempPath(), "device");

        static XElement Manifest => XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));

        public static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

        public static string ManifestValue(XName attribute) => (string)Manifest.Attribute(attribute);

        public static bool IsDeclared(string permission) => Manifest.Elements("uses-permission").Any(p => (string)p.Attribute(Android + "name") == permission);
    }

    public static class FileSystem
    {
        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Device.Dir, "files")).FullName;

        public static Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", filename)));
    }

    /// <summary>
    /// One flat JSON object in $DEVICE_DIR/preferences.json.
    /// </summary>
    public static class Preferences
    {
        static readonly object sync = new object();

        static string FilePath => Path.Combine(Device.Dir, "preferences.json");

        static JsonObject Read() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)).AsObject() : new JsonObject();

        static T Get<T>(string key, T defaultValue)
        {
            lock (sync)
            {
                JsonNode value = Read()[key];
                return value == null ? defaultValue : value.GetValue<T>();
            }
        }

        static void Set(string key, JsonNode value)
        {
            lock (sync)
            {
                JsonObject values = Read();
                values[key] = value;
                Directory.CreateDirectory(Device.Dir);
                File.WriteAllText(FilePath, values.ToJsonString());
            }
        }

        public static bool ContainsKey(string key)
        {
            lock (sync)
            {
                return Read().ContainsKey(key);
            }
        }

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);

        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);

        public static void Set(string key, string value) => Set(key, (JsonNode)value);

        public static void Set(string key, int value) => Set(key, (JsonNode)value);
    }

    public static class MainThread
    {
        static readonly Handler handler = new Handler(Looper.MainLooper);

        static bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                handler.Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            var done = new TaskCompletionSource<bool>();
            BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await funcTask();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }

    public static class AppInfo
    {
        public static string PackageName => Device.ManifestValue("package");
    }

    public static class VersionTracking
    {
        /// <summary>
        /// Does nothing here, whereas Xamarin.Essentials records the running version and build in
        /// its history on each call.
        /// </summary>
        public static void Track() { }

        public static string CurrentVersion => Device.ManifestValue(Device.Android + "versionName");
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Manufacturer and Model are fixed strings here, while Xamarin.Essentials reads them from
        /// the Android build of the device.
        /// </summary>
        public static string Manufacturer => "StandIn";

        public static string Model => "Android device";

        public static string Name => Environment.MachineName;
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        /// <summary>
        /// This machine's network interfaces: one that is up and not loopback counts as internet.
        /// </summary>
        public static NetworkAccess NetworkAccess =>
            NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                ? NetworkAccess.Internet : NetworkAccess.None;
    }

    public enum BrowserLaunchMode { SystemPreferred, External }

    public enum BrowserTitleMode { Default, Show, Hide }

    public class BrowserLaunchOptions
    {
        public Color? PreferredToolbarColor { get; set; }

        public Color? PreferredControlColor { get; set; }

        public BrowserLaunchMode LaunchMode { get; set; }

        public BrowserTitleMode TitleMode { get; set; }
    }

    public static class Browser
    {
        /// <summary>
        /// Both overloads print the address and open nothing, where Xamarin.Essentials starts a
        /// browser; launchMode and every option are ignored, and the second overload answers true
        /// even so.
        /// </summary>
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine("browser: " + uri);
            return Task.CompletedTask;
        }

        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            Console.WriteLine("browser: " + uri);
            return Task.FromResult(true);
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Uri { get; set; }
    }

    public static class Share
    {
        /// <summary>
        /// Prints the title and link instead of showing the Android share sheet as
        /// Xamarin.Essentials does.
        /// </summary>
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.WriteLine("share: " + request.Title + " " + request.Uri);
            return Task.CompletedTask;
        }
    }

    public class FilePickerFileType
    {
        public static readonly FilePickerFileType Pdf = new FilePickerFileType("application/pdf");

        readonly string mimeType;

        FilePickerFileType(string mimeType) { this.mimeType = mimeType; }

        internal bool IsTypeOf(string path) =>
            Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(path).TrimStart('.')) == mimeType;
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }

        public FilePickerFileType FileTypes { get; set; }
    }

    public abstract class FileBase
    {
        protected FileBase(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }
    }

    public static class FilePicker
    {
        /// <summary>
        /// The system picker returns the file set by the device's "pick", once, when it is of the
        /// type asked for; none, or another type: cancelled.
        /// </summary>
        public static Task<FileResult> PickAsync(PickOptions options = null)
        {
            string picked = StandIn.SystemPicker.Next;
            StandIn.SystemPicker.Next = null;
            bool chosen = picked != null && (options?.FileTypes == null || options.FileTypes.IsTypeOf(picked));
            return Task.FromResult(chosen ? new FileResult(picked) : null);
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> RequestAsync();
        }

        /// <summary>
        /// Android grants read access to storage to an app whose manifest declares it.
        /// </summary>
        public class StorageRead : BasePermission
        {
            public override Task<PermissionStatus> RequestAsync() =>
                Task.FromResult(Device.IsDeclared("android.permission.READ_EXTERNAL_STORAGE") ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();
    }
}
