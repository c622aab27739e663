/*
 * Holds one book's download state for Newtonsoft.Json serialization, with the cancellation source
 * left out of the JSON.
 */
using System;
using System.Threading;
using Newtonsoft.Json;

namespace Books
{
    public class BookDownloadInfo
    {
        public int isCoverLoaded;
        public int loadPercentage;
        public bool isStopped;

        [Newtonsoft.Json.JsonIgnore]
        public CancellationTokenSource cancellation;

        public bool isStarted;
        public int loadStage;
        public string eTag;
        public int size;
        public string bookId;
        public DateTime retryDate;
    }
}
