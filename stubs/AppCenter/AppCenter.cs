// Stand-in for App Center (Microsoft.AppCenter, .Analytics, .Crashes), which NuGet does not serve
// here: only the members the app calls, each printing one line instead of reporting to the service.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Console.WriteLine("appcenter: start " + string.Join(", ", services.Select(t => t.Name)));
        }

        internal static string Format(IDictionary<string, string> properties)
        {
            return properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.WriteLine("appcenter: event " + name + AppCenter.Format(properties));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Console.WriteLine("appcenter: error " + exception.GetType().Name + ": " + exception.Message.Replace('\n', ' ') + AppCenter.Format(properties));
        }
    }
}
