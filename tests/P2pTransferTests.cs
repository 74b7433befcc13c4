using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.InProcService;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Signaling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    // The test is the peer: it opens a channel through the Signaling target, registers a task through the
    // FileManager target, connects to the answered endpoint and speaks UdtTransferClient's wire format.
    [Collection("Core")]
    public class P2pTransferTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _cusid = "p2p-" + Guid.NewGuid();
        private readonly string _channelId = Guid.NewGuid().ToString();
        /// <summary>
        /// The token is 32 hex characters ("N" format), sent ahead of the task ID when a worker
        /// connects.
        /// </summary>
        private readonly string _token = Guid.NewGuid().ToString("N");
        private readonly string _secret = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The 16-byte blob is the key for the data frames and for the ACK the provider sends back.
        /// </summary>
        private readonly byte[] _blob = Guid.NewGuid().ToByteArray();
        private readonly IPEndPoint _endPoint;

        public P2pTransferTests()
        {
            // Core's construction points the configuration (where rules are kept) at its file.
            Assert.NotNull(BRIVERIA.Galteno.Core.Instance);
            Directory.CreateDirectory(_dir);
            // The open answer names the address and port that workers connect to for this channel.
            var (status, body) = Signal(new { cmd = "open", channelId = _channelId, token = _token, secretKey = _secret });
            Assert.Equal(HttpStatusCode.OK, status);
            var json = JObject.Parse(body);
            _endPoint = new IPEndPoint(IPAddress.Parse((string)json["address"]), (int)json["port"]);
        }

        public void Dispose()
        {
            Signal(new { cmd = "close", channelId = _channelId });
            RuleManager.Instance.RemoveFMRuleByCusid(_dir, _cusid);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void P2pDownloadSendsTheFileFromTheOffsetInFrames()
        {
            Allow(FileManagerRights.Get);
            var content = RandomBytes(100000);
            var path = Path.Combine(_dir, "a.bin");
            File.WriteAllBytes(path, content);
            var taskId = Guid.NewGuid().ToString();

            // Offset 1000 skips the file's head, but Size still reports the whole file: 100,000.
            var resp = (P2pDownloadResponse)Rpc(new P2pDownloadRequest { ChannelId = _channelId, TaskId = taskId, Blob = _blob, ItemPath = path, Offset = 1000 });
            Assert.Equal((int)FileManagerResult.Success, resp.Result);
            Assert.Equal(content.Length, resp.Size);

            using (var worker = Connect(_token, taskId))
            {
                Assert.Equal(taskId, ReceiveAck(worker));
                var received = new MemoryStream();
                var mStream = new MemoryStream();
                var buffer = new byte[32 * 1024];
                // state and next are passed by ref so a frame split across receives resumes on the
                // next call; they keep these starting values.
                int state = 0, next = 4;
                // The loop runs until 100,000 - 1000 = 99,000 bytes have arrived.
                while (received.Length < resp.Size - 1000)
                {
                    // Raw bytes build up in mStream, and UnwrapDataFromStream returns null until a
                    // whole frame is there.
                    mStream.Write(buffer, 0, worker.Receive(buffer, 0, buffer.Length));
                    var data = P2pDataFrame.UnwrapDataFromStream(mStream, _blob, ref state, ref next);
                    received.Write(data ?? new byte[0], 0, data?.Length ?? 0);
                }
                Assert.Equal(content.Skip(1000).ToArray(), received.ToArray());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void P2pUploadV2ReceivesFramesChecksAndRenames(bool rightChecksum)
        {
            Allow(FileManagerRights.Add);
            // 70,000 bytes go out as frames of 32,768, 32,768 and 4,464 bytes.
            var content = RandomBytes(70000);
            // b.txt already exists, so a completed upload must take the name "b (0).txt".
            File.WriteAllText(Path.Combine(_dir, "b.txt"), "taken");
            var tempPath = Path.Combine(_dir, "b.tmp");
            var checksum = Md5Hex(content);
            var taskId = Guid.NewGuid().ToString();

            var result = (int)Rpc(new P2pUploadV2Request
            {
                ChannelId = _channelId, TaskId = taskId, Blob = _blob, Size = content.Length, TempFilePath = tempPath,
                FileName = "b.txt", Checksum = rightChecksum ? checksum : "0123",
            });
            Assert.Equal((int)FileManagerResult.Success, result);

            using (var worker = Connect(_token, taskId))
            {
                Assert.Equal(taskId, ReceiveAck(worker));
                for (int offset = 0; offset < content.Length; offset += 32 * 1024)
                {
                    // The length argument caps each frame at min(32,768, remaining), although the
                    // rest of the array is passed.
                    worker.Send(P2pDataFrame.WrapData(_blob, content.Skip(offset).ToArray(), Math.Min(32 * 1024, content.Length - offset)));
                }
                var mStream = new MemoryStream();
                var buffer = new byte[256];
                int state = 0, next = 4;
                byte[] text = null;
                // The provider answers with one framed text: the MD5 or "ChecksumMismatch".
                while (text == null)
                {
                    mStream.Write(buffer, 0, worker.Receive(buffer, 0, buffer.Length));
                    text = P2pDataFrame.UnwrapDataFromStream(mStream, _blob, ref state, ref next);
                }
                Assert.Equal(rightChecksum ? checksum : "ChecksumMismatch", Encoding.UTF8.GetString(text));
            }
            // A right checksum renames the temp file, with " (0)" as the name is taken; a wrong one leaves it.
            Assert.Equal(content, File.ReadAllBytes(rightChecksum ? Path.Combine(_dir, "b (0).txt") : tempPath));
            // The temp file stays only when the checksum does not match.
            Assert.Equal(!rightChecksum, File.Exists(tempPath));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerificationWithAWrongTokenOrAnUnknownTaskIsRefused(bool wrongToken)
        {
            Allow(FileManagerRights.Get);
            var path = Path.Combine(_dir, "c.bin");
            File.WriteAllBytes(path, RandomBytes(10));
            var taskId = Guid.NewGuid().ToString();
            var resp = (P2pDownloadResponse)Rpc(new P2pDownloadRequest { ChannelId = _channelId, TaskId = taskId, Blob = _blob, ItemPath = path });
            Assert.Equal((int)FileManagerResult.Success, resp.Result);

            // One case sends a fresh token with the real task; the other sends the real token with
            // an unknown task ID.
            using (var worker = Connect(wrongToken ? Guid.NewGuid().ToString("N") : _token, wrongToken ? taskId : Guid.NewGuid().ToString()))
            {
                // The provider closes the connection without an ACK.
                Assert.ThrowsAny<SocketException>(() => ReceiveAck(worker));
            }
        }

        [Fact]
        public void AClosedChannelTakesNoConnectionAndNoTask()
        {
            Allow(FileManagerRights.Get);
            var path = Path.Combine(_dir, "d.bin");
            File.WriteAllBytes(path, RandomBytes(10));
            var request = new P2pDownloadRequest { ChannelId = _channelId, TaskId = Guid.NewGuid().ToString(), Blob = _blob, ItemPath = path };
            Assert.Equal((int)FileManagerResult.Success, ((P2pDownloadResponse)Rpc(request)).Result);

            Assert.Equal(HttpStatusCode.OK, Signal(new { cmd = "close", channelId = _channelId }).Item1);
            // A second close answers 404 because the channel is already gone.
            Assert.Equal(HttpStatusCode.NotFound, Signal(new { cmd = "close", channelId = _channelId }).Item1);

            Assert.ThrowsAny<SocketException>(() => Connect(_token, request.TaskId));
            request.TaskId = Guid.NewGuid().ToString();
            // A new task on the closed channel answers SystemError.
            Assert.Equal((int)FileManagerResult.SystemError, ((P2pDownloadResponse)Rpc(request)).Result);
        }

        // No rule at all: PermissionDenied; a rule without the right: AccessDenied for a download,
        // PermissionDenied for an upload, as UdtTransferClient reads them.
        [Theory]
        [InlineData(FileManagerRights.None, false, FileManagerResult.PermissionDenied)]
        [InlineData(FileManagerRights.Navigate, false, FileManagerResult.AccessDenied)]
        [InlineData(FileManagerRights.Navigate, true, FileManagerResult.PermissionDenied)]
        public void RequestsWithoutTheRightAreRefused(FileManagerRights rights, bool upload, FileManagerResult expected)
        {
            // None adds no rule, so the cusid has no rule at all.
            if (rights != FileManagerRights.None)
            {
                Allow(rights);
            }
            var path = Path.Combine(_dir, "e.bin");
            File.WriteAllBytes(path, RandomBytes(10));
            var taskId = Guid.NewGuid().ToString();
            var result = upload
                ? (int)Rpc(new P2pUploadV2Request { ChannelId = _channelId, TaskId = taskId, Blob = _blob, Size = 1, TempFilePath = path + ".tmp", FileName = "f", Checksum = "0" })
                : ((P2pDownloadResponse)Rpc(new P2pDownloadRequest { ChannelId = _channelId, TaskId = taskId, Blob = _blob, ItemPath = path })).Result;
            Assert.Equal((int)expected, result);
            // A refused request registers no task.
            Assert.Null(P2pTransferTaskManager.Instance.GetTask(taskId));
        }

        private void Allow(FileManagerRights rights)
        {
            // The rule sits on _dir and applies to subdirectories.
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(_dir, (int)rights, true, _cusid);
        }

        private object Rpc<T>(T content)
        {
            var response = new OnPremiseTargetResponse();
            // The request is packed with this test's cusid, so the rule added by Allow is the one
            // checked.
            var request = new OnPremiseTargetRequest { Url = "FileManager", Stream = new MemoryStream(RpcRequest.Pack(content, _cusid, "device")) };
            new FileManagerHandler().ProcessRequest(request, response, CancellationToken.None, null).Wait();
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray()).Content;
        }

        private static (HttpStatusCode, string) Signal(object body)
        {
            var response = new OnPremiseTargetResponse();
            var request = new OnPremiseTargetRequest
            {
                Url = "Signaling",
                HttpHeaders = new Dictionary<string, string>(),
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body))),
            };
            new SignalingProcHandler().ProcessRequest(request, response, CancellationToken.None, null).Wait();
            return (response.StatusCode, new StreamReader(response.Stream).ReadToEnd());
        }

        // Connects and sends the token and task ID encrypted with the channel's secret key.
        private Udt.Socket Connect(string token, string taskId)
        {
            var worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
            worker.Connect(_endPoint);
            // The token is followed by the task ID with no separator: 32 + 36 = 68 bytes before
            // encryption.
            var data = Encoding.UTF8.GetBytes(token + taskId);
            // The channel's secret key encrypts this message; the ACK comes back under the blob.
            worker.Send(P2pTransSecurityHelper.Encrypt(Encoding.UTF8.GetBytes(_secret), data, data.Length));
            return worker;
        }

        private string ReceiveAck(Udt.Socket worker)
        {
            // The whole encrypted ACK is expected in one Receive of at most 48 bytes.
            var buffer = new byte[48];
            int count = worker.Receive(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(P2pTransSecurityHelper.Decrypt(_blob, buffer, count));
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        private static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
            }
        }
    }
}
