// Stand-in for the Android platform (Mono.Android): the members the app and the other stand-ins
// call. One main thread (the main looper) runs posted work in order; toasts print "toast: TEXT".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Android.App
{
    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();

        Application() : base("android/app/Application") { }
    }

    public class Activity : Content.Context
    {
        public Activity() : base("android/app/Activity") { }

        public Content.Intent Intent { get; set; }

        /// <summary>
        /// This is empty in this stub; Android's Activity.OnCreate does setup and throws
        /// SuperNotCalledException when an override does not call it.
        /// </summary>
        protected internal virtual void OnCreate(OS.Bundle savedInstanceState) { }

        protected internal virtual void OnNewIntent(Content.Intent intent) { }

        protected internal virtual void OnResume() { }

        protected internal virtual void OnPause() { }

        public virtual void OnBackPressed() { }
    }

    /// <summary>
    /// The system's calls into an activity's lifecycle.
    /// </summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, OS.Bundle icicle) => activity.OnCreate(icicle);

        public void CallActivityOnNewIntent(Activity activity, Content.Intent intent) => activity.OnNewIntent(intent);

        public void CallActivityOnResume(Activity activity) => activity.OnResume();

        public void CallActivityOnPause(Activity activity) => activity.OnPause();
    }

    /// <summary>
    /// Declares an activity; the build writes its manifest entry from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public Content.PM.LaunchMode LaunchMode { get; set; }

        public bool Exported { get; set; }
    }

    /// <summary>
    /// An intent filter of the activity it is put on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        public string DataMimeType { get; set; }

        public string DataScheme { get; set; }

        public string DataHost { get; set; }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        protected Context(string className) : base(className) { }

        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class ContentResolver
    {
        /// <summary>
        /// Only file:// URIs are served; any other has no provider here.
        /// </summary>
        public Stream OpenInputStream(Net.Uri uri)
        {
            if (uri.Scheme != "file")
                throw new FileNotFoundException("No content provider: " + uri);
            return File.OpenRead(uri.Path);
        }
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(string action, Net.Uri uri = null)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Net.Uri Data { get; }

        public string DataString => Data?.ToString();

        public string Type { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
}

namespace Android.Net
{
    public class Uri
    {
        readonly System.Uri uri;

        Uri(System.Uri uri) { this.uri = uri; }

        /// <summary>
        /// This throws UriFormatException for strings System.Uri rejects, such as relative ones;
        /// Android's Uri.Parse accepts any string unchecked.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));

        public string Scheme => uri.Scheme;

        public string Host => uri.Host;

        public string Path => System.Uri.UnescapeDataString(uri.AbsolutePath);

        public string LastPathSegment => System.IO.Path.GetFileName(Path.TrimEnd('/'));

        public override string ToString() => uri.OriginalString;
    }
}

namespace Android.OS
{
    public class Bundle { }

    public sealed class Looper
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper { get; } = new Looper();

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        internal void Post(Action action) => queue.Add(action);

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The exception is printed and the loop goes on; on Android an uncaught
                    // exception on the main thread ends the process.
                    Console.WriteLine("crash: " + e.ToString().Replace(Environment.NewLine, " | "));
                }
            }
        }

        /// <summary>
        /// Continuations of awaits begun on the main thread come back to it, as on Android.
        /// </summary>
        class LooperContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperContext(Looper looper) { this.looper = looper; }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
        }
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper) { this.looper = looper; }

        public bool Post(Action action)
        {
            looper.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => looper.Post(action));
            return true;
        }
    }

    public class StatFs
    {
        readonly string path;

        public StatFs(string path) { this.path = path; }

        public long AvailableBytes => new DriveInfo(path).AvailableFreeSpace;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Global
        {
            /// <summary>
            /// The device's name is this machine's name; other settings are unset.
            /// </summary>
            public static string GetString(Content.ContentResolver resolver, string name) => name == "device_name" ? Environment.MachineName : null;
        }
    }
}

namespace Android.Webkit
{
    /// <summary>
    /// The MIME types of the file extensions the device knows.
    /// </summary>
    public class MimeTypeMap
    {
        /// <summary>
        /// Only three extensions are known in this stub, so others give null; Android's map knows
        /// many more.
        /// </summary>
        readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["pdf"] = "application/pdf",
            ["txt"] = "text/plain",
            ["html"] = "text/html",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension) => types.GetValueOrDefault(extension.ToLowerInvariant());
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast
    {
        readonly string text;

        Toast(string text) { this.text = text; }

        /// <summary>
        /// The context and duration are ignored in this stub.
        /// </summary>
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => Console.WriteLine("toast: " + text);
    }
}

namespace StandIn
{
    /// <summary>
    /// The system file picker of the stand-in device: the file it returns next (null: cancelled).
    /// </summary>
    public static class SystemPicker
    {
        public static string Next;
    }
}
