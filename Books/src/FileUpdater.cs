/*
 * Keeps the app's local web files in the "offline" data folder in step with a list published on a
 * server, using "update" as a staging folder. Each list file has one tab-separated line per file,
 * giving a relative path and an MD5 hash. Init chooses the list name and the template set, then
 * seeds both folders from the bundled assets. CheckUpdate runs DownloadUpdate, compares the remote
 * list with the installed one, and checks the hashes in "update". It then moves the changed files
 * into "offline" and checks them again. Template files are stored as "_temp" originals, and
 * CopyHtmlFilesFromTemplates rebuilds the live copies from them with the port filled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Books
{
	public class FileUpdater
	{
		private object lckObj = new object();
		public static int workers = 0;

		/// <summary>
		/// Read from the running App; FileAccessRetry uses it, with AppResumeTime, only to time
		/// crash reports.
		/// </summary>
		private DateTime AppStartTime
		{
			get { return ((App)Application.Current).AppStartTime; }
		}

		private DateTime AppResumeTime
		{
			get { return ((App)Application.Current).AppResumeTime; }
		}

		/// <summary>
		/// Takes the text before the first tab of the installed list, which is the first line's
		/// path. Returns null when the list is missing or the tab is absent or at index 0. For
		/// example, "index.html\tabc" gives "index.html", and a first path without ".html" gives
		/// the fixed fallback name.
		/// </summary>
		public string GetIndexFileName()
		{
			if (File.Exists(FileSystem.AppDataDirectory + "/offline/" + clientFilesTxtFile))
                {
				string clientFilesTxt = FileHelper.ReadLocalTextFile("offline/" + clientFilesTxtFile);
				int iTab = clientFilesTxt.IndexOf("\t");
				if (iTab > 0)
				{
					string indexName = clientFilesTxt.Substring(0, iTab);
					if (!indexName.Contains(".html"))
						indexName = "index2_8tkcoJXLzL8H7UtvDBUr.html";
					return indexName;
				}
			}
			return null;

		}
		/// <summary>
		/// One name serves the bundled asset, both folders and the server's "server/" path.
		/// </summary>
		private string clientFilesTxtFile = "clientFiles.txt";
		/// <summary>
		/// The update server's address, a setting that defaults to the live site.
		/// </summary>
		private string SiteUrl
		{
			get { return Preferences.Get("siteUrl", "https://e-brinoto.by/"); }
		}
		/// <summary>
		/// Each of these files is kept as "name_temp" beside the generated "name".
		/// </summary>
		private List<string> templateFiles = new List<string> {
			"viewer.html",
			"scripts/eu_master.js",
			"scripts/offline1.js"
		};

		public void Init()
		{
			// Another package name switches to a second list file and template set, which every
			// later method reads.
			if (AppInfo.PackageName.IndexOf("by.brinoto.reader2") == 0)
			{
				clientFilesTxtFile = "clientFiles1.txt";
				templateFiles = new List<string> {
				"viewer2.html",
				"scripts/eu_master2.js",
				"scripts/offline2.js"
				};
			}
			FileHelper.CreateDirForFile("offline/");
			FileHelper.CreateDirForFile("update/");
			FileHelper.CreateDirForFile("offline/e.files/icons/");
			if (!File.Exists(FileSystem.AppDataDirectory + "/offline/" + clientFilesTxtFile))
			{
				CopyAllFilesFromAssets();
			}
			// This must follow the asset copy, because the index name is read from the installed
			// list that the copy creates.
			templateFiles.Add(GetIndexFileName());
			foreach (string fileName in templateFiles)
			{
                if (!FileHelper.LocalFileExists("offline/" + fileName))
                {
					FileHelper.CopyFileFromAssets("offline/" + fileName, "offline/" + fileName);
				}
                // The "_temp" copy is made only when missing, so a template already installed by
                // an update is not replaced by the live file.
                if (!FileHelper.LocalFileExists("offline/" + fileName + "_temp"))
                {
					FileHelper.CopyLocalFile("offline/" + fileName, "offline/" + fileName + "_temp");
                }
			}
		}

		/// <summary>
		/// The callback gets true only after an update is installed. It gets false when there is no
		/// staged list, nothing changed, or the hashes in "update" fail.
		/// </summary>
		public void CheckUpdate(DownloadedCallback downloadedCallback, NoSpaceCallback noSpaceCallback)
		{
			DependencyService.Get<IMessage>().ShortAlert("Start downloading update");

			DownloadUpdate(needRefresh =>
			{
				if (File.Exists(FileSystem.AppDataDirectory + "/update/" + clientFilesTxtFile))
				{
					List<string> updatedFiles = GetUpdatedFileList();
					if (updatedFiles.Count > 0)
					{
						// The staged files are checked before anything is moved, so an invalid
						// download leaves "offline" untouched.
						if (FileAccessRetry(() => IsMD5Valid("update", updatedFiles), 3))
						{
							DependencyService.Get<IMessage>().ShortAlert("Install Update");
							CopyFilesFromUpdate(updatedFiles);
							// The installed files are checked in "offline", against the list just
							// installed there. A failure triggers the second copy of what is left in
							// "update" and a second check, which falls back to the bundled assets.
							if (!FileAccessRetry(() => IsMD5Valid("offline", updatedFiles), 3))
							{
								Crashes.TrackError(new Exception("Files MD5 are incorrect after Update - Retry CopyFilesFromUpdate"));
								CopyFilesFromUpdate(updatedFiles);
								if (!IsMD5Valid("offline", updatedFiles))
								{
									Crashes.TrackError(new Exception("Files MD5 are incorrect after Update Retry - restore from Assets"));
									CopyAllFilesFromAssets();
								}
							}
							DependencyService.Get<IMessage>().ShortAlert("Update is installed");
							downloadedCallback(true);
						}
						else
						{
							DependencyService.Get<IMessage>().ShortAlert("Update is INVALID");
							downloadedCallback(false);
						}
					}
					else
					{
						DependencyService.Get<IMessage>().ShortAlert("Update installation is not needed");
						downloadedCallback(false);
					}
				}
                else
                {
					downloadedCallback(false);
				}

			}, noSpaceCallback);
		}


		/// <summary>
		/// Fetches the list first, then, in its completion callback, downloads the listed files one
		/// at a time, awaiting each.
		/// </summary>
		public void DownloadUpdate(DownloadedCallback downloadedCallback, NoSpaceCallback noSpaceCallback)
		{
			CancellationToken token = default;

			Request request = new Request();

			request.DownloadFileAsync(SiteUrl + "server/" + clientFilesTxtFile,
				"update/" + clientFilesTxtFile, _ => { }, async isOk =>
				{
					try
					{
						string clientFileRemote = FileHelper.ReadLocalTextFile("update/" + clientFilesTxtFile);
						// Each line is split into [path, md5]. Empty lines are dropped, and so are
						// paths that resolve outside "update".
						List<List<string>> serverFiles = (from t in clientFileRemote.Replace("\r", "").Split('\n')
							select t.Split('\t').ToList()
							into t
							where !string.IsNullOrEmpty(t[0]) && IsInsideFolder("update", t[0])
							select t).ToList();

						Dictionary<string, string> md5ClientIndex = null;
						// If all retries fail, the index stays null and the loop below throws into
						// the catch, which reports no refresh.
						FileAccessRetry(delegate
						{
							md5ClientIndex = FileHelper.GatherLocalFilesMD5(serverFiles.Select(t => t[0]).ToList(), "update");
							return true;
						}, 3);
						int fileCount = 0;
						foreach (List<string> serverFile in serverFiles)
						{
							// "update" keeps files from earlier downloads, so only missing or
							// mismatched ones are fetched. If "a.js" already hashes to the listed
							// value, it is skipped.
							if (!md5ClientIndex.ContainsKey(serverFile[0]) || md5ClientIndex.GetValue(serverFile[0]) != serverFile[1])
							{
								await request.DownloadFileAsync(SiteUrl + serverFile[0],
									"update/" + serverFile[0], _ => { }, isOk2 => { }, error => { },
									noSpaceCallback, token);
								fileCount++;
							}
						}

						DependencyService.Get<IMessage>().ShortAlert("Update is downloaded: " + fileCount + " files");
						downloadedCallback(true);
					}
					catch (Exception e)
					{
						Crashes.TrackError(e);
						downloadedCallback(false);
					}

				}, error => { downloadedCallback(false); }, noSpaceCallback, token);


		}

		/// <summary>
		/// Returns the first result that does not throw; a false result is returned at once, not
		/// retried. Each exception is reported with milliseconds since start and resume, then the
		/// thread sleeps 100 ms. If every attempt throws, or retryCount is 0, it returns false.
		/// </summary>
		public bool FileAccessRetry(Func<bool> a, int retryCount = 3)
		{
			for (int i = 0; i < retryCount; i++)
			{
				try
				{
					return a();
				}
				catch (Exception e)
				{
					Crashes.TrackError(e, new Dictionary<string, string> { { "AppResumeTime", DateTime.Now.Subtract(AppResumeTime).TotalMilliseconds.ToString() }, { "AppStartTime", DateTime.Now.Subtract(AppStartTime).TotalMilliseconds.ToString() } }
					);
				}

				Thread.Sleep(100);
			}

			return false;
		}

		/// <summary>
		/// Reads the list inside the given folder, keeps only the requested paths and compares
		/// their stored hashes with the files on disk.
		/// </summary>
		public bool IsMD5Valid(string folder, List<string> files)
		{
			string clientFileRemote = FileHelper.ReadLocalTextFile(folder + "/" + clientFilesTxtFile);
			List<List<string>> serverFiles = (from t in clientFileRemote.Replace("\r", "").Split('\n')
				select t.Split('\t').ToList()
				into t
				where !string.IsNullOrEmpty(t[0]) && files.Contains(t[0])
				select t).ToList();
			// CopyFilesFromUpdate places templates at "name_temp" in "offline", so they are hashed
			// under that name.
			if (folder == "offline")
			{
				serverFiles.ForEach(t =>
				{
					if (templateFiles.Contains(t[0])) {
						t[0] = t[0] + "_temp";
					}
				});
			}
			Dictionary<string, string> md5ClientIndex = null;
			FileAccessRetry(delegate
			{
				md5ClientIndex = FileHelper.GatherLocalFilesMD5(serverFiles.Select(t => t[0]).ToList(), folder);
				return true;
			}, 3);

			// An empty selection counts as valid, and a file with no computed hash counts as a
			// mismatch.
			return serverFiles.Count == 0 ||
				serverFiles.All(sf => md5ClientIndex.ContainsKey(sf[0]) && md5ClientIndex.GetValue(sf[0]) == sf[1]);
		}

		/// <summary>
		/// A plain text comparison, so a change in line endings alone also counts as different.
		/// </summary>
		public bool IsUpdateNeeded()
		{
			string clientFileRemote = FileHelper.ReadLocalTextFile("update/" + clientFilesTxtFile);
			string clientFileLocal = FileHelper.ReadLocalTextFile("offline/" + clientFilesTxtFile);
			return clientFileRemote != clientFileLocal;
		}

		/// <summary>
		/// Returns the remote paths whose hash is new or differs from the installed list. Paths
		/// removed from the remote list are not reported.
		/// </summary>
		public List<string> GetUpdatedFileList()
		{
			string clientFileRemote = FileHelper.ReadLocalTextFile("update/" + clientFilesTxtFile);
			string clientFileLocal = FileHelper.ReadLocalTextFile("offline/" + clientFilesTxtFile);
			if (clientFileRemote == clientFileLocal)
				return new List<string>();


			List<List<string>> remoteFiles = (from t in clientFileRemote.Replace("\r", "").Split('\n')
				select t.Split('\t').ToList()
				into t
				where !string.IsNullOrEmpty(t[0])
				select t).ToList();



			List<List<string>> localFiles = (from t in clientFileLocal.Replace("\r", "").Split('\n')
				select t.Split('\t').ToList()
				into t
				where !string.IsNullOrEmpty(t[0])
				select t).ToList();

			Dictionary<string, string> localChecksums = new Dictionary<string, string>();
			foreach (List<string> localFile in localFiles)
			{
				// For a path listed twice, the first hash wins.
				if (!localChecksums.ContainsKey(localFile[0]))
				{
					localChecksums.Add(localFile[0], localFile[1]);
				}    
			}

			List<string> result = new List<string>();
			foreach (List<string> t in remoteFiles)
			{
				// Lines without a hash field are ignored.
				if (t.Count > 1)
				{
					bool isOutDated = true;
					if (localChecksums.ContainsKey(t[0]))
					{
						string p = localChecksums[t[0]];
						// Example: local "a.js\t111" against remote "a.js\t222" gives "a.js", and
						// a remote path missing locally is always included.
						isOutDated = p != t[1];
					}
					if (isOutDated)
					{
						result.Add(t[0]);
					}

				}
			}
			return result;
		}

		/// <summary>
		/// The ":1234" in each value is replaced by the real port per call. The last pair then
		/// turns any remaining ":1234" in a file into that port too.
		/// </summary>
		public Dictionary<string, string> replacesForHtml = new Dictionary<string, string>()
			{
				{ "\"locale/locale.properties.txt","\"http://127.0.0.1:1234/locale/locale.properties.txt" },
				{"\"locale2/locale.properties.txt","\"http://127.0.0.1:1234/locale2/locale.properties.txt" },
				{ "<script src=\"scripts/devicedata.js\"></script>","<script src=\"http://127.0.0.1:1234/scripts/devicedata.js\"></script>" },
				{"<link rel=\"icon\" type=\"image/x-icon\" href=\"favicon.ico?594d254e5f79084298137a77defc7f3b\">","<link rel=\"icon\" href=\"data:,\">" },
				{"<link rel=\"icon\" type=\"image/x-icon\" href=\"favicon.ico","<link rel=\"icon\" href=\"data:,\" qdata=\"" },
				{ ":1234",":1234" }
			};
		/// <summary>
		/// Writes version.js with app and device values, then regenerates every live template from
		/// its "_temp" original.
		/// </summary>
		public void CopyHtmlFilesFromTemplates(int port, bool b = false)
		{
			string deviceId = Preferences.Get("deviceId", "");
			IPlatformInfo pi = DependencyService.Get<IPlatformInfo>();

			string indexFileName = GetIndexFileName();
			// Device-supplied names are escaped so that quotes in them cannot end the JavaScript
			// string literal.
			FileHelper.WriteTextFile("offline/scripts/version.js", "var appVer=\"" + VersionTracking.CurrentVersion + "\"; var deviceName = \"" + HttpUtility.JavaScriptStringEncode(DeviceInfo.Manufacturer + " " + DeviceInfo.Model) + "\"; var deviceOS = \"" + Device.RuntimePlatform + "\"; var deviceIndexPage = \"" + templateFiles[0] + "\"; var portNumber=\"" + port + "\"; var deviceId = \"" + deviceId + "\"; var deviceName_Manufacturer=\"" + HttpUtility.JavaScriptStringEncode(DeviceInfo.Manufacturer) + "\"; var deviceName_Model = \"" + HttpUtility.JavaScriptStringEncode(DeviceInfo.Model) + "\"; var deviceName_UserName = \"" + HttpUtility.JavaScriptStringEncode(pi.Name ?? DeviceInfo.Name) + "\";");

			Dictionary<string, string> replaces = replacesForHtml.ToDictionary(k => k.Key, v => v.Value.Replace(":1234", ":" + port));

			foreach (string fileName in templateFiles)
			{
				FileAccessRetry(delegate
				{
					FileHelper.CopyFileWithTextReplace("offline/" + fileName + "_temp", "offline/" + fileName, replaces);
					return true;
				}, 3);
			}
		}

		/// <summary>
		/// Moves only listed paths that resolve inside both folders. Templates go to "name_temp" so
		/// that CopyHtmlFilesFromTemplates can rebuild the live copy.
		/// </summary>
		public void CopyFilesFromUpdate(List<string> files)
		{
			List<List<string>> clientFiles = (from t in FileHelper.ReadLocalTextFile("update/" + clientFilesTxtFile).Replace("\r", "").Split('\n') select t.Split('\t').ToList() into t where !string.IsNullOrEmpty(t[0]) && files.Contains(t[0]) && IsInsideFolder("update", t[0]) && IsInsideFolder("offline", t[0]) select t).ToList();
			foreach (List<string> sf in clientFiles)
			{
				if (templateFiles.Contains(sf[0]))
				{
					if (FileAccessRetry(delegate
					{
						FileHelper.MoveFile("update/" + sf[0], "offline/" + sf[0] + "_temp");
						return true;
					}, 3))
					{
						continue;
					}

				}
				else if (FileAccessRetry(delegate
					{
						FileHelper.MoveFile("update/" + sf[0], "offline/" + sf[0]);
						return true;
					}, 3))
				{
					continue;
				}

				// Reached only when a move fails all its retries. The remaining files and the
				// list file stay in "update", so a later check installs them again.
				return;
			}
			// The list moves only after every file has moved, so the installed list never
			// describes files that were not installed.
			FileAccessRetry(delegate
			{
				FileHelper.MoveFile("update/" + clientFilesTxtFile, "offline/" + clientFilesTxtFile);
				return true;
			}, 3);
		}

		/// <summary>
		/// The trailing separator stops a sibling such as "offline2/x" from matching "offline".
		/// "../x" resolves outside and gives false, as does any path that makes GetFullPath throw.
		/// </summary>
		private static bool IsInsideFolder(string folder, string fileName)
		{
			try
			{
				string baseDir = Path.GetFullPath(Path.Combine(FileSystem.AppDataDirectory, folder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
				return fullPath.StartsWith(baseDir, StringComparison.Ordinal);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void CopyAllFilesFromAssets()
		{
			CopyAllFilesFromAssetsToFolder("offline");
			CopyAllFilesFromAssetsToFolder("update");
		}

		/// <summary>
		/// The list is copied first and then read back from the destination to drive the loop.
		/// Templates get the "_temp" name only outside "update", matching where CopyFilesFromUpdate
		/// later moves them.
		/// </summary>
		public void CopyAllFilesFromAssetsToFolder(string toFolder)
		{
			FileHelper.CopyFileFromAssets("offline/" + clientFilesTxtFile, toFolder + "/" + clientFilesTxtFile);
			foreach (List<string> p in (from t in FileHelper.ReadLocalTextFile(toFolder + "/" + clientFilesTxtFile).Replace("\r", "").Split('\n') select t.Split('\t').ToList() into t where !string.IsNullOrEmpty(t[0]) select t).ToList())
			{
				if (templateFiles.Contains(p[0]) && toFolder != "update")
				{
					FileHelper.CopyFileFromAssets("offline/" + p[0], toFolder + "/" + p[0] + "_temp");
				}
				else
				{
					FileHelper.CopyFileFromAssets("offline/" + p[0], toFolder + "/" + p[0]);
				}
			}
		}
	}
}
