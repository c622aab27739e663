/*
 * Keeps a saved queue of book downloads and runs it from a one-second timer. QueueDownload adds or
 * resets an entry and saves the queue. On each tick, onTimer starts one entry, but only when no
 * entry is running. StartDownload fetches three cover sizes one after another, then the book file,
 * writing progress into the shared data.DeviceData under its lock and saving the queue to disk. An
 * entry whose book has left DeviceData.ebooks is dropped at each checkpoint, and every failure
 * marks the entry stopped so it is retried after a 5-second wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Collections.Immutable;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace Books {
    public class BookDownloader {
        public class BookDownloaderData {
            /// <summary>
            /// Each change swaps in a new immutable list, so a caller enumerating the old list is
            /// unaffected by concurrent adds or removes, and no change made at the same time is lost.
            /// </summary>
            public ImmutableList<BookDownloadInfo> DownloadList = ImmutableList<BookDownloadInfo>.Empty;
            public void Add(BookDownloadInfo val) {
                ImmutableInterlocked.Update(ref DownloadList, list => list.Add(val));
            }
            public void Remove(BookDownloadInfo val) {
                ImmutableInterlocked.Update(ref DownloadList, list => list.Remove(val));
            }
            public void RemoveAll(Predicate<BookDownloadInfo> val) {
                ImmutableInterlocked.Update(ref DownloadList, list => list.RemoveAll(val));
            }
        }

        /// <summary>
        /// Static, so each new BookDownloader overwrites the timer held here with its own.
        /// </summary>
        private static Timer timer;

        private EbookData data;
        /// <summary>
        /// Reads the current immutable snapshot, so a caller enumerating it sees one consistent
        /// list.
        /// </summary>
        public IReadOnlyList<BookDownloadInfo> DownloadList { get => Data.DownloadList; }
        /// <summary>
        /// JSON for an empty queue, handed to DataStorageHelper.Load along with the file name.
        /// </summary>
        private string emptyData = "{\"DownloadList\":[]}";
        private string dataFileName = "bookdownloaderdata.js";

        public BookDownloaderData Data = new BookDownloaderData();

        /// <summary>
        /// The shop's address, a setting that defaults to the live shop.
        /// </summary>
        private string ShopUrl { get => Preferences.Get("shopUrl", "https://bookshop.example/"); }

        private BookDownloaderCallback<int> progressCallback;
        private NoSpaceCallback noSpaceCallback;
        public BookDownloader(EbookData _data, BookDownloaderCallback<int> _progressCallback, NoSpaceCallback _noSpaceCallback) {
            data = _data;
            progressCallback = _progressCallback;
            noSpaceCallback = _noSpaceCallback;
            timer = new Timer(this.onTimer, null, 1000, 1000);
            Data = DataStorageHelper.Load<BookDownloaderData>(dataFileName, emptyData);
            // Saved entries still flagged as started cannot be running after a reload. Marking
            // them stopped lets onTimer's retry branch pick them up once their retryDate is 5
            // seconds old.
            Data.DownloadList.ToList().ForEach(t => { if(t.isStarted) { t.isStarted = false; t.isStopped = true; } });
        }

        private void onTimer(object state) {
            int runningCount = DownloadList.Where(t => t.isStarted && !t.isStopped).Count();
            // Starts nothing while another entry is running or while data.noDataLoaded is set.
            if (runningCount == 0 && !data.noDataLoaded) {
                BookDownloadInfo tmpdb = null;

                // First choice is a fresh entry: not started, not stopped, and with no progress.
                // The oldest retryDate goes first.
                tmpdb = DownloadList.Where(t => !t.isStarted && !t.isStopped && t.loadPercentage == 0).OrderBy(t => t.retryDate).FirstOrDefault();
                if (tmpdb != null) {
                    tmpdb.isStarted = true;
                    tmpdb.isStopped = false;
                    StartDownload(tmpdb);
                } else {
                    // Otherwise a stopped entry is retried. StartDownload stamps retryDate when it
                    // begins, so an attempt begun at time T is retried on the first tick after T
                    // plus 5 s.
                    tmpdb = DownloadList.Where(t => !t.isStarted && t.isStopped && t.retryDate.AddSeconds(5) < DateTime.Now ).OrderBy(t => t.retryDate).FirstOrDefault();
                    if (tmpdb != null) {
                        tmpdb.isStarted = true;
                        tmpdb.isStopped = false;
                        tmpdb.cancellation = new CancellationTokenSource();
                        StartDownload(tmpdb);
                    }
                }
            }
        }

        /// <summary>
        /// Only queues the book; the timer starts the actual download.
        /// </summary>
        public void QueueDownload(string bookId) {
            BookDownloadInfo db;
            // An existing entry is reset only when it is not running, so queuing a book that is
            // downloading leaves it untouched.
            if (DownloadList.Any(t => t.bookId == bookId)) {
                db = DownloadList.FirstOrDefault(t => t.bookId == bookId);
                if (db.isStarted == false) {
                    db.isCoverLoaded = 0;
                    db.loadPercentage = 0;
                    db.isStopped = false;
                    db.isStarted = false;
                    db.bookId = bookId;
                    db.retryDate = DateTime.Now;
                    db.cancellation = new CancellationTokenSource();
                }
            } else {
                db = new BookDownloadInfo();
                db.isCoverLoaded = 0;
                db.loadPercentage = 0;
                db.isStopped = false;
                db.isStarted = false;
                db.bookId = bookId;
                db.retryDate = DateTime.Now;
                db.cancellation = new CancellationTokenSource();
                Data.Add(db);
            }
            // The entry is removed again if the book is unknown to DeviceData, so such ids are
            // never saved. The lock keeps the check consistent with other writers.
            lock(data.DeviceData) {
                if (!data.DeviceData.ebooks.ContainsKey(bookId)) {
                    Data.RemoveAll(t => t.bookId == bookId);
                }
            }
            DataStorageHelper.Save(dataFileName, Data);
        }

        private void StartDownload(BookDownloadInfo dbook) {
            // Sets the start of onTimer's 5-second retry wait.
            dbook.retryDate = DateTime.Now;
            string bookId = dbook.bookId;
            if (!data.DeviceData.ebooks.ContainsKey(bookId)) {
                Data.RemoveAll(t => t.bookId == bookId);
                DataStorageHelper.Save(dataFileName, Data);
                return;
            }

            string pdfFileName = "";

            lock(data.DeviceData) {
                pdfFileName = data.GetBookFileName(bookId);
            }
            // With no file name, the entry is marked stopped, so the retry branch tries it again
            // every 5 seconds or so.
            if (pdfFileName == "") {
                dbook.isStarted = false;
                dbook.isStopped = true;
                return;
            }
            pdfFileName = FileHelper.getPDFEntryName(pdfFileName);

            // A loadStage of 1 makes the book download be skipped: the code below only checks the
            // file already on disk and then drops the entry.
            dynamic loadStage = 0;
            if (data.DeviceData.ebooks[bookId].ContainsKey("loadStage")) {
                loadStage = data.DeviceData.ebooks[bookId].GetValue<dynamic>("loadStage");
            }
            string imageFileName = data.DeviceData.ebooks[bookId].GetValue<dynamic>("ebook_image_local");
            // Strips the relative prefix, leaving the bare icon name used in the cover URLs below.
            imageFileName = imageFileName.Replace("../../e.files/icons/", "");

            Request request = new Request();

            // Entries started through onTimer's first branch get no new source there, so one is
            // made here if it is missing.
            if (dbook.cancellation == null) {
                dbook.cancellation = new CancellationTokenSource();
            }
            CancellationToken token = dbook.cancellation.Token;

            // Covers H200, W180 and W300 are chained, each starting in the previous one's success
            // callback. Every failure callback marks the entry stopped and calls noSpaceCallback,
            // passing "err" for errors or the mem value as given.
            request.DownloadFileAsync(ShopUrl + "e.files/icons/H200/" + imageFileName, "offline/e.files/icons/H200/" + imageFileName, progress => { }, isOk2 => {
            request.DownloadFileAsync(ShopUrl + "e.files/icons/W180/" + imageFileName, "offline/e.files/icons/W180/" + imageFileName, progress => { }, isOk3 => {
            request.DownloadFileAsync(ShopUrl + "e.files/icons/W300/" + imageFileName, "offline/e.files/icons/W300/" + imageFileName, progress => { }, isOk4 => {
                // The entry was removed while the covers loaded, for example by
                // RemoveBookFromList, so the book is not fetched.
                if (!DownloadList.Any(t => t.bookId == bookId)) {
                    return;
                }
                if (!data.DeviceData.ebooks.ContainsKey(bookId)) {
                    Data.RemoveAll(t => t.bookId == bookId);
                    DataStorageHelper.Save(dataFileName, Data);
                    return;
                }
                lock(data.DeviceData) {
                    // isCoverLoaded is 1 once the covers are fetched and 2 once the book stage is
                    // done.
                    data.DeviceData.ebooks.SetItemValue(bookId, "isCoverLoaded", 1);
                }
                dbook.isCoverLoaded = 1;
                // An ebook_type of "1" fetches the file from ebook_file_url instead of the shop,
                // and the size check below is skipped.
                bool hasOwnFileUrl = data.DeviceData.ebooks.GetItemValue<dynamic>(bookId, "ebook_type") == "1";
                string bookFileUrl = data.DeviceData.ebooks.GetItemValue<dynamic>(bookId, "ebook_file_url");
                if (loadStage == 1) {
                    dbook.isStarted = false;
                    dbook.isCoverLoaded = 2;
                    lock(data.DeviceData) {
                        data.DeviceData.ebooks.SetItemValue(bookId, "isCoverLoaded", 2);
                    }
                    try {
                        String filesize = "";
                        lock (data.DeviceData) {
                            filesize = data.DeviceData.ebooks.GetItemValue<dynamic>(bookId, "bookpart_filesize");
                        }
                        // Compares sizes as strings after trimming the stored value: 1048576
                        // matches " 1048576 ". A null filesize makes Trim throw, and the empty
                        // catch then leaves loadStage and loadPercentage unchanged.
                        if (FileHelper.LocalFileExists("offline/e.files/" + pdfFileName) && (hasOwnFileUrl || FileHelper.LocalFileSize("offline/e.files/" + pdfFileName).ToString() == filesize.Trim())) {
                            lock(data.DeviceData) {
                                data.DeviceData.ebooks.SetItemValue(bookId, "loadStage", 0);
                                data.DeviceData.ebooks.SetItemValue(bookId, "loadPercentage", 100);
                            }
                        }
                    } catch (Exception) { }
                    // Reports 100 and drops the entry whether or not the file check passed.
                    progressCallback(100);
                    Data.RemoveAll(t => t.bookId == bookId);
                    DataStorageHelper.Save(dataFileName, Data);
                    return;
                }
                progressCallback(0);
                // Only the book file gets the cancellation token and the entry.
                request.DownloadFileAsync(hasOwnFileUrl ? bookFileUrl : ShopUrl + "e.files/" + pdfFileName, "offline/e.files/" + pdfFileName, progress => {
                        if (!DownloadList.Any(t => t.bookId == bookId)) {
                            return;
                        }
                        if (!data.DeviceData.ebooks.ContainsKey(bookId)) {
                            Data.RemoveAll(t => t.bookId == bookId);
                            DataStorageHelper.Save(dataFileName, Data);
                            return;
                        }
                        lock(data.DeviceData)
                        {
                            // The cast truncates, so 99.7 is stored as 99; only progress that
                            // truncates to exactly 100 completes the entry.
                            data.DeviceData.ebooks.SetItemValue(bookId, "loadPercentage", (int)progress);
                        }
                        dbook.loadPercentage = (int)progress;
                        if ((int)progress == 100) {
                            // isStopped stays false and loadPercentage is 100, so neither of
                            // onTimer's branches picks the entry again, although it stays in the
                            // list.
                            dbook.isStarted = false;
                            dbook.isCoverLoaded = 2;
                            lock(data.DeviceData) {
                                data.DeviceData.ebooks.SetItemValue(bookId, "isCoverLoaded", 2);
                            }
                        }
                        progressCallback((int)progress);
                        // The queue is saved on every progress report.
                        DataStorageHelper.Save(dataFileName, Data);
                    }, isOk => {
                    }, error => {
                        // loadPercentage may now be above 0, so only onTimer's retry branch will
                        // pick this entry up.
                        dbook.isStopped = true;
                        dbook.isStarted = false;
                        noSpaceCallback("err");
                    }, mem => {
                        dbook.isStopped = true;
                        dbook.isStarted = false;
                        noSpaceCallback(mem);
                    }, token, dbook);
                }, error2 => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback("err");
                }, mem => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback(mem);
                }); }, error2 => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback("err");
                }, mem => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback(mem);
                }); }, error2 => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback("err");
                }, mem => {
                    dbook.isStopped = true;
                    dbook.isStarted = false;
                    noSpaceCallback(mem);
                });
        }

        /// <summary>
        /// Removing the entry also makes pending callbacks for this book return early, because they
        /// check DownloadList first.
        /// </summary>
        public void RemoveBookFromList(BookDownloadInfo b) {
            Data.Remove(b);
            DataStorageHelper.Save(dataFileName, Data);
        }
    }
}
