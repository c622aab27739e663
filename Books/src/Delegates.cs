/*
 * Declares the callback signatures for payment, download, free-space and refresh results. The
 * payment callbacks pass ebook id, buy seed, product id and purchase token as strings, and the
 * download callback is generic over its result type.
 */
namespace Books
{
    public delegate void PayCallback(string result, string purchaseToken, bool isCosumed);
    public delegate void PayErrorCallback(string result);
    public delegate void BookDownloaderCallback<T>(T result);
    public delegate void NoSpaceCallback(string result);
    public delegate void DownloadedCallback(bool needRefresh);
    public delegate void PaymentCallback(string ebookid, string buyseed, string productId, string purchaseToken);
    public delegate void PaymentConfirmCallback(string ebookid, string buyseed);
    public delegate void PaymentErrorCallback(string ebookid, string buyseed, string productId, string error);


}
