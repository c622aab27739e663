using Xamarin.Forms;

namespace Books
{
    /// <summary>
    /// Handles what the page POSTs to the local server; resource is "offline/&lt;path&gt;".
    /// </summary>
    public class WebApi
    {
        public void ProcessRequest(string resource, string body)
        {
            if (resource == EbookData.deviceDataFileName)
            {
                App app = (App)Application.Current;
                MainPage page = (MainPage)app.MainPage;
                // MainPage has no confirmation callback: PaymentService records the confirmation.
                app.Data.UpdateDeviceDataFromJs(body, page.PaymentCallback, page.PaymentErrorCallback, (ebookid, buyseed) => { });
            }
        }
    }
}
