using System;
using Books.Pdf;
using Xamarin.Essentials;

namespace Books.Droid
{
    public class ReadStoragePermissionAndroid : IReadStoragePermission
    {
        /// <summary>
        /// Asks for read access to storage on the main thread and calls back with the answer.
        /// </summary>
        public void CheckStatus(Action<bool> callback)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                PermissionStatus status = await Permissions.RequestAsync<Permissions.StorageRead>();
                callback(status == PermissionStatus.Granted);
            });
        }
    }
}
