using Android.Provider;

namespace Books.Droid
{
    public class PlatformInfoAndroid : IPlatformInfo
    {
        /// <summary>
        /// The device name the user set in Android's settings.
        /// </summary>
        public string Name => Settings.Global.GetString(Android.App.Application.Context.ContentResolver, "device_name");
    }
}
