using Android.OS;
using Xamarin.Essentials;

namespace Books.Droid
{
    public class StorageAndroid : IStorageInterface
    {
        /// <summary>
        /// Free bytes of the storage that holds the app's files.
        /// </summary>
        public double GetFreeSpace()
        {
            return new StatFs(FileSystem.AppDataDirectory).AvailableBytes;
        }
    }
}
