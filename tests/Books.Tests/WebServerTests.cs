/*
 * Starts the app's local web server once per class through the Server fixture and talks to it over
 * raw HTTP with TestDevice.Http. The fixture writes a page under offline/servertest, a file
 * outside offline, and an encrypted book under offline/e.files/31, then makes book 31 the current
 * one. The tests cover whole and ranged reads, 404 answers, the OPTIONS answer, a POST cut short,
 * and the decoding of the book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Books.Tests
{
    /// <summary>
    /// The local server, started as the app starts it, on files the test writes.
    /// </summary>
    public class WebServerTests : IClassFixture<WebServerTests.Server>
    {
        public class Server
        {
            /// <summary>
            /// The same name encrypts the stored book and serves as its calc_passdata, so the
            /// server decodes with the key the bytes were encrypted with.
            /// </summary>
            public const string BookFileName = "31!serverkey!120";
            /// <summary>
            /// Random(count) is seeded by the length, so the book holds the same 200000 bytes on
            /// every run.
            /// </summary>
            public readonly byte[] Book = TestDevice.RandomBytes(200000);
            public readonly byte[] Page = Encoding.UTF8.GetBytes("<html><body>page</body></html>");
            public readonly int Port;

            public Server()
            {
                Directory.CreateDirectory(Path.Combine(TestDevice.AppData, "offline/e.files"));
                Directory.CreateDirectory(Path.Combine(TestDevice.AppData, "offline/servertest"));
                File.WriteAllBytes(Path.Combine(TestDevice.AppData, "offline/servertest/page.html"), Page);
                File.WriteAllText(Path.Combine(TestDevice.AppData, "secret.txt"), "secret");
                // The book is stored only in encrypted form, so an exact match in
                // PdfIsDecodedWholeAndForRange shows the server decoded it.
                File.WriteAllBytes(Path.Combine(TestDevice.AppData, "offline/e.files/31"), TestDevice.Encrypt(Book, BookFileName));

                var data = new EbookData(null) { CurrentBookId = "31" };
                data.DeviceData.ebooks["31"] = new Dictionary<string, dynamic> { ["ebook_type"] = "0", ["calc_passdata"] = BookFileName };
                var server = new WebServer(data);
                server.Start();
                // The port is read after Start, which is when the server has bound it.
                Port = server.currentPort;
            }
        }

        readonly Server server;

        public WebServerTests(Server server) { this.server = server; }

        (string Head, byte[] Body) Get(string path, string range = null) =>
            TestDevice.Http(server.Port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (range == null ? "" : "Range: bytes=" + range + "\r\n") + "\r\n");

        [Fact]
        public void BundleFileIsServedWithItsTypeWholeAndAsRange()
        {
            // The query and the fragment are expected to be ignored when the file is looked up.
            var whole = Get("/servertest/page.html?123#top");
            Assert.StartsWith("HTTP/1.1 200 OK", whole.Head);
            Assert.Contains("Content-Type: text/html\r\n", whole.Head);
            Assert.Equal(server.Page, whole.Body);

            // Ranges are inclusive: bytes 6 to 11 are six bytes, the "<body>" that follows the six
            // characters of "<html>".
            var part = Get("/servertest/page.html", "6-11");
            Assert.StartsWith("HTTP/1.1 206 Partial Content", part.Head);
            Assert.Contains("Content-Range: bytes 6-11/" + server.Page.Length, part.Head);
            Assert.Equal("<body>", Encoding.UTF8.GetString(part.Body));

            var rest = Get("/servertest/page.html", "6-");
            // An open range "6-" ends at the last byte, Length - 1.
            Assert.Contains("Content-Range: bytes 6-" + (server.Page.Length - 1) + "/" + server.Page.Length, rest.Head);
            Assert.Equal(server.Page.Skip(6).ToArray(), rest.Body);
        }

        [Fact]
        public void MissingFileAndPathOutsideOfflineAre404()
        {
            Assert.StartsWith("HTTP/1.1 404", Get("/servertest/none.html").Head);
            // secret.txt exists, but a path that climbs out of offline must still give 404.
            Assert.StartsWith("HTTP/1.1 404", Get("/../secret.txt").Head);
        }

        [Fact]
        public void OptionsAllowsRangeRequestsFromTheAppsLocalPagesOnly()
        {
            string head = TestDevice.Http(server.Port, "OPTIONS /servertest/page.html HTTP/1.1\r\nOrigin: https://example.org\r\n\r\n").Head;
            Assert.StartsWith("HTTP/1.1 204", head);
            Assert.Contains("Access-Control-Allow-Headers: Range", head);
            // Whatever Origin the request sends, the answer allows "null", the origin of the app's
            // local pages.
            Assert.Contains("Access-Control-Allow-Origin: null\r\n", head);
        }

        [Fact]
        public void PostEndedBeforeItsBodyIsAnswered()
        {
            using (var client = new TcpClient("127.0.0.1", server.Port))
            using (var stream = client.GetStream())
            {
                // The header promises 100 bytes of body, but only 10 are sent.
                byte[] request = Encoding.ASCII.GetBytes("POST /servertest/x.js HTTP/1.1\r\nContent-Length: 100\r\n\r\n0123456789");
                stream.Write(request, 0, request.Length);
                // Closing the send side lets the server see the stream end instead of waiting for
                // the missing 90 bytes. The 5 s read timeout keeps a silent server from hanging
                // the test.
                client.Client.Shutdown(SocketShutdown.Send);
                stream.ReadTimeout = 5000;
                Assert.StartsWith("HTTP/1.1 200", new StreamReader(stream).ReadLine());
            }
        }

        [Fact]
        public void PdfIsDecodedWholeAndForRange()
        {
            // "/pdf/" serves the current book, 31, decoded.
            var whole = Get("/pdf/");
            Assert.Equal(server.Book, whole.Body);
            Assert.Contains("Access-Control-Allow-Origin: null\r\n", whole.Head);

            // An inclusive range from 70001 to 150000 is 80000 bytes, which matches the Take
            // below.
            var part = Get("/pdf/", "70001-150000");
            Assert.StartsWith("HTTP/1.1 206", part.Head);
            Assert.Equal(server.Book.Skip(70001).Take(80000).ToArray(), part.Body);
        }
    }
}
