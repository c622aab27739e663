/*
 * Manages PDFs the user brings into the app. Each file is copied into a folder under app data and
 * recorded in an int-keyed dictionary of stored name, size and SHA-256 hash, which is persisted as
 * JSON. Files come from the system picker (LoadPdf hands the picked path to its callback, and the
 * path overload of SavePDF copies a file) or from an incoming stream (SubscribePdf raises an
 * event, and OpenPDFAsIntent saves the stream once device data exists and storage permission is
 * granted). SavePDF detects duplicates by hash, takes ids from Preferences and reports through
 * static events, while SavesIsValid reconciles the dictionary with the folder. A static lock
 * serializes changes across instance and static methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Books.FilePicker;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;

namespace Books.Pdf
{
    /// <summary>
    /// Platform service resolved through DependencyService; the manager saves or opens the picker
    /// only when CheckStatus reports true.
    /// </summary>
    public interface IReadStoragePermission
    {
        void CheckStatus(Action<bool> callback);
    }

    public class LocalPDFFileManager
    {
        /// <summary>
        /// Relative to FileSystem.AppDataDirectory. The JSON list sits in AppDataDirectory itself,
        /// so SavesIsValid never counts it as a PDF.
        /// </summary>
        public const string LOCAL_PDF_FOLDER = "offline/localPdf";
        /// <summary>
        /// Preferences key holding the last id handed out; GetNewId adds one to it.
        /// </summary>
        private const string LOCAL_PDF_ID = "LOCAL_PDF_ID";
        private const string DATA_FILE_NAME = "LocalPDFData.json";

        /// <summary>
        /// Joins id and original name in stored names: id 5 and "book.pdf" become "5lbook.pdf", and
        /// SavesIsValid recovers 5 by cutting at the first 'l'.
        /// </summary>
        private const char SEPARATOR = 'l';



        /// <summary>
        /// Stream and name pairs that arrived before device data existed;
        /// EbookData_OnUpdateDiviceData drains them in arrival order.
        /// </summary>
        private List<Tuple<Stream, string>> _needOpenPDFs = new List<Tuple<Stream, string>>();



        public enum OpenPDFType { openFromIntent, openFromPicker }
        /// <summary>
        /// Numbering starts at 1, so outOfMemory is 1 and fileNoSelected is 5.
        /// </summary>
        public enum ErrorCode
        {
            outOfMemory = 1,
            readStream,
            unknown,
            permissioDenied,
            fileNoSelected
        }

        public enum SavePdfResult
        {
            newFile,
            exist,
            error
        }

        public delegate void OpenPdfFromDevice(Stream stream, string fileName);
        /// <summary>
        /// Raised by SubscribePdf with the incoming stream and file name.
        /// </summary>
        public static event OpenPdfFromDevice OnOpenPDFAsIntent;

        public static event Action<int, LocalPDFInfo, OpenPDFType> OnAddNewFile;
        public static event Action<int, LocalPDFInfo, OpenPDFType> OnOpenExistFile;
        /// <summary>
        /// The text is null, "" or an exception message, depending on which step failed.
        /// </summary>
        public static event Action<OpenPDFType, ErrorCode, string> OnErrorAddFile;
        /// <summary>
        /// Raised by SavesIsValid with messages that start with "LocalPDF:".
        /// </summary>
        public static event Action<string> OnLocalPDFStateProblem;
        public static event Action<int> OnRemoveFile;

        public static void ThrowErrot(OpenPDFType pdfType, ErrorCode errCode, string errText = null)
        {
            OnErrorAddFile?.Invoke(pdfType, errCode, errText);
        }

        /// <summary>
        /// Only forwards the stream and name to OnOpenPDFAsIntent subscribers; with none, nothing
        /// happens.
        /// </summary>
        public static void SubscribePdf(bool isRunApp, Stream fileStream, string fileName)
        {
            OnOpenPDFAsIntent?.Invoke(fileStream, fileName);
        }

        public void OpenPDFAsIntent(Stream fileStream, string fileName, DeviceDataJson deviceData)
        {
            // Without device data there is no dictionary to check or extend, so the file is
            // queued. Removing the handler before adding it keeps one subscription however many
            // files queue.
            if (deviceData == null)
            {
                _needOpenPDFs.Add(new Tuple<Stream, string>(fileStream, fileName));
                EbookData.OnUpdateDiviceData -= EbookData_OnUpdateDiviceData;
                EbookData.OnUpdateDiviceData += EbookData_OnUpdateDiviceData;
                return;
            }
            // Permission check and save run on the thread pool. Granted saves with
            // isOpenfromIntent true; refused raises permissioDenied with empty text.
            Task.Run(async () =>
            {
                void CallBack(bool res)
                {
                    if (res)
                        SavePDF(fileStream, fileName, deviceData, true);
                    else
                    {
                        OnErrorAddFile?.Invoke(OpenPDFType.openFromIntent, ErrorCode.permissioDenied, "");
                    }
                }
                await GetPermission(CallBack);

            });
        }

        private void EbookData_OnUpdateDiviceData(DeviceDataJson deviceData)
        {
            // Unsubscribes first, so later device-data updates do not call this again unless
            // OpenPDFAsIntent subscribes anew.
            EbookData.OnUpdateDiviceData -= EbookData_OnUpdateDiviceData;
            Task.Run(async () =>
            {
                // Each pass handles the head item and RemoveAt(0) drops it, so the loop ends when
                // the queue is empty.
                while (_needOpenPDFs.Count > 0)
                {
                    await Task.Yield();
                    OpenPDFAsIntent(_needOpenPDFs[0].Item1, _needOpenPDFs[0].Item2, deviceData);
                    // The head is dropped once OpenPDFAsIntent returns, which starts the save
                    // without waiting for it.
                    _needOpenPDFs.RemoveAt(0);
                }
            });
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves it there, which is why
        /// SavePDF rewinds before copying; the Base64 SHA-256 digest is 44 characters.
        /// </summary>
        private string CalculateFileHash(Stream fileStream)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(fileStream);
                return Convert.ToBase64String(hash);
            }
        }
        /// <summary>
        /// Same digest over a whole file on disk. A file found by SavesIsValid and a stream with
        /// identical bytes get equal hashes, so ExisFile matches them.
        /// </summary>
        private static string CalculateFileHash(string filePath)
        {
            using (var fileStream = File.OpenRead(filePath))
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(fileStream);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Reads without storing, so with no saved key this gives 1; SaveLastId records the id only
        /// after the file is written.
        /// </summary>
        private int GetNewId()
        {
            return Preferences.Get(LOCAL_PDF_ID, 0) + 1;
        }
        private void SaveLastId(int id)
        {
            Preferences.Set(LOCAL_PDF_ID, id);
        }

        /// <summary>
        /// The permission result arrives through the callback, not through the returned task.
        /// </summary>
        private async Task GetPermission(Action<bool> callback)
        {
            DependencyService.Get<IReadStoragePermission>().CheckStatus(callback);
        }
        /// <summary>
        /// After permission, the picker runs on the main thread and passes its path or "" to
        /// callback; this method returns at once.
        /// </summary>
        public void LoadPdf(Action<string> callback)
        {
            Task.Run(async () =>
            {
                void CallBack(bool res)
                {
                    if (res)
#pragma warning disable CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до тех пор, пока вызов не будет завершен
                        MainThread.InvokeOnMainThreadAsync(async () => await Books.FilePicker.FilePicker.PickAndShowFile(callback));
#pragma warning restore CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до тех пор, пока вызов не будет завершен
                    else
                    {
                        ThrowErrot(OpenPDFType.openFromPicker, ErrorCode.permissioDenied, "");
                    }

                }
                await this.GetPermission(CallBack);
            });
        }
        /// <summary>
        /// Deletes only the file; the dictionary and the JSON list keep any entry for it.
        /// </summary>
        public static void RemovePDFFileOnly(string nameFile)
        {
            try
            {
                
                string filePath = Path.Combine(FileSystem.AppDataDirectory, LOCAL_PDF_FOLDER, nameFile);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                
            }
            catch (Exception e)
            {
                
            }
        }

        /// <summary>
        /// Accepts "&lt;id&gt;" or "&lt;id&gt;&amp;&lt;extra&gt;": "12&amp;x" gives 12. A '&amp;'
        /// at index 0 is not cut, so "&amp;12" fails to parse and returns false, as do null, empty
        /// and non-numeric input.
        /// </summary>
        public bool RemovePDF(string param, DeviceDataJson deviceData)
        {
            if (!string.IsNullOrEmpty(param))
            {
                int splitPostionParam = param.IndexOf("&");
                if (splitPostionParam > 0)
                    param = param.Substring(0, splitPostionParam);

                if (int.TryParse(param, out int id))
                    return RemovePDF(id, deviceData);
            }
            return false;
        }
        /// <summary>
        /// Requires deviceData.local to be non-null. Deletes the file if present, drops the entry,
        /// rewrites the JSON and raises OnRemoveFile; an unknown id returns false with no event.
        /// </summary>
        public bool RemovePDF(int id, DeviceDataJson deviceData)
        {
            lock (_lock)
            {
                if (deviceData.local.ContainsKey(id))
                {
                    var fileInfo = deviceData.local[id];
                    string filePath = Path.Combine(FileSystem.AppDataDirectory, LOCAL_PDF_FOLDER, fileInfo.fname);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    deviceData.local.Remove(id);
                    Save(deviceData.local);
                    OnRemoveFile?.Invoke(id);
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Reconciles the list with the folder in place. Entries whose file is missing are removed
        /// (bit 2), and files named "&lt;id&gt;l..." with no entry are added with size and hash
        /// (bit 1). Example: an entry for a deleted file plus an unlisted "7lx.pdf" gives state 3,
        /// so the list is saved, both messages are raised and false is returned. Null returns true
        /// without checks.
        /// </summary>
        public static bool SavesIsValid(ref Dictionary<int, LocalPDFInfo> savesInFile)
        {
            if (savesInFile == null)
                return true;
            int state = 0;
            try
            {
                lock (_lock)
                {
                    string directory = Path.Combine(FileSystem.AppDataDirectory, LOCAL_PDF_FOLDER);
                    // A missing folder counts as empty, so every entry is then removed.
                    string[] fileNames = !Directory.Exists(directory) ? Array.Empty<string>() :
                        Directory.EnumerateFiles(directory).Select(x=>Path.GetFileName(x)).ToArray();

                    var removeKeys = new List<int>();
                    // Keys are collected first, because a dictionary cannot be changed while it is
                    // being enumerated.
                    foreach (var item in savesInFile)
                    {
                        if(!fileNames.Contains(item.Value.fname))
                        {
                            removeKeys.Add(item.Key);
                            state |= 2;
                        }
                    }
                    for( int i=0; i<removeKeys.Count; i++)
                    {
                        savesInFile.Remove(removeKeys[i]);
                    }

                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        int separator = fileNames[i].IndexOf(SEPARATOR);
                        // Names without an 'l', or without digits before the first one, such as
                        // "book.pdf" or "lbook.pdf", are skipped.
                        if (separator > -1 && int.TryParse(fileNames[i].Substring(0, separator), out int id))
                        {

                            if (!savesInFile.ContainsKey(id))
                            {
                                var filePath = Path.Combine(directory, fileNames[i]);
                                savesInFile.Add(id, new LocalPDFInfo(fileNames[i], new FileInfo(filePath).Length,
                                CalculateFileHash(filePath)));
                                state |= 1;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // On any failure nothing is saved and false is returned.
                OnLocalPDFStateProblem?.Invoke("LocalPDF:" + e);
                return false;
            }

            if(state != 0)
            {
                Save(savesInFile);
                if ((state & 1) != 0)
                    OnLocalPDFStateProblem?.Invoke("LocalPDF:found extra pdf file");
                if ((state & 2) != 0)
                    OnLocalPDFStateProblem?.Invoke("LocalPDF:pdf file not found");
            }
            // True only when the list and the folder already agreed.
            return state == 0;
        }


        /// <summary>
        /// Linear scan for an entry with the same content hash; id stays -1 when nothing matches or
        /// when the data or its dictionary is null.
        /// </summary>
        private bool ExisFile(DeviceDataJson deviceData, string hash, out int id)
        {
            lock (_lock)
            {
                id = -1;
                if (deviceData != null && deviceData.local != null)
                {
                    foreach (var item in deviceData.local)
                    {
                        if (hash.Equals(item.Value.hash))
                        {
                            id = item.Key;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires deviceData.local to be non-null; an unknown id yields "" and false.
        /// </summary>
        public static bool GetPdfNameById(int id, DeviceDataJson deviceData, out string fileName)
        {
            fileName = "";
            if (deviceData.local.ContainsKey(id))
            {
                fileName = deviceData.local[id].fname;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The order of steps matters: hashing reads the stream, the duplicate check needs the
        /// hash, and the space check comes before any write. Returns exist with OnOpenExistFile for
        /// known content, newFile with OnAddNewFile after writing, or error with OnErrorAddFile.
        /// </summary>
        public SavePdfResult SavePDF(Stream fileStream, string fileName, DeviceDataJson deviceData, bool isOpenfromIntent)
        {
            try
            {
                string hash = "";
                try
                {
                    hash = CalculateFileHash(fileStream);
                }
                catch (Exception e)
                {
                    OnErrorAddFile?.Invoke(isOpenfromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker,
                        ErrorCode.readStream, null);
                    return SavePdfResult.error;
                }

                if (ExisFile(deviceData, hash, out int id))
                {
                    OnOpenExistFile?.Invoke(id, deviceData.local[id],
                        isOpenfromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker);
                    return SavePdfResult.exist;
                }
                // Compares the stream length with FileHelper.GetFreeSpace; on a shortage nothing
                // is written.
                if (FileHelper.GetFreeSpace() < fileStream.Length)
                {
                    OnErrorAddFile?.Invoke(isOpenfromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker,
                        ErrorCode.outOfMemory, null);
                    return SavePdfResult.error;
                }

                LocalPDFInfo info = new LocalPDFInfo();
                int newId = 0;
                lock (_lock)
                {
                    // Starts past the stored last id and skips ids already in the dictionary:
                    // stored 4 with key 5 taken gives 6.
                    newId = GetNewId();
                    while (deviceData.local.ContainsKey(newId))
                        newId++;

                    string filesDir = Path.Combine(FileSystem.AppDataDirectory, LOCAL_PDF_FOLDER);
                    if (!Directory.Exists(filesDir))
                    {
                        Directory.CreateDirectory(filesDir);
                    }

                    string name = $"{newId}{SEPARATOR}{Path.GetFileName(fileName)}";
                    info = new LocalPDFInfo(name, fileStream.Length, hash);

                    string filePath = Path.Combine(filesDir, name);

                    // Rewinds after hashing; a non-seekable stream throws here, and the outer
                    // catch reports it as ErrorCode.unknown.
                    fileStream.Position = 0;
                    // The using also disposes the caller's stream once it is copied.
                    using (Stream outputStream = File.Create(filePath))
                    using (fileStream)
                    {
                        fileStream.CopyTo(outputStream);
                    }

                    // Locks the DeviceDataJson instance for the Add, in addition to _lock.
                    lock (deviceData)
                    {
                        deviceData.local.Add(newId, info);
                    }
                    SaveLastId(newId);
                    Save(deviceData.local);
                }
                // Raised after the lock is released.
                OnAddNewFile?.Invoke(newId, info, isOpenfromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker);
                return SavePdfResult.newFile;


            }
            catch (Exception e)
            {
                OnErrorAddFile?.Invoke(isOpenfromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker,
                        ErrorCode.unknown, e.Message);
                System.Console.WriteLine("Excenption: " + e.Message);
            }

            return SavePdfResult.error;


        }


        /// <summary>
        /// Checks only that the JSON list file exists, not that it parses.
        /// </summary>
        public static bool IsExistSaves()
        {
            return File.Exists(Path.Combine(FileSystem.AppDataDirectory, DATA_FILE_NAME));
        }

        public static string LoadJson()
        {
            if (IsExistSaves())
                return File.ReadAllText(Path.Combine(FileSystem.AppDataDirectory, DATA_FILE_NAME));
            return "";
        }
        /// <summary>
        /// Returns an empty dictionary when the file is missing or empty. The JSON is an object
        /// keyed by id, e.g. {"5":{"fname":"5lbook.pdf","fsize":1024,"hash":"..."}}, and malformed
        /// text throws here.
        /// </summary>
        public static Dictionary<int, LocalPDFInfo> Load()
        {
            string text = LoadJson();
            if (!string.IsNullOrEmpty(text))
            {
                Dictionary<int, LocalPDFInfo> res = JObject.Parse(text).ToObject<Dictionary<int, LocalPDFInfo>>();
                return res;
            }
            return new Dictionary<int, LocalPDFInfo>();
        }
        /// <summary>
        /// Overwrites the whole list as compact JSON; returns false on any exception.
        /// </summary>
        public static bool Save(Dictionary<int, LocalPDFInfo> local)
        {
            try
            {
                string filePath = Path.Combine(FileSystem.AppDataDirectory, DATA_FILE_NAME);
                File.WriteAllText(filePath, JObject.FromObject(local).ToString(Formatting.None));
                return true;
            }
            catch (Exception e)
            {

            }
            return false;
        }

        private class LocalPDFInfoWrapper
        {
            public Dictionary<int, LocalPDFInfo> local = new Dictionary<int, LocalPDFInfo>();
        }

        /// <summary>
        /// One record per stored PDF: stored file name with its id prefix, length in bytes, and
        /// Base64 SHA-256 hash.
        /// </summary>
        public struct LocalPDFInfo
        {
            public string fname;
            public long fsize;
            public string hash;

            public LocalPDFInfo(string fname, long fsize, string hash)
            {
                this.fname = fname;
                this.fsize = fsize;
                this.hash = hash;
            }
        }
        /// <summary>
        /// Static, so instance and static methods share one lock over the dictionary and the
        /// folder.
        /// </summary>
        private static object _lock = new object();


        // Когда необходимо загрузить книгу не из ридера
        public SavePdfResult SavePDF(string originalPath, DeviceDataJson deviceData, bool isOpenFromIntent)
        {
            // A missing path raises readStream and returns error without opening anything.
            if (File.Exists(originalPath))
            {
                // The opened stream is disposed on return, whatever SavePDF made of it.
                using var fileStream = File.OpenRead(originalPath);
                // Only the name part is kept; SavePDF prefixes it with the new id.
                string name = Path.GetFileName(originalPath);
                return SavePDF(fileStream, name, deviceData, isOpenFromIntent);
            }

            OnErrorAddFile?.Invoke(isOpenFromIntent ? OpenPDFType.openFromIntent : OpenPDFType.openFromPicker,
                ErrorCode.readStream, null);
            return SavePdfResult.error;
        }
    }
}
