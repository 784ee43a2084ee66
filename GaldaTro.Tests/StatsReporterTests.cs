using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using GaldaTro.Common;
using Xunit;

namespace GaldaTro.Tests
{
    public class StatsReporterTests
    {
        /// <summary>
        /// Reads one zip entry as text; a name that isn't in the zip throws, because GetEntry
        /// returns null.
        /// </summary>
        private static string Entry(ZipArchive zip, string name)
        {
            using var reader = new StreamReader(zip.GetEntry(name).Open());
            return reader.ReadToEnd();
        }

        [Fact]
        public void BugReportZipsTheCollectedTextsAndUploadsThemAsMultipart()
        {
            // These fields are static, so every one is set to keep the result independent of
            // earlier tests.
            StatsReporter.RouteInfo = "route table";
            StatsReporter.TracertInfo = "trace";
            StatsReporter.IpconfigInfo = "ipconfig";
            StatsReporter.NetstatInfo = "netstat";
            StatsReporter.ArpInfo = "arp";
            File.WriteAllText(Config.LogPath + "galdatro_core.log", "application log");

            var zipFile = StatsReporter.PrepareBugsFile("[I] Dialing...");
            try
            {
                using (var zip = ZipFile.OpenRead(zipFile))
                {
                    // The order of the entries is checked too, not only their names.
                    Assert.Equal(new[] { "RouteInfo.txt", "Connection.log", "TracertInfo.txt", "IpconfigInfo.txt", "NetstatInfo.txt", "ArpInfo.txt", "AppLog.txt" },
                        zip.Entries.Select(e => e.FullName));
                    Assert.Equal("route table", Entry(zip, "RouteInfo.txt"));
                    Assert.Equal("[I] Dialing...", Entry(zip, "Connection.log"));
                    Assert.Equal("application log", Entry(zip, "AppLog.txt"));
                }
                // Each report carries only the application log written since the last one.
                Assert.Equal("", File.ReadAllText(Config.LogPath + "galdatro_core.log"));

                using var bugs = new LocalHttpServer();
                // Sent straight to the server's Url, with no proxy set for this request.
                StatsReporter.HttpUploadFile(bugs.Url + "bugs/", zipFile, "logfile", "application/octet-stream",
                    new NameValueCollection { { "uuid", "ABC" }, { "ts", "1700000000.5" } });

                var (head, body) = Assert.Single(bugs.Requests);
                Assert.StartsWith("POST /bugs/ ", head);
                // The boundary is taken from the Content-Type header the uploader sent.
                var boundary = head.Split("boundary=")[1].Split("\r\n")[0];
                // Latin-1 maps each byte to one char, so the zip's binary bytes compare one-to-one
                // below.
                var text = Encoding.Latin1.GetString(body);
                Assert.StartsWith("--" + boundary + "\r\nContent-Disposition: form-data; name=\"uuid\"\r\n\r\nABC\r\n--" + boundary +
                    "\r\nContent-Disposition: form-data; name=\"ts\"\r\n\r\n1700000000.5\r\n--" + boundary +
                    "\r\nContent-Disposition: form-data; name=\"logfile\"; filename=\"" + zipFile + "\"\r\nContent-Type: application/octet-stream\r\n\r\n", text);
                Assert.EndsWith(Encoding.Latin1.GetString(File.ReadAllBytes(zipFile)) + "\r\n--" + boundary + "--\r\n", text);
            }
            finally
            {
                // The zip is written to disk, so it is removed even when an assertion fails.
                File.Delete(zipFile);
            }
        }

        [Fact]
        public void QueuedErrorsThatCannotBeSentAreLoggedAndTheSenderGoesOn()
        {
            // The failures are checked through the log file, so the logger must be running.
            Logger.InitLogger();
            var log = Config.LogPath + "galdatro_core.log";
            File.WriteAllText(log, "");
            // The server is disposed at once, so its port is closed and every send to BugsUrl
            // fails.
            using (var closed = new LocalHttpServer())
                Config.BugsUrl = closed.Url + "bugs/";

            StatsReporter.QueueReportError(new System.Exception("first"));
            StatsReporter.QueueReportError(new System.Exception("second"));
            StatsReporter.StartReporter();

            // Split gives one more piece than there are matches, so 3 pieces means both errors
            // were logged.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(log).Split("Error report not sent").Length == 3, 10000));
        }
    }
}
