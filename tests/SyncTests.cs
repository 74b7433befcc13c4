using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Sync.Core;
using BRIVERIA.Galteno.Sync.Rpc.Message;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    [Collection("Core")]
    public class SyncTests : IDisposable
    {
        // A client account the provider gave every right on the test folder.
        private readonly string _cusid = "sync-test-client";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, rule and roots.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly RelayServerConnector _connector = CloudStandIn.CoreTargets();

        public SyncTests()
        {
            Directory.CreateDirectory(_dir);
            // The rule must exist before any RPC, or requests from _cusid are refused; Dispose
            // removes it.
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(_dir, 15, true, _cusid);
        }

        public void Dispose()
        {
            // ToList copies the matches before removal so SyncRoots isn't changed while being
            // enumerated. StartsWith also catches roots moved to subfolders such as "other".
            foreach (var root in SyncEngine.Instance.SyncRoots.Where(r => r.Value.LocalPath.StartsWith(_dir)).ToList())
            {
                SyncEngine.Instance.RemoveRoot(root.Key);
            }
            RuleManager.Instance.RemoveFMRuleByCusid(_dir, _cusid);
            Directory.Delete(_dir, true);
        }

        private TResp Rpc<TReq, TResp>(TReq content, string cusid = null)
        {
            var request = new OnPremiseTargetRequest { Url = "FileManager", Stream = new MemoryStream(RpcRequest.Pack(content, cusid ?? _cusid, "device")) };
            var response = _connector.ProcessAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Expects the connector's answer to be a MemoryStream holding a packed RpcResponse.
            return (TResp)RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray()).Content;
        }

        private (HttpStatusCode Status, string Body) Relay(string url, Dictionary<string, string> headers, byte[] body = null)
        {
            var request = new OnPremiseTargetRequest
            {
                Url = url,
                HttpHeaders = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase),
                Stream = new MemoryStream(body ?? new byte[0]),
            };
            var response = _connector.ProcessAsync(request).Result;
            // An error answer may have no stream; it reads as an empty body.
            using (var reader = new StreamReader(response.Stream ?? new MemoryStream()))
            {
                return (response.StatusCode, reader.ReadToEnd());
            }
        }

        private string AddRoot(string path)
        {
            var added = Rpc<SyncRootAddRequest, SyncRootAddResponse>(new SyncRootAddRequest { LocalPath = path });
            Assert.Equal((int)FileManagerResult.Success, added.Result);
            return added.RootId;
        }

        private (HttpStatusCode Status, string Body) UploadBlock(string root, string itemId, string name, long offset, string text, byte[] hash = null)
        {
            byte[] block = Encoding.UTF8.GetBytes(text);
            // By default the hash is the block's real MD5. Base64 can hold '+', '/' and '=', so it
            // and the name are URL-escaped for the header.
            hash = hash ?? MD5.Create().ComputeHash(block);
            return Relay("upload/blocksync", new Dictionary<string, string>
            {
                { "sqn", "1" }, { "root", root }, { "itemId", itemId }, { "name", Uri.EscapeDataString(name) }, { "type", "0" },
                { "offset", offset.ToString() }, { "size", block.Length.ToString() }, { "hash", Uri.EscapeDataString(Convert.ToBase64String(hash)) },
            }, block);
        }

        private (HttpStatusCode Status, string Body) DownloadBlock(string root, string itemId, long offset)
        {
            return Relay("download/blocksync", new Dictionary<string, string>
            {
                { "sqn", "1" }, { "root", root }, { "id", itemId }, { "type", "0" }, { "offset", offset.ToString() }, { "size", "0" },
            });
        }

        private Dictionary<string, string> QueryItems(string root)
        {
            var items = Rpc<SyncItemsQueryRequest, SyncItemsQueryResponse>(new SyncItemsQueryRequest { RootId = root });
            Assert.Equal((int)FileManagerResult.Success, items.Result);
            return items.Items;
        }

        [Fact]
        public void RootIsAddedQueriedKeptOverRestartUpdatedAndRemoved()
        {
            string root = AddRoot(_dir);
            Assert.Equal(_dir, Rpc<SyncRootsQueryRequest, SyncRootsQueryResponse>(new SyncRootsQueryRequest()).Roots[root]);

            // A new engine, as after a restart, reads the roots back from the configuration.
            var restarted = (SyncEngine)Activator.CreateInstance(typeof(SyncEngine), true);
            Assert.Equal(_dir, restarted.SyncRoots[root].LocalPath);

            string other = Directory.CreateDirectory(Path.Combine(_dir, "other")).FullName;
            Assert.Equal((int)FileManagerResult.Success, Rpc<SyncRootUpdateRequest, SyncRootUpdateResponse>(new SyncRootUpdateRequest { RootId = root, LocalPath = other }).Result);
            Assert.Equal(other, Rpc<SyncRootsQueryRequest, SyncRootsQueryResponse>(new SyncRootsQueryRequest()).Roots[root]);

            Assert.Equal((int)FileManagerResult.Success, Rpc<SyncRootRemoveRequest, SyncRootRemoveResponse>(new SyncRootRemoveRequest { RootId = root }).Result);
            Assert.False(Rpc<SyncRootsQueryRequest, SyncRootsQueryResponse>(new SyncRootsQueryRequest()).Roots.ContainsKey(root));
        }

        [Fact]
        public void FileSentInTwoBlocksIsListedAndReadBackFromAnOffset()
        {
            string root = AddRoot(_dir);
            // An empty itemId creates the item and the body returns its new id. The next block
            // passes that id with an empty name at offset 6, the length of "Hello ".
            var first = UploadBlock(root, "", "a.txt", 0, "Hello ");
            Assert.Equal(HttpStatusCode.OK, first.Status);
            Assert.Equal(HttpStatusCode.OK, UploadBlock(root, first.Body, "", 6, "sync!").Status);

            Assert.Equal("Hello sync!", File.ReadAllText(Path.Combine(_dir, "a.txt")));
            Assert.Equal("a.txt", QueryItems(root)[first.Body]);
            Assert.Equal((HttpStatusCode.OK, "sync!"), DownloadBlock(root, first.Body, 6));
        }

        [Fact]
        public void ItemIsMovedCopiedAndRemoved()
        {
            string root = AddRoot(_dir);
            string id = UploadBlock(root, "", "a.txt", 0, "data").Body;

            // A move keeps the item id; a copy gets a new one, as the query after it checks.
            Assert.Equal((int)FileManagerResult.Success, Rpc<SyncItemMoveRequest, SyncItemMoveResponse>(new SyncItemMoveRequest { RootId = root, ItemId = id, NewName = "b.txt" }).Result);
            Assert.False(File.Exists(Path.Combine(_dir, "a.txt")));
            var copy = Rpc<SyncItemCopyRequest, SyncItemCopyResponse>(new SyncItemCopyRequest { RootId = root, ItemId = id, NewName = "c.txt" });
            Assert.Equal((int)FileManagerResult.Success, copy.Result);
            Assert.Equal("data", File.ReadAllText(Path.Combine(_dir, "c.txt")));
            Assert.Equal(new Dictionary<string, string> { { id, "b.txt" }, { copy.ItemId, "c.txt" } }, QueryItems(root));

            Assert.Equal((int)FileManagerResult.Success, Rpc<SyncItemRemoveRequest, SyncItemRemoveResponse>(new SyncItemRemoveRequest { RootId = root, ItemId = id }).Result);
            Assert.False(File.Exists(Path.Combine(_dir, "b.txt")));
            Assert.Equal(new[] { copy.ItemId }, QueryItems(root).Keys);
        }

        [Theory]
        [InlineData("root", "sync root")]
        [InlineData("item", "sync item")]
        [InlineData("file", "file does not exist")]
        public void UnknownRootItemOrFileIsNotFound(string unknown, string text)
        {
            string root = AddRoot(_dir);
            string id = UploadBlock(root, "", "a.txt", 0, "data").Body;
            // The item stays registered while its file is gone, which gives the "file does not
            // exist" case.
            File.Delete(Path.Combine(_dir, "a.txt"));

            var download = DownloadBlock(unknown == "root" ? "nope" : root, unknown == "item" ? "nope" : id, 0);
            Assert.Equal(HttpStatusCode.NotFound, download.Status);
            Assert.Contains(text, download.Body);
            if (unknown != "file")
            {
                // An upload to an unknown root or item answers 500, not 404.
                Assert.Equal(HttpStatusCode.InternalServerError, UploadBlock(unknown == "root" ? "nope" : root, "nope", "", 0, "data").Status);
                var move = Rpc<SyncItemMoveRequest, SyncItemMoveResponse>(new SyncItemMoveRequest { RootId = unknown == "root" ? "nope" : root, ItemId = "nope", NewName = "b.txt" });
                Assert.Equal((int)FileManagerResult.TargetItemNotFound, move.Result);
            }
        }

        [Fact]
        public void BlockWithBadHashFailsAndWritesNothing()
        {
            string root = AddRoot(_dir);
            // A hash of the right length that isn't the block's must leave neither a file nor an
            // item behind.
            Assert.Equal(HttpStatusCode.InternalServerError, UploadBlock(root, "", "a.txt", 0, "data", new byte[16]).Status);
            Assert.False(File.Exists(Path.Combine(_dir, "a.txt")));
            Assert.Empty(QueryItems(root));
        }

        [Fact]
        public void ClientWithoutRuleOrRightIsRefused()
        {
            // An unknown client gets PermissionDenied. The known client asking for a folder
            // outside its rule, here the parent of _dir, gets AccessDenied.
            var noRule = Rpc<SyncRootsQueryRequest, SyncRootsQueryResponse>(new SyncRootsQueryRequest(), "no-rule-" + Guid.NewGuid());
            Assert.Equal((int)FileManagerResult.PermissionDenied, noRule.Result);
            var outside = Rpc<SyncRootAddRequest, SyncRootAddResponse>(new SyncRootAddRequest { LocalPath = Path.GetTempPath() });
            Assert.Equal((int)FileManagerResult.AccessDenied, outside.Result);
        }
    }
}
