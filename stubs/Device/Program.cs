// Stand-in for the Android device that runs the app: it starts MainActivity as the launcher icon
// does, then reads one command a line from standard input (see README).
using System;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Books.Droid;

namespace Device
{
    public static class Program
    {
        static readonly Instrumentation system = new Instrumentation();
        static readonly Handler main = new Handler(Looper.MainLooper);
        static MainActivity activity;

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
                activity = new MainActivity { Intent = new Intent(Intent.ActionMain) };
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
                    Intent intent = argument.Contains("://")
                        ? new Intent(Intent.ActionView, Android.Net.Uri.Parse(argument))
                        : new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(Path.GetFullPath(argument)).AbsoluteUri)) { Type = "application/pdf" };
                    OnMainThread(() => system.CallActivityOnNewIntent(activity, intent));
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
