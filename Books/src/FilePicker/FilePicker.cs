/*
 * Lets the user pick one PDF with the Xamarin.Essentials picker and passes the chosen file's full
 * path to the callback. A cancelled pick and any exception both produce an empty string, so
 * callers test for "" rather than catching errors. A null callback is skipped.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace Books.FilePicker
{
    public class FilePicker
    {
        public static async Task PickAndShowFile(Action<string> callback)
        {
            try
            {
                var result = await Xamarin.Essentials.FilePicker.PickAsync(new PickOptions
                {
                    FileTypes = Xamarin.Essentials.FilePickerFileType.Pdf,
                    PickerTitle = "Выберите файл"
                });

                if (result != null)
                {
                    callback?.Invoke(result.FullPath);
                }
                else
                {
                    callback?.Invoke(""); // В случае если пользователь передумал выбирать файл
                }
            }
            catch (Exception ex)
            {
                callback?.Invoke("");
            }

        }
    }
}
