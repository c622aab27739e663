/*
 * Downloads files over HTTP into the app data directory with resume support, posts text to a URL,
 * and provides a WebClient that requests a byte range. DownloadFileAsync keeps the expected size
 * and ETag in the BookDownloadInfo passed in between calls. When a partial file exists it asks
 * only for the missing range, and it falls back to a full download when the ETag changed or the
 * first attempt failed. Outcomes are reported through the callbacks, since the task body catches
 * the exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Books
{
    public class Request
    {
        /// <summary>
        /// 64 KiB, or 65536 bytes, per read from the response stream.
        /// </summary>
        int bufferSize = 1024 * 64;
        public Request()
        {
        }

        /// <summary>
        /// Streams url into fileName under the app data directory, reporting progress, completion,
        /// missing space or errors through the callbacks. token is checked after each read, and
        /// info enables resuming and records the size and ETag.
        /// </summary>
        public Task DownloadFileAsync(string url, string fileName, RequestCallback<double> progressCallback, RequestCallback<bool> readyCallback, RequestCallback<string> errorCallback, NoSpaceCallback noSpaceCallback, CancellationToken token = default(CancellationToken), BookDownloadInfo info = null)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Resuming needs info and an existing file. A file larger than info.size, or
                    // no stored ETag, forces a fresh download; a file exactly info.size long is
                    // reported complete without any request.
                    var isStartedFile = info != null && FileHelper.LocalFileExists(fileName);
                    int startedFileSize = 0;
                    if (isStartedFile)
                    {
                        startedFileSize = (int)FileHelper.LocalFileSize(fileName);
                        if (startedFileSize > info.size || info.eTag == null)
                        {
                            isStartedFile = false;
                            startedFileSize = 0;
                        }
                        if (startedFileSize == info.size)
                        {
                            readyCallback(true);
                            progressCallback(100);
                            return;
                        }
                    }

                    // At most two attempts; the second always downloads the whole file from the
                    // start.
                    for (var i = 0; i < 2; i++)
                    {
                        if (i == 1)
                        {
                            isStartedFile = false;
                            startedFileSize = 0;
                        }

                        try
                        {
                            var request = (HttpWebRequest)WebRequest.Create(url);
                            request.Timeout = 20000;
                            if (isStartedFile)
                            {
                                // Asks only for bytes from startedFileSize up to info.size; with
                                // 300 of 1000 bytes present, that is 300 through 1000.
                                request.AddRange(startedFileSize, info.size);
                            }

                            using (var response = await request.GetResponseAsync())
                            {
                                using (var stream = response.GetResponseStream())
                                {
                                    var startTime = DateTime.Now;
                                    // Content-Length covers only the requested part, so the bytes
                                    // already on disk are added. A missing or zero length gives
                                    // -1, which turns off progress reports.
                                    int totalData = response.Headers[HttpResponseHeader.ContentLength] != null && response.Headers[HttpResponseHeader.ContentLength] != "0"
                                        ? int.Parse(response.Headers[HttpResponseHeader.ContentLength]) + startedFileSize
                                        : -1;
                                    string eTag = response.Headers[HttpResponseHeader.ETag];
                                    bool canSendProgress = totalData != -1 && progressCallback != null;

                                    // A changed ETag means the partial file belongs to another
                                    // version, so a resumed attempt is abandoned and the next
                                    // iteration downloads everything.
                                    if (info != null && eTag != info.eTag)
                                    {
                                        info.eTag = eTag;
                                        if (isStartedFile)
                                            continue;
                                    }
                                    if (info != null && !isStartedFile)
                                    {
                                        // On a fresh download the total becomes the expected size
                                        // for later resumes; it is -1 when the length was unknown.
                                        info.size = totalData;
                                    }

                                    // When the length is unknown, totalData is -1 and this check
                                    // always passes.
                                    if (FileHelper.GetFreeSpace() < totalData)
                                    {
                                        noSpaceCallback("mem");
                                        // This message is what the retry filter below checks, so a
                                        // lack of space skips the second attempt.
                                        throw new Exception("no space");
                                    }

                                    FileHelper.CreateDirForFile(fileName);

                                    double prevProgress = 0;

                                    // File.OpenWrite does not truncate an existing file, so a
                                    // fresh download first recreates the file empty. Otherwise
                                    // bytes from a longer old copy would remain past the new end.
                                    if (!isStartedFile)
                                    {
                                        using (File.Create(FileSystem.AppDataDirectory + "/" + fileName))
                                        {
                                        }
                                    }
                                    using (var file = File.OpenWrite(FileSystem.AppDataDirectory + "/" + fileName))
                                    {
                                        if (isStartedFile)
                                        {
                                            // Appends after the bytes kept from the earlier
                                            // attempt.
                                            file.Seek(startedFileSize, SeekOrigin.Begin);
                                        }

                                        int totalRead = startedFileSize;

                                        byte[] buffer = new byte[bufferSize];
                                        bool isMoreDataToRead = true;
                                        do
                                        {
                                            int bytesRead = await stream.ReadAsync(buffer, 0, bufferSize);
                                            // Cancellation throws OperationCanceledException,
                                            // which the retry filter lets through to the outer
                                            // handler.
                                            token.ThrowIfCancellationRequested();

                                            if (bytesRead == 0)
                                            {
                                                isMoreDataToRead = false;
                                            }
                                            else
                                            {
                                                file.Write(buffer, 0, bytesRead);

                                                totalRead += bytesRead;

                                                if (canSendProgress)
                                                {
                                                    // With totalData 2,000,000 and totalRead 500,000 the
                                                    // progress is 25. A report needs a gain of at least
                                                    // one point, a value strictly between 0 and 100, and
                                                    // more than a second since the last report.
                                                    double progress = totalRead * 1d / (totalData * 1d) * 100;
                                                    if (progress - prevProgress >= 1 && progress > 0 && progress < 100)
                                                    {
                                                        if ((DateTime.Now - startTime).TotalMilliseconds > 1000)
                                                        {
                                                            prevProgress = progress;
                                                            startTime = DateTime.Now;
                                                            progressCallback(progress);
                                                        }
                                                    }
                                                }
                                            }
                                        } while (isMoreDataToRead);
                                    }
                                    progressCallback(100);
                                    readyCallback(true);
                                    return;
                                }
                            }
                        }
                        // A cancellation or a lack of space ends the download; other errors get one
                        // more attempt from the start.
                        catch (Exception e) when (!(e is OperationCanceledException) && e.Message != "no space")
                        {
                            if (i == 1)
                                throw new Exception("download error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error callback gets the full exception text, and info is marked stopped.
                    errorCallback(ex.ToString());
                    if (info != null)
                        info.isStopped = true;
                }
            });
        }

        /// <summary>
        /// Posts text as a UTF-8 form body and waits for the response on the caller's thread. Any
        /// failure is swallowed, so the caller gets no result either way.
        /// </summary>
        public void UploadFileAsync(string url, string text)
        {
            try
            {
                WebRequest req = WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] buff = Encoding.UTF8.GetBytes(text);
                req.ContentLength = buff.Length;
                Stream s = req.GetRequestStream();
                s.Write(buff, 0, buff.Length);
                s.Close();
                req.GetResponse().Close();
            }
            catch (Exception)
            {
            }
        }
        public delegate void RequestCallback<T>(T result);
    }

    /// <summary>
    /// WebClient whose requests each carry a Range header from from to to, both inclusive. The cast
    /// in GetWebRequest requires an http or https address.
    /// </summary>
    public class WebClientRanged : WebClient
    {
        private readonly long from;
        private readonly long to;

        public WebClientRanged(long from, long to) => (this.from, this.to) = (from, to);

        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest req = (HttpWebRequest)base.GetWebRequest(address);
            req.AddRange(this.from, this.to);
            return req;
        }
    }
}
