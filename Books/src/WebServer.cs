/*
 * Serves files from the app's offline folder over HTTP on a loopback port. Start binds the first
 * free port and keeps twenty accept loops running, each handling one connection at a time through
 * a fresh ListenerProcess. A ListenerProcess maps /pdf/ to the current book's file and other paths
 * into the offline folder. It answers GET with the file or a byte range, POST by passing the body
 * to WebApi, and OPTIONS with CORS headers. Book files flow through three threads: a disk reader,
 * a decoder and a network sender.
 */
using Books.Pdf;
using Microsoft.AppCenter.Crashes;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Books
{
	public class WebServer
	{
		private TcpListener listener;
		private EbookData Data;
		/// <summary>
		/// Start tries the ports from portBegin to portEnd inclusive and in order, 829 in all;
		/// currentPort stays -1 until one of them binds.
		/// </summary>
		public static int portBegin = 29170;
		public static int portEnd = 29998;
		public event PortChangedEventHandler PortChangedEvent;
		public int currentPort = -1;
		private string ipString = "127.0.0.1";

		/// <summary>
		/// Holds the accept loops of the latest Start; Stop clears this same list, and an empty
		/// list also tells the monitor task to quit.
		/// </summary>
		private List<Task> taskList = new List<Task>();

		public delegate void PortChangedEventHandler(object sender);

		public WebServer(EbookData data)
		{
			Data = data;
		}

		public void Start()
		{
			for (int port = portBegin; port <= portEnd; port++)
			{
				try
				{
					IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ipString), port);
					listener = new TcpListener(endPoint);
					listener.Start();
					currentPort = port;
				}
				catch (Exception)
				{
					continue;
				}
				break;
			}
			if (currentPort == -1)
				throw new Exception("No free ports awailable");

			taskList = new List<Task>();
			// The monitor keeps this reference rather than the field, so a later Start, which
			// replaces the field, does not change the list it watches.
			List<Task> taskListLocal = taskList;
			for (int i = 0; i < 20; i++)
			{
				// StartNew with an async lambda yields Task<Task>; Unwrap makes the stored task
				// follow the endless loop itself. That task ends only when an exception escapes
				// Listen, for example from accepting on a stopped listener.
				taskListLocal.Add(Task.Factory.StartNew(async () =>
				{
					while (true)
					{
						// A new ListenerProcess is needed for each connection because it keeps
						// request and pipeline state in fields.
						ListenerProcess process = new ListenerProcess(Data);
						await process.Listen(listener);
					}
				}).Unwrap());
			}

			// raise the event once every listening task has ended
			Task.Factory.StartNew(() =>
			{
				do
				{
					Thread.Sleep(100);
					// An empty list means Stop cleared it, so the monitor returns without raising
					// PortChangedEvent.
					if (taskListLocal.Count == 0)
						return;
				} while (!taskListLocal.All(t => t.IsCanceled || t.IsFaulted || t.IsCompleted));

				PortChangedEvent?.Invoke(this);
			}, TaskCreationOptions.LongRunning);
		}

		public void Stop()
		{
			// Clearing first makes the monitor return quietly instead of raising PortChangedEvent
			// when the stopped listener makes the loops fail.
			taskList.Clear();
			listener.Stop();
		}

		class ListenerProcess
		{
			private EbookData Data;
			private string currentFileName = "";
			private string currentFileExtension = "";
			private byte[] dataFromDisk;
			private byte[] dataDecoded;
			private bool isCodedPdf;
			private bool dataFromDiskDone;
			private bool dataDecodedDone;
			private int fromDiskN;
			private int decodedN;
			private int total;
			/// <summary>
			/// Inclusive byte range from the Range header; to == 0 means there was no range, so the
			/// whole file is sent.
			/// </summary>
			private int from = 0, to = 0;
			private int totalSent;
			WebApi webApi = new WebApi();
			/// <summary>
			/// Each handoff is a single slot guarded by a pair of semaphores: the one starting at 0
			/// signals a filled slot and the one starting at 1 a free slot. Reader to decoder uses
			/// the dataFromDisk pair, decoder to sender the dataDecoded pair.
			/// </summary>
			private SemaphoreSlim dataFromDiskSemaphore = new SemaphoreSlim(0);
			private SemaphoreSlim dataFromDiskSemaphore2 = new SemaphoreSlim(1);
			private SemaphoreSlim dataDecodedSemaphore = new SemaphoreSlim(0);
			private SemaphoreSlim dataDecodedSemaphore2 = new SemaphoreSlim(1);
			private SemaphoreSlim dataSentSemaphore = new SemaphoreSlim(0);
			private static bool isWritingPdf;
			private DateTime t0 = DateTime.Now;
			/// <summary>
			/// Read size; ProcessRequest may change it to a multiple of the decoder's chunk size or
			/// to the exact range length.
			/// </summary>
			private int ChunkSize = 65536;

			public ListenerProcess(EbookData data)
			{
				Data = data;
			}

			/// <summary>
			/// Accepts one client, gathers the request bytes and passes the UTF-8 text to
			/// ProcessRequest; the client is disposed when this returns.
			/// </summary>
			public async Task Listen(TcpListener listener)
			{
				using (var client = await listener.AcceptTcpClientAsync())
				{
					var cts = new CancellationTokenSource();
					try
					{
						StringBuilder sb = new StringBuilder();
						byte[] buffer = new byte[ChunkSize];
						byte[] fullBuffer = new byte[0];
						NetworkStream streamIn = client.GetStream();

						int n = 0, dataSize = 0, contentLength = 0;
						do
						{
							n = await streamIn.ReadAsync(buffer, 0, ChunkSize);
							if (n > 0)
							{
								// Only the first chunk is parsed for headers. For a POST, dataSize
								// starts as the body bytes in that chunk: n = 300 with the blank
								// line at index 200 gives 300 - 200 - 4 = 96.
								if (contentLength == 0)
								{
									// If parsing fails, contentLength stays 0 and the request is
									// taken to be the first chunk alone.
									try
									{
										string s = ASCIIEncoding.ASCII.GetString(buffer);
										if (s.IndexOf("POST") == 0)
										{
											string lengthHeader = "content-length:";
											int lengthIndex = s.ToLower().IndexOf(lengthHeader);
											string lengthText = s.Substring(lengthIndex + lengthHeader.Length, s.IndexOf('\r', lengthIndex) - (lengthIndex + lengthHeader.Length));
											contentLength = int.Parse(lengthText);
											dataSize = n - s.IndexOf("\r\n\r\n") - 4;
										}
									}
									catch (Exception)
									{
									}
								}
								else
									dataSize += n;

								// append part to data
								byte[] newBuff = new byte[fullBuffer.Length + n];
								Array.Copy(fullBuffer, 0, newBuff, 0, fullBuffer.Length);
								Array.Copy(buffer, 0, newBuff, fullBuffer.Length, n);
								fullBuffer = newBuff;

								// Without a Content-Length, as for GET, the request is assumed to
								// fit in one read.
								if (contentLength == 0)
									break;
							}
						} while (n > 0 && contentLength > dataSize);

						string request = UTF8Encoding.UTF8.GetString(fullBuffer);

						await ProcessRequest(request, client, cts);
					}
					catch (Exception e)
					{
						Crashes.TrackError(e);
						// Cancelling and over-releasing every semaphore lets reader and decoder
						// threads blocked on Wait run on and see the cancelled token instead of
						// waiting forever.
						cts.Cancel();
						dataFromDiskSemaphore.Release(10);
						dataFromDiskSemaphore2.Release(10);
						dataDecodedSemaphore.Release(10);
						dataDecodedSemaphore2.Release(10);
						dataSentSemaphore.Release(10);
					}
				}
			}

			/// <summary>
			/// Resolves the request target to a path under the app data folder, reads any Range
			/// header, then dispatches on the method; other methods get no reply.
			/// </summary>
			private async Task ProcessRequest(string request, TcpClient client, CancellationTokenSource cancelTokenSource)
			{
				if (request == null || !request.Contains(" "))
				{
					await SendError(client, 500);
					return;
				}

				string[] reqLines = request.Split('\n');
				string httpCmd = reqLines[0].Split(' ')[0];
				string resource = reqLines[0].Split(' ')[1];

				if (resource.Contains('?'))
					resource = resource.Split('?')[0];

				if (resource.Contains('#'))
					resource = resource.Split('#')[0];
				string bookFileName = null;
				// /pdf/ means the open book. A local book's id must parse as an int to find its
				// file name, and both lookups lock Data.DeviceData.
				if (resource == "/pdf/")
				{
					if (Data.CurrentBookId == null)
					{
						await SendError(client, 404);
						return;
					}
					if (Data.CurrentBookIsLocal)
					{
						int bookId;
						if (int.TryParse(Data.CurrentBookId, out bookId))
						{
							lock (Data.DeviceData)
							{
								LocalPDFFileManager.GetPdfNameById(bookId, Data.DeviceData, out bookFileName);
							}
						}
					}
					else
					{
						lock (Data.DeviceData)
						{
							bookFileName = Data.GetBookFileName(Data.CurrentBookId);
						}
					}
					// Local books are read from offline/localPdf; others are read from
					// offline/e.files under the entry name that FileHelper derives.
					if (!string.IsNullOrEmpty(bookFileName))
					{
						if (Data.CurrentBookIsLocal)
						{
							resource = Path.Combine("offline/localPdf", bookFileName);
						}
						else
						{
							resource = "offline/e.files/" + FileHelper.getPDFEntryName(bookFileName);
						}
					}
					else
					{
						await SendError(client, 404);
						return;
					}
				}
				else
				{
					// Other paths are mapped into offline, and IsInsideFolder rejects any path
					// that resolves outside it, such as /../x.
					resource = "offline" + resource;
					if (!IsInsideFolder("offline", resource))
					{
						await SendError(client, 404);
						return;
					}
				}

				currentFileName = resource;
				currentFileExtension = resource.Contains('.') ? resource.Split('.').Last() : "";
				// The header must start its line with exactly "Range". "Range: bytes=100-199"
				// gives from = 100 and to = 199, and Trim drops the '\r' left by splitting on
				// '\n'.
				string rangeString = reqLines.FirstOrDefault(p => p.IndexOf("Range") == 0);
				from = 0;
				to = 0;
				if (!string.IsNullOrEmpty(rangeString))
				{
					from = int.Parse(rangeString.Substring(rangeString.IndexOf('=') + 1, rangeString.IndexOf('-') - rangeString.IndexOf('=') - 1).Trim());
					string toString = rangeString.Substring(rangeString.IndexOf('-') + 1).Trim();
					// An open-ended range ("bytes=N-") runs to the end of the file.
					to = toString.Length > 0 ? int.Parse(toString) : FileHelper.LocalFileExists(resource) ? (int)FileHelper.LocalFileSize(resource) - 1 : 0;
				}
				if (httpCmd == "GET")
				{
					if (FileHelper.LocalFileExists(resource))
					{
						// Without a book file name the file is sent as stored; a book goes through
						// the read, decode and send pipeline.
						if (string.IsNullOrEmpty(bookFileName))
						{
							await SendDataFromDisc(resource, client, cancelTokenSource.Token);
						}
						else
						{
							total = (int)FileHelper.LocalFileSize(resource);
							if (bookFileName != null)
								ChunkSize = PdfDecoder.GetChunkSize(bookFileName) * 40;

							// With a range, one read buffer holds the whole range, so the reader
							// hands over a single chunk.
							if (to > 0)
								ChunkSize = to - from + 1;

							client.NoDelay = false;

							// Reader and decoder start on their own threads and return at once,
							// while SendData drains the decoded chunks at the same time.
							ReadLocalFileToQueue(resource, cancelTokenSource.Token);
							DecodeFileToQueue(bookFileName, cancelTokenSource.Token);
							await SendData(client, cancelTokenSource.Token);
						}
					}
					else
					{
						total = from = to = 0;
						await SendError(client, 404);
					}
				}
				else if (httpCmd == "POST")
				{
					// The body follows the first blank line; WebApi gets the path and the body,
					// and the reply here is an empty 200.
					string reqTail = request.Substring(request.IndexOf("\r\n\r\n") + 4);
					webApi.ProcessRequest(resource, reqTail);
					await SendOK(client, 200);
				}
				else if (httpCmd == "OPTIONS")
				{
					await SendOptions(client);
				}
			}

			/// <summary>
			/// True when relativePath, resolved against the app data folder, lies under baseFolder.
			/// GetFullPath collapses .. segments, and the separator added to the base stops a
			/// sibling such as offlineX from passing the ordinal prefix test.
			/// </summary>
			private static bool IsInsideFolder(string baseFolder, string relativePath)
			{
				string basePath = Path.GetFullPath(Path.Combine(FileSystem.AppDataDirectory, baseFolder))
					.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(Path.Combine(FileSystem.AppDataDirectory, relativePath));
				return fullPath.StartsWith(basePath, StringComparison.Ordinal);
			}

			private async Task SendError(TcpClient client, int code = 404)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("HTTP/1.1 " + code.ToString() + " Not Found\r\n");
				sb.Append("Accept-Ranges: bytes\r\n");
				sb.Append("Access-Control-Allow-Origin: null\r\n");
				sb.Append("Content-Length: 0\r\n");
				sb.Append("Connection: close\r\n");
				sb.Append("\r\n");
				byte[] headerBytes = ASCIIEncoding.ASCII.GetBytes(sb.ToString());
				await client.GetStream().WriteAsync(headerBytes, 0, headerBytes.Length);
			}

			private async Task SendOK(TcpClient client, int code = 200)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("HTTP/1.1 " + code.ToString() + " OK\r\n");
				sb.Append("Accept-Ranges: bytes\r\n");
				sb.Append("Access-Control-Allow-Origin: null\r\n");
				sb.Append("Content-Length: 0\r\n");
				sb.Append("Connection: close\r\n");
				sb.Append("\r\n");
				byte[] headerBytes = ASCIIEncoding.ASCII.GetBytes(sb.ToString());
				await client.GetStream().WriteAsync(headerBytes, 0, headerBytes.Length);
			}

			private async Task SendOptions(TcpClient client)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("HTTP/1.1 204 No Content\r\n");
				sb.Append("Accept-Ranges: bytes\r\n");
				sb.Append("Access-Control-Allow-Origin: null\r\n");
				sb.Append("Access-Control-Allow-Methods: GET, OPTIONS\r\n");
				sb.Append("Access-Control-Allow-Headers: Range\r\n");
				sb.Append("Connection: close\r\n");
				sb.Append("\r\n");
				byte[] headerBytes = ASCIIEncoding.ASCII.GetBytes(sb.ToString());
				await client.GetStream().WriteAsync(headerBytes, 0, headerBytes.Length);
			}

			/// <summary>
			/// Producer: reads from offset from in ChunkSize pieces and copies each into a fresh
			/// array placed in the slot once the decoder has freed it. For a 100-byte range,
			/// ChunkSize is 100, so the first read takes the whole range and the next pass stops on
			/// totalRead &gt;= 100.
			/// </summary>
			public void ReadLocalFileToQueue(string fname, CancellationToken cancelToken)
			{
				Task.Factory.StartNew(() =>
				{
					using (FileStream fs = File.OpenRead(FileSystem.AppDataDirectory + "/" + fname))
					{
						try
						{
							fs.Seek(from, SeekOrigin.Begin);
							int n = 0, totalRead = 0;
							byte[] buff = new byte[ChunkSize];
							while ((n = fs.Read(buff, 0, buff.Length)) > 0)
							{
								if (to > 0)
								{
									if (totalRead >= to - from + 1)
										break;
								}
								var bb = new byte[n];
								Array.Copy(buff, bb, n);
								dataFromDiskSemaphore2.Wait();
								dataFromDisk = bb;
								fromDiskN++;
								totalRead += n;
								dataFromDiskSemaphore.Release(1);

								if (cancelToken.IsCancellationRequested)
									break;
							}
							// The extra Release after done wakes a decoder that is waiting for a
							// chunk that will not come.
							dataFromDiskDone = true;
							dataFromDiskSemaphore.Release(1);
						}
						catch (Exception e)
						{
							Crashes.TrackError(e);
							// On failure the slot is cleared and done is still signalled, so the
							// decoder does not wait forever.
							dataFromDisk = null;
							dataFromDiskDone = true;
							dataFromDiskSemaphore.Release(1);
						}
					}
				}, TaskCreationOptions.LongRunning);
			}

			/// <summary>
			/// Takes chunks from the disk slot and puts them into the decoded slot, running until
			/// the reader is done and every chunk it read has been passed on.
			/// </summary>
			public void DecodeFileToQueue(string pdfEntryName, CancellationToken cancelToken)
			{
				Task.Factory.StartNew(() =>
				{
					try
					{
						PdfDecoder decoder = new PdfDecoder();
						// Only names containing '!' after the first character are decoded; other
						// chunks pass through unchanged.
						bool isPdfCoded = ((pdfEntryName.IndexOf('!') > 0) && !string.IsNullOrEmpty(pdfEntryName));
						while (!dataFromDiskDone || fromDiskN > decodedN)
						{
							dataFromDiskSemaphore.Wait();
							// Woken by the reader's end with no new chunk.
							if (fromDiskN == decodedN)
								break;
							byte[] buff = dataFromDisk;
							// Frees the disk slot as soon as the reference is taken, so the reader
							// can fetch the next chunk while this one is decoded.
							dataFromDiskSemaphore2.Release(1);

							if (isPdfCoded)
							{
								// The offset is the chunk's position in the file: with from = 0
								// and ChunkSize 4000, the third chunk (decodedN = 2) starts at
								// 8000. The same array is handed on, so decoding reaches the
								// sender only by changing buff in place.
								decoder.vmpcv3(buff, pdfEntryName, from + decodedN * ChunkSize);
							}

							dataDecodedSemaphore2.Wait();
							dataDecoded = buff;
							decodedN++;
							dataDecodedSemaphore.Release(1);

							if (cancelToken.IsCancellationRequested)
								break;
						}
						dataDecodedDone = true;
						dataDecodedSemaphore.Release(1);
					}
					catch (Exception e)
					{
						Crashes.TrackError(e);
						dataDecoded = null;
						dataDecodedDone = true;
						dataDecodedSemaphore.Release(1);
					}
				}, TaskCreationOptions.LongRunning);
			}

			/// <summary>
			/// Writes the status line and headers, then sends decoded chunks as they arrive until
			/// len bytes have gone out.
			/// </summary>
			private async Task SendData(TcpClient client, CancellationToken cancelToken)
			{
				StringBuilder sb = new StringBuilder();
				if (to != 0)
				{
					sb.Append("HTTP/1.1 206 Partial Content\r\n");
					// Example: from = 100, to = 199 and total = 1000 give "bytes 100-199/1000" and
					// a Content-Length of 100.
					sb.Append(string.Format("Content-Range: bytes {0}-{1}/{2}\r\n", from, to, total));
				}
				else
					sb.Append("HTTP/1.1 200 OK\r\n");

				sb.Append("Access-Control-Expose-Headers: Accept-Ranges, Content-Length, Content-Range\r\n");
				sb.Append("Accept-Ranges: bytes\r\n");
				sb.Append("Cache-Control: max-age=0, public\r\n");
				sb.Append("Access-Control-Allow-Origin: null\r\n");
				sb.Append("Connection: close\r\n");
				switch (currentFileExtension.ToLower())
				{
					case "css":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/css"));
						break;
					case "html":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/html"));
						break;
					case "txt":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/plain"));
						break;
					case "svg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/svg+xml"));
						break;
					case "ico":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/vnd.microsoft.icon"));
						break;
					case "jpg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/jpeg"));
						break;
					case "jpeg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/jpeg"));
						break;
					case "png":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/png"));
						break;
					case "js":
						sb.Append(string.Format("Content-Type: {0}\r\n", "application/javascript"));
						break;
					default:
						break;
				}
				int len = to == 0 ? total : to - from + 1;
				sb.Append(string.Format("Content-Length: {0}\r\n", len));
				sb.Append("\r\n");
				byte[] headerBytes = ASCIIEncoding.ASCII.GetBytes(sb.ToString());
				NetworkStream stream = client.GetStream();
				await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
				await stream.FlushAsync();
				FileStream fs1 = null;
				if (isCodedPdf && to == 0)
				{
					isWritingPdf = true;
					fs1 = File.OpenWrite(FileSystem.AppDataDirectory + "/" + currentFileName + "_dec");
				}
				while (totalSent < len)
				{
					// wait for data to send
					await dataDecodedSemaphore.WaitAsync();
					byte[] buff = dataDecoded;
					// Releasing the decoded slot right after taking the chunk lets the decoder
					// fill it while this chunk is written.
					dataDecodedSemaphore2.Release(1);

					totalSent += buff.Length;
					await stream.WriteAsync(buff, 0, buff.Length);
					await stream.FlushAsync();
					if (isCodedPdf && to == 0)
						await fs1.WriteAsync(buff, 0, buff.Length);

					if (cancelToken.IsCancellationRequested)
						break;

				}
				if (isCodedPdf && to == 0)
				{
					fs1.Close();
					isWritingPdf = false;
				}
			}

			/// <summary>
			/// Sends a file as stored, without the pipeline, blocking on each write for at most
			/// five seconds.
			/// </summary>
			private async Task SendDataFromDisc(string fname, TcpClient client, CancellationToken cancelToken)
			{
				total = (int)FileHelper.LocalFileSize(fname);
				StringBuilder sb = new StringBuilder();
				if (to != 0)
				{
					sb.Append("HTTP/1.1 206 Partial Content\r\n");
					sb.Append(string.Format("Content-Range: bytes {0}-{1}/{2}\r\n", from, to, total));
				}
				else
					sb.Append("HTTP/1.1 200 OK\r\n");

				sb.Append("Access-Control-Expose-Headers: Accept-Ranges, Content-Length, Content-Range\r\n");
				sb.Append("Accept-Ranges: bytes\r\n");
				sb.Append("Cache-Control: max-age=0, public\r\n");
				sb.Append("Access-Control-Allow-Origin: null\r\n");
				sb.Append("Connection: close\r\n");

				switch (currentFileExtension.ToLower())
				{
					case "css":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/css"));
						break;
					case "html":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/html"));
						break;
					case "txt":
						sb.Append(string.Format("Content-Type: {0}\r\n", "text/plain"));
						break;
					case "svg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/svg+xml"));
						break;
					case "ico":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/vnd.microsoft.icon"));
						break;
					case "jpg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/jpeg"));
						break;
					case "jpeg":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/jpeg"));
						break;
					case "png":
						sb.Append(string.Format("Content-Type: {0}\r\n", "image/png"));
						break;
					case "js":
						sb.Append(string.Format("Content-Type: {0}\r\n", "application/javascript"));
						break;
					default:
						break;
				}
				var len = to == 0 ? total : (to - from + 1);
				sb.Append(string.Format("Content-Length: {0}\r\n", len));
				sb.Append("\r\n");
				byte[] headerBytes = ASCIIEncoding.ASCII.GetBytes(sb.ToString());
				using (NetworkStream stream = client.GetStream())
				{
					stream.WriteTimeout = 5000;
					int attemptsLeft = 3;
					while (attemptsLeft > 0)
					{
						try
						{
							var asyncWrite = stream.WriteAsync(headerBytes, 0, headerBytes.Length);
							// Blocks the thread until the write ends or five seconds pass; an
							// unfinished write counts as a timeout and uses up one of the three
							// attempts.
							Task.WaitAny(new Task[] { asyncWrite, Task.Delay(5000) });
							if (!asyncWrite.IsCompleted)
							{
								throw new TimeoutException("stream.WriteAsync timeout");
							}
							// Once the header is out, a failure is not retried: the header would go twice.
							attemptsLeft = 0;
							using (FileStream fs = File.OpenRead(FileSystem.AppDataDirectory + "/" + fname))
							{
								fs.Seek(from, SeekOrigin.Begin);
								int n = 0, totalRead = 0;
								byte[] buff = new byte[ChunkSize];
								while ((n = fs.Read(buff, 0, buff.Length)) > 0)
								{
									if (to > 0)
									{
										if (totalRead >= to - from + 1)
											break;
									}
									// With a range, no write goes past its end: from = 0, to =
									// 99999 and ChunkSize 65536 send 65536 bytes, then min(65536,
									// 34464) = 34464.
									asyncWrite = stream.WriteAsync(buff, 0, to > 0 ? Math.Min(n, to - from + 1 - totalRead) : n);
									Task.WaitAny(new Task[] { asyncWrite, Task.Delay(5000) });
									if (!asyncWrite.IsCompleted)
									{
										throw new TimeoutException("stream.WriteAsync timeout");
									}
									asyncWrite = stream.FlushAsync();
									attemptsLeft = 0;
									if (cancelToken.IsCancellationRequested)
										break;
									totalRead += n;
									if (cancelToken.IsCancellationRequested)
										break;
								}
							}
							attemptsLeft = 0;
						}
						catch (Exception)
						{
							attemptsLeft--;
						}
					}
				}
			}
		}
	}
}
