/*
 * Checks how the app treats its update lists, its local PDF index and its book file names, using
 * files in the test device's app data folder. Write puts text at a path under that folder and
 * creates any missing folders first. WithLists swaps in both update lists for a single test and
 * puts the previous ones back afterwards. The last test needs no files; it builds device data from
 * JSON alone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Books.Pdf;
using Newtonsoft.Json;
using Xunit;

namespace Books.Tests
{
    /// <summary>
    /// Rules on the files the app keeps: the update lists, the local PDF index, the book files.
    /// </summary>
    public class StorageTests
    {
        static string AppFile(string path) => Path.Combine(TestDevice.AppData, path);

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppFile(path)));
            File.WriteAllText(AppFile(path), text);
        }

        /// <summary>
        /// Runs test with the two update lists of its own, then puts the app's lists back as they
        /// were, none where there was none.
        /// </summary>
        static void WithLists(string update, string offline, System.Action test)
        {
            string[] paths = { "update/clientFiles.txt", "offline/clientFiles.txt" };
            // Keeps each list's earlier text, or null where no file existed, so the finally block
            // can delete a list the test created instead of leaving it behind.
            string[] kept = paths.Select(p => File.Exists(AppFile(p)) ? File.ReadAllText(AppFile(p)) : null).ToArray();
            try
            {
                Write(paths[0], update);
                Write(paths[1], offline);
                test();
            }
            finally
            {
                for (int i = 0; i < 2; i++)
                {
                    if (kept[i] == null)
                        File.Delete(AppFile(paths[i]));
                    else
                        File.WriteAllText(AppFile(paths[i]), kept[i]);
                }
            }
        }

        [Fact]
        public void UpdatedFileListHasChangedAndNewFilesOnly()
        {
            // b.js changes from 2 to 9 and d.js appears only in the update list, so those two are
            // expected. a.js is the same in both lists and e.js has no second field, so both are
            // expected to be left out. The \r\n after b.js must not stop it matching.
            WithLists("a.js\t1\nb.js\t9\r\nd.js\t4\ne.js\n", "a.js\t1\nb.js\t2\nc.js\t3\n",
                () => Assert.Equal(new[] { "b.js", "d.js" }, new FileUpdater().GetUpdatedFileList()));
        }

        [Fact]
        public void MD5CheckFailsForBadChecksumAndMissingFile()
        {
            Write("update/md5test/good.js", "good");
            // The lowercase hex MD5 of "good", the same bytes written to good.js, so good.js is
            // the one entry whose checksum matches.
            string md5 = System.Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("good")));
            var updater = new FileUpdater();
            // good.js carries its true sum. bad.js carries "ffff", which cannot match. gone.js
            // carries a true sum but its file is never written.
            WithLists("md5test/good.js\t" + md5 + "\nmd5test/bad.js\tffff\nmd5test/gone.js\t" + md5 + "\n", "", () =>
            {
                Write("update/md5test/bad.js", "bad");
                Assert.True(updater.IsMD5Valid("update", new List<string> { "md5test/good.js" }));
                // One bad file in the list is enough to turn the whole check false.
                Assert.False(updater.IsMD5Valid("update", new List<string> { "md5test/good.js", "md5test/bad.js" }));
                Assert.False(updater.IsMD5Valid("update", new List<string> { "md5test/gone.js" }));
            });
        }

        [Fact]
        public void LocalIndexDropsMissingFileAndAddsNumberedFileFoundOnDisk()
        {
            // This file is on disk but absent from the index, while 80lgone.pdf is in the index
            // but never written.
            Write("offline/localPdf/81lfound.pdf", "found");
            var index = new Dictionary<int, LocalPDFFileManager.LocalPDFInfo> { [80] = new LocalPDFFileManager.LocalPDFInfo("80lgone.pdf", 4, "x") };

            // The index is passed by ref, so SavesIsValid is expected to report false here and
            // repair the dictionary in place.
            Assert.False(LocalPDFFileManager.SavesIsValid(ref index));
            Assert.False(index.ContainsKey(80));
            Assert.Equal("81lfound.pdf", index[81].fname);
            // 5 is the byte length of "found", so the size is read from the file on disk.
            Assert.Equal(5, index[81].fsize);
            // Load is expected to return the repaired index, so the repair must also have been
            // saved.
            Assert.Equal(index[81].fname, LocalPDFFileManager.Load()[81].fname);
        }

        [Fact]
        public void RemovePdfTakesIdBeforeAmpersandAndDeletesItsFile()
        {
            Write("offline/localPdf/7lbook.pdf", "book");
            var data = new DeviceDataJson();
            data.local[7] = new LocalPDFFileManager.LocalPDFInfo("7lbook.pdf", 4, "h");

            // Only the part before '&' counts as the book id, so "7&x" removes entry 7.
            Assert.True(new LocalPDFFileManager().RemovePDF("7&x", data));
            Assert.Empty(data.local);
            Assert.False(File.Exists(AppFile("offline/localPdf/7lbook.pdf")));
        }

        [Fact]
        public void BookFileNameComesFromIdPassdataOrPurchase()
        {
            var data = new EbookData(null);
            // Book 5 has ebook_type "1". Book 6 has type "0" with a passdata string. Book 7 has
            // type "0" with an empty passdata and a purchase entry.
            data.DeviceData = JsonConvert.DeserializeObject<DeviceDataJson>(
                "{\"ebooks\":{\"5\":{\"ebook_type\":\"1\",\"calc_passdata\":\"5!k!1\"},\"6\":{\"ebook_type\":\"0\",\"calc_passdata\":\"6!k!1\"}," +
                "\"7\":{\"ebook_type\":\"0\",\"calc_passdata\":\"\"}},\"local_settings\":{\"payment\":{\"purchases\":{\"7\":\"7!p!2\"}}}}");

            // Type "1" gives the bare id, type "0" gives calc_passdata, and an empty calc_passdata
            // falls back to the purchase string.
            Assert.Equal("5", data.GetBookFileName("5"));
            Assert.Equal("6!k!1", data.GetBookFileName("6"));
            Assert.Equal("7!p!2", data.GetBookFileName("7"));
        }
    }
}
