using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Books
{
    /// <summary>
    /// File access for the app. Every path is relative to FileSystem.AppDataDirectory.
    /// </summary>
    public static class FileHelper
    {
        static string FullPath(string path) => Path.Combine(FileSystem.AppDataDirectory, path);

        /// <summary>
        /// The file's text, or "" when the file is missing.
        /// </summary>
        public static string ReadLocalTextFile(string path)
        {
            return LocalFileExists(path) ? File.ReadAllText(FullPath(path)) : "";
        }

        public static void WriteTextFile(string path, string text)
        {
            CreateDirForFile(path);
            File.WriteAllText(FullPath(path), text);
        }

        /// <summary>
        /// Creates the folder that holds path; for "offline/" that is the folder "offline".
        /// </summary>
        public static void CreateDirForFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FullPath(path)));
        }

        public static bool LocalFileExists(string path) => File.Exists(FullPath(path));

        public static long LocalFileSize(string path) => new FileInfo(FullPath(path)).Length;

        public static void CopyLocalFile(string from, string to)
        {
            CreateDirForFile(to);
            File.Copy(FullPath(from), FullPath(to), true);
        }

        public static void MoveFile(string from, string to)
        {
            CreateDirForFile(to);
            File.Move(FullPath(from), FullPath(to), true);
        }

        public static void DeleteFile(string path)
        {
            if (LocalFileExists(path))
                File.Delete(FullPath(path));
        }

        /// <summary>
        /// Copies the packaged asset to path; a missing asset throws.
        /// </summary>
        public static void CopyFileFromAssets(string assetPath, string path)
        {
            CreateDirForFile(path);
            using (Stream asset = FileSystem.OpenAppPackageFileAsync(assetPath).Result)
            using (FileStream file = File.Create(FullPath(path)))
            {
                asset.CopyTo(file);
            }
        }

        /// <summary>
        /// Maps each listed path to the lowercase hex MD5 of folder/path. Missing files are left out.
        /// </summary>
        public static Dictionary<string, string> GatherLocalFilesMD5(List<string> files, string folder)
        {
            var result = new Dictionary<string, string>();
            foreach (string file in files)
            {
                string path = folder + "/" + file;
                if (LocalFileExists(path))
                {
                    using (FileStream stream = File.OpenRead(FullPath(path)))
                    {
                        result[file] = System.Convert.ToHexStringLower(MD5.HashData(stream));
                    }
                }
            }
            return result;
        }

        public static void CopyFileWithTextReplace(string from, string to, Dictionary<string, string> replaces)
        {
            string text = File.ReadAllText(FullPath(from));
            foreach (var replace in replaces)
            {
                text = text.Replace(replace.Key, replace.Value);
            }
            WriteTextFile(to, text);
        }

        /// <summary>
        /// Replaces every match of the regular expression pattern in the file.
        /// </summary>
        public static void ReplaceInFile(string path, string pattern, string replacement)
        {
            WriteTextFile(path, Regex.Replace(File.ReadAllText(FullPath(path)), pattern, replacement));
        }

        /// <summary>
        /// The book's file name in e.files/: the part before the first '!'. The rest, "id!key!size",
        /// is what PdfDecoder reads.
        /// </summary>
        public static string getPDFEntryName(string bookFileName)
        {
            int separator = bookFileName.IndexOf('!');
            return separator < 0 ? bookFileName : bookFileName.Substring(0, separator);
        }

        public static double GetFreeSpace()
        {
            return DependencyService.Get<IStorageInterface>().GetFreeSpace();
        }
    }
}
