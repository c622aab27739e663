using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Books;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Books.Tests
{
    /// <summary>
    /// The device the tests run on: a new device folder, and every line the app prints kept.
    /// </summary>
    public static class TestDevice
    {
        static readonly List<string> lines = new List<string>();

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("DEVICE_DIR", Path.Combine(Path.GetTempPath(), "books-tests-" + Guid.NewGuid().ToString("N")));
            Console.SetOut(new LineWriter());
        }

        public static string AppData => Xamarin.Essentials.FileSystem.AppDataDirectory;

        public static int Mark
        {
            get { lock (lines) return lines.Count; }
        }

        /// <summary>
        /// The first line printed since mark that starts with prefix and contains every part.
        /// </summary>
        public static string WaitFor(int mark, string prefix, params string[] parts)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (lines)
                {
                    string line = lines.Skip(mark).FirstOrDefault(l => l.StartsWith(prefix) && parts.All(l.Contains));
                    if (line != null)
                        return line;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no line '" + prefix + "' with " + string.Join(", ", parts));
        }

        /// <summary>
        /// Waits, as WaitFor does, until condition holds; the caller asserts what follows.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
        }

        public static int Count(int mark, string prefix)
        {
            lock (lines) return lines.Skip(mark).Count(l => l.StartsWith(prefix));
        }

        /// <summary>
        /// A book's bytes as the shop serves them: encrypted by the app's own cipher.
        /// </summary>
        public static byte[] Encrypt(byte[] plain, string bookFileName)
        {
            byte[] coded = (byte[])plain.Clone();
            new PdfDecoder().vmpcv3(coded, bookFileName, 0);
            return coded;
        }

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// One raw HTTP exchange with the app's local server; the answer's head and all that
        /// follows it until the server closes.
        /// </summary>
        public static (string Head, byte[] Body) Http(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                var answer = new MemoryStream();
                stream.CopyTo(answer);
                byte[] all = answer.ToArray();
                int end = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n") + 4;
                return (Encoding.ASCII.GetString(all, 0, end), all.Skip(end).ToArray());
            }
        }

        class LineWriter : TextWriter
        {
            readonly StringBuilder current = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n')
                    {
                        lines.Add(current.ToString().TrimEnd('\r'));
                        current.Clear();
                    }
                    else
                        current.Append(value);
                }
            }
        }
    }

    /// <summary>
    /// A server on this machine in place of the shop and the update server: the files it holds.
    /// </summary>
    public class FileServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;

        public FileServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                byte[] body;
                lock (Files) Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
                context.Response.StatusCode = body == null ? 404 : 200;
                // The body goes out in 64 KB pieces, 20 ms apart, as over a slow line; a client that
                // hangs up ends it.
                try
                {
                    if (body != null)
                    {
                        context.Response.ContentLength64 = body.Length;
                        for (int i = 0; i < body.Length; i += 65536, Thread.Sleep(20))
                            context.Response.OutputStream.Write(body, i, Math.Min(65536, body.Length - i));
                    }
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
