using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.RuleManagement.Utility;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    // The download and upload targets, each request handed to FileTransferHandler by the connector.
    [Collection("Core")]
    public class FileTransferTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test works in its own empty temp
        /// directory, which Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly RelayServerConnector _connector = CloudStandIn.CoreTargets();
        /// <summary>
        /// The notification callback can run on the connector's threads, so entries are added under
        /// a lock.
        /// </summary>
        private readonly List<string> _notifications = new List<string>();

        public FileTransferTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            // Core.Instance is shared by every test in the "Core" collection, so registration runs
            // only while no cusid is set yet.
            if (string.IsNullOrEmpty(Core.Instance.Cusid))
            {
                // RegisterCommand stores the provider's cusid.
                CloudStandIn.Register();
            }
            // Each notification is kept as "id content", so a test takes the event id with Split('
            // ')[0].
            Core.Instance.SetNotificationInterface((id, content) =>
            {
                lock (_notifications)
                {
                    _notifications.Add(id + " " + Encoding.UTF8.GetString(content));
                }
                return Task.CompletedTask;
            });
        }

        public void Dispose()
        {
            // The interface is reset so later tests in the collection never write into this
            // instance's list.
            Core.Instance.SetNotificationInterface(null);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Headers come as flat name/value pairs. Content-Length is set from the body, which is
        /// empty when null. The response stream is read fully and disposed, so callers only see
        /// Body.
        /// </summary>
        private async Task<(IOnPremiseTargetResponse Response, byte[] Body)> Send(string url, byte[] body = null, params string[] headers)
        {
            body = body ?? new byte[0];
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = body.Length.ToString() };
            // An odd number of header strings throws IndexOutOfRangeException on headers[i + 1].
            for (int i = 0; i < headers.Length; i += 2)
            {
                // The indexer assigns, so a later pair replaces an earlier one of the same name,
                // ignoring case; FailuresAnswerExpectationFailed relies on this.
                dict[headers[i]] = headers[i + 1];
            }
            var response = await _connector.ProcessAsync(new OnPremiseTargetRequest { Url = url, HttpHeaders = dict, Stream = new MemoryStream(body) });
            var data = new MemoryStream();
            // A response without a stream gives an empty Body.
            response.Stream?.CopyTo(data);
            response.Stream?.Dispose();
            return (response, data.ToArray());
        }

        private string RandomFile(string name, int size)
        {
            var data = new byte[size];
            // Seeding with the size makes the content the same on every run for a given size.
            new Random(size).NextBytes(data);
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Uppercase hex without dashes, 32 characters; the handlers' checksum answers are compared
        /// to it exactly.
        /// </summary>
        private static string Md5(byte[] data) => BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "");

        [Fact]
        public async Task DownloadRoutesServeSizeFileFromRetryOffsetChecksumAndQrcodeFile()
        {
            // 5 * 1024 * 1024 + 7 = 5,242,887 bytes. The size is odd, so it is not a multiple of
            // any power-of-two chunk size.
            string path = RandomFile("a.bin", 5 * 1024 * 1024 + 7);
            byte[] data = File.ReadAllBytes(path);

            // The size route gets the path percent-escaped and the others get it raw; both must
            // resolve to the same file.
            Assert.Equal(data.Length.ToString(), Encoding.UTF8.GetString((await Send("download/size", null, "fromfile", Uri.EscapeDataString(path))).Body));
            // retry 1000 makes the body start at byte 1000: 5,242,887 - 1000 = 5,241,887 bytes.
            var file = await Send("download/file", null, "fromfile", path, "retry", "1000");
            Assert.Equal(HttpStatusCode.OK, file.Response.StatusCode);
            Assert.Equal(data.Skip(1000), file.Body);
            // The checksum is of the whole file, kept from the `file` request or computed.
            Assert.Equal(Md5(data), Encoding.UTF8.GetString((await Send("download/checksum", null, "fromfile", path)).Body));
            Assert.Equal(data, (await Send("download/qrcodefile", null, "downloadfile", path)).Body);
            // A missing file on the QR-code route answers 404 and the QRCode header "failed", not
            // 417.
            var gone = await Send("download/qrcodefile", null, "downloadfile", path + ".gone");
            Assert.Equal(HttpStatusCode.NotFound, gone.Response.StatusCode);
            Assert.Equal("failed", gone.Response.HttpHeaders["QRCode"]);
        }

        // Rules of another account: on the file's grandparent, on its parent, on the file itself; the
        // QR-code routes are checked as the others.
        [Theory]
        [InlineData(null, 0, false, "200")]
        [InlineData("", 0, false, "403 1")]
        [InlineData("", (int)FileManagerRights.Get, true, "200")]
        [InlineData("", (int)FileManagerRights.Get, false, "403 1")]
        [InlineData("sub/b.txt", (int)FileManagerRights.Navigate, false, "403 1")]
        [InlineData("sub", (int)(FileManagerRights.Get | FileManagerRights.Add), false, "upload 200")]
        [InlineData("sub", (int)FileManagerRights.Get, false, "upload 403 2")]
        [InlineData("", 0, false, "qrdownload 403 1")]
        [InlineData("sub", (int)FileManagerRights.Get, false, "qrupload 403 2")]
        public async Task RulesDecideWhatAnotherAccountMayGetAndAdd(string rulePath, int rights, bool applyToSubdirectory, string expected)
        {
            string path = RandomFile("sub/b.txt", 10);
            string cusid = "guest-" + Guid.NewGuid();
            // Without identity headers the request is the owner's own; with them it comes from the
            // guest cusid.
            var who = rulePath == null ? new string[0] : new[] { "selfcusid", cusid, "deviceID", "device" };
            // rulePath null always comes with rights 0, because Path.Combine throws on null.
            // Path.Combine(_dir, "") is _dir itself.
            if (rights != 0)
            {
                RuleManager.Instance.AddOrUpdateFMRuleByCusid(Path.Combine(_dir, rulePath), rights, applyToSubdirectory, cusid);
            }
            try
            {
                // The route comes from the expected text. A leading digit means plain download;
                // otherwise it is the first word. For example, "upload 403 2" gives "upload/file"
                // and "qrdownload 403 1" gives "download/qrcodefile".
                string route = char.IsDigit(expected[0]) ? "download" : expected.Split(' ')[0];
                string url = route == "qrdownload" ? "download/qrcodefile" : route == "qrupload" ? "upload/qrcodefile" : route + "/file";
                // Every route gets every header, so one set serves all rows. Uploads send 3 bytes
                // to match "filesize" 3.
                var result = await Send(url, route.EndsWith("upload") ? new byte[3] : null,
                    who.Concat(new[] { "fromfile", path, "downloadfile", path, "tofolder", Path.Combine(_dir, "sub"), "tempname", "t.tmp", "filesize", "3" }).ToArray());
                string actual = (route == "download" ? "" : route + " ") + ((int)result.Response.StatusCode).ToString();
                // FM-Result is appended only when the response has it, which gives the "403 1"
                // shape.
                if (result.Response.HttpHeaders.TryGetValue("FM-Result", out string fmResult))
                {
                    actual += " " + fmResult;
                }
                Assert.Equal(expected, actual);
            }
            finally
            {
                // The rule is removed in finally so a failed assertion doesn't leave it to decide
                // later tests.
                if (rights != 0)
                {
                    RuleManager.Instance.RemoveFMRuleByCusid(Path.Combine(_dir, rulePath), cusid);
                }
            }
        }

        [Fact]
        public async Task UploadRoutesReportSizeReceiveFilesAndRenameOnClash()
        {
            byte[] data = Encoding.UTF8.GetBytes("upload body");
            string[] to = { "tofolder", Uri.EscapeDataString(_dir), "tempname", "t.tmp" };
            // "upload body" is 11 bytes. While c.txt is absent the retry size is 0; once c.txt of
            // that size exists it is -1.
            Assert.Equal("0", Encoding.UTF8.GetString((await Send("upload/size", null, to.Concat(new[] { "isretry", "true", "clientfilename", "c.txt", "clientfilesize", "11" }).ToArray())).Body));
            File.WriteAllBytes(Path.Combine(_dir, "c.txt"), data);
            Assert.Equal("-1", Encoding.UTF8.GetString((await Send("upload/size", null, to.Concat(new[] { "isretry", "true", "clientfilename", "c.txt", "clientfilesize", "11" }).ToArray())).Body));

            // upload/file answers the MD5 of the bytes it received.
            Assert.Equal(Md5(data), Encoding.UTF8.GetString((await Send("upload/file", data, to)).Body));
            // Without isretry the size route reports the 11 bytes stored under the same tofolder
            // and tempname.
            Assert.Equal("11", Encoding.UTF8.GetString((await Send("upload/size", null, to)).Body));

            // The same file name is uploaded twice, so the second upload has to be renamed.
            for (int i = 0; i < 2; i++)
            {
                // The client names the total size in the retry header; UploadStart comes while no part is kept yet.
                var v2 = await Send("upload/file_v2", data, "tofolder", _dir, "tempname", $"v{i}.tmp", "filename", "d%20e.txt", "checksum", Md5(data), "retry", data.Length.ToString());
                Assert.Equal(Md5(data), Encoding.UTF8.GetString(v2.Body));
            }
            // "d%20e.txt" is stored decoded, and the clash puts " (0)" before the extension.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "d e.txt")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "d e (0).txt")));
            // Each upload raises UploadStart and then UploadCompleted, in that order.
            Assert.Equal(new[] { "UploadStart", "UploadCompleted", "UploadStart", "UploadCompleted" }, _notifications.Select(n => n.Split(' ')[0]));
            // The completion notification names the final, renamed file.
            Assert.EndsWith("d e (0).txt", _notifications[3]);
        }

        [Fact]
        public async Task QrcodeUploadSavesTheMultipartFileUnderItsName()
        {
            // 3 * 1024 * 1024 = 3,145,728 bytes of file content.
            byte[] data = File.ReadAllBytes(RandomFile("src.bin", 3 * 1024 * 1024));
            // The multipart body is built by hand with boundary XyZ and CRLF line ends, closed by
            // "--XyZ--". The filesize header below counts this whole body, not the file alone.
            byte[] body = Encoding.ASCII.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"q.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n")
                .Concat(data).Concat(Encoding.ASCII.GetBytes("\r\n--XyZ--\r\n")).ToArray();
            var result = await Send("upload/qrcodefile", body, "tofolder", _dir, "filesize", body.Length.ToString());
            Assert.Equal("Upload success", Encoding.UTF8.GetString(result.Body));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "q.bin")));

            // A body cut short saves nothing and leaves no temp file behind.
            var cut = await Send("upload/qrcodefile", body.Take(1000).ToArray(), "tofolder", _dir, "filesize", body.Length.ToString());
            Assert.Equal(HttpStatusCode.ExpectationFailed, cut.Response.StatusCode);
            Assert.Equal(new[] { "q.bin", "src.bin" }, Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        // A missing file, a checksum that does not match, a name that cannot be made.
        [Theory]
        [InlineData("download/size", "fromfile", "none.bin")]
        [InlineData("download/checksum", "fromfile", "none.bin")]
        [InlineData("download/file", "fromfile", "none.bin")]
        [InlineData("upload/file_v2", "checksum", "0123")]
        [InlineData("upload/file_v2", "filename", "no%2Fdir.txt")]
        public async Task FailuresAnswerExpectationFailed(string url, string header, string value)
        {
            // All headers are sent so each route finds what it reads. The last pair overrides one
            // default: "fromfile" values are joined to _dir, a wrong checksum replaces the right
            // MD5, and "no%2Fdir.txt" decodes to a name containing a slash.
            var result = await Send(url, new byte[] { 1, 2 }, "fromfile", Path.Combine(_dir, "none.bin"), "tofolder", _dir, "tempname", "t.tmp",
                "filename", "x.txt", "checksum", Md5(new byte[] { 1, 2 }), header, header == "fromfile" ? Path.Combine(_dir, value) : value);
            Assert.Equal(HttpStatusCode.ExpectationFailed, result.Response.StatusCode);
            // No failure may leave the target file behind.
            Assert.False(File.Exists(Path.Combine(_dir, "x.txt")));
        }
    }
}
