// Stand-in for the Android device that runs the app: it starts the activity declared
// [Activity(MainLauncher = true)] as the launcher icon does, then reads one command a line from
// standard input (see README). It delivers an Intent only to an activity filter that matches it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Xamarin.Forms.Platform.Android;

namespace Device
{
    public static class Program
    {
        static readonly Instrumentation system = new Instrumentation();
        static readonly Handler main = new Handler(Looper.MainLooper);
        static FormsAppCompatActivity activity;

        public static void Main()
        {
            Start();
            string line;
            while ((line = Console.ReadLine()) != null && Run(line))
            {
            }
        }

        public static void Start()
        {
            OnMainThread(() =>
            {
                activity = (FormsAppCompatActivity)Activator.CreateInstance(LauncherActivity());
                activity.Intent = new Intent(Intent.ActionMain);
                system.CallActivityOnCreate(activity, null);
                system.CallActivityOnResume(activity);
            });
        }

        /// <summary>
        /// Carries out one command line; false for "quit".
        /// </summary>
        public static bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "tap":
                    OnMainThread(() => activity.Tap(argument));
                    break;
                case "view":
                    View(argument);
                    break;
                case "pick":
                    StandIn.SystemPicker.Next = argument == "" ? null : Path.GetFullPath(argument);
                    break;
                case "back":
                    OnMainThread(() => activity.OnBackPressed());
                    break;
                case "pause":
                    OnMainThread(() => system.CallActivityOnPause(activity));
                    break;
                case "resume":
                    OnMainThread(() => system.CallActivityOnResume(activity));
                    break;
                case "quit":
                    return false;
                case "":
                    break;
                default:
                    Console.WriteLine("unknown command: " + line);
                    break;
            }
            return true;
        }

        /// <summary>
        /// The installed app's activity whose declaration puts it on the launcher.
        /// </summary>
        static Type LauncherActivity() =>
            Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Select(Load)
                .Where(assembly => assembly != null && assembly.GetReferencedAssemblies().Any(name => name.Name == "Mono.Android"))
                .SelectMany(assembly => assembly.GetTypes())
                .First(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        static Assembly Load(string path)
        {
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// An ACTION_VIEW Intent for a file (with the MIME type of its extension) or a URL reaches the
        /// activity when one of its filters matches; else the browser takes the URL, and a file has no app.
        /// </summary>
        static void View(string argument)
        {
            bool isUrl = argument.Contains("://");
            Intent intent = isUrl
                ? new Intent(Intent.ActionView, Android.Net.Uri.Parse(argument))
                : new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(Path.GetFullPath(argument)).AbsoluteUri))
                {
                    Type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(argument).TrimStart('.'))
                };
            if (activity.GetType().GetCustomAttributes<IntentFilterAttribute>().Any(filter => Matches(filter, intent)))
                OnMainThread(() => system.CallActivityOnNewIntent(activity, intent));
            else
                Console.WriteLine((isUrl ? "browser: " : "no app: ") + argument);
        }

        static bool Matches(IntentFilterAttribute filter, Intent intent) =>
            filter.Actions.Contains(intent.Action)
            && (intent.Type != null
                ? filter.DataMimeType == intent.Type
                : filter.DataScheme == intent.Data.Scheme && (filter.DataHost == null || filter.DataHost == intent.Data.Host));

        static void OnMainThread(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                main.Post(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }
    }
}
