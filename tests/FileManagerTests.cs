using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using BRIVERIA.Galteno.FileManager.InProcService;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;
using R = BRIVERIA.Galteno.FileManager.Utility.DefinedData.FileManagerResult;

namespace Galteno.Tests
{
    // The provider's cusid is only known after RegisterCommand; these tests use other accounts, which
    // get their rights the way the provider gives them: rules through RuleManager.
    [Collection("Core")]
    public class FileManagerTests : IDisposable
    {
        /// <summary>
        /// All four rights combined. The constructor grants this mask to Owner on the test root.
        /// </summary>
        private const int AllRights = (int)(FileManagerRights.Navigate | FileManagerRights.Get | FileManagerRights.Add | FileManagerRights.Modify);
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fm" + Guid.NewGuid().ToString("N"));
        private const string Owner = "fmtest-owner", Reader = "fmtest-reader", Navigator = "fmtest-navigator";

        public FileManagerTests()
        {
            // Core's constructor points the configuration, where the rules live, at its file.
            Assert.NotNull(BRIVERIA.Galteno.Core.Instance);
            // Folder d, then files differing in name, type, size and date.
            Directory.CreateDirectory(Path.Combine(_root, "d"));
            // The sizes (b 3, c 2, a 1) and the days (c 1, b 2, a 3) are chosen so that every sort
            // key gives a different order.
            var t = new DateTime(2020, 1, 1);
            foreach (var (name, size, day) in new[] { ("b.txt", 3, 2), ("a.log", 1, 3), ("c.bin", 2, 1) })
            {
                File.WriteAllBytes(InRoot(name), Enumerable.Repeat((byte)name[0], size).ToArray());
                File.SetLastWriteTime(InRoot(name), t.AddDays(day));
            }
            Grant(Owner, AllRights);
        }

        public void Dispose()
        {
            foreach (string cusid in new[] { Owner, Reader, Navigator })
            {
                // Rules are removed per account so that no later test inherits rights on this
                // root.
                RuleManager.Instance.RemoveFMRuleByCusid(_root, cusid);
            }
            Directory.Delete(_root, true);
        }

        private string InRoot(string name) => Path.Combine(_root, name);

        private void Grant(string cusid, int rights)
        {
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(_root, rights, true, cusid);
        }

        private object Send<T>(T content, string cusid = null)
        {
            var response = new OnPremiseTargetResponse();
            var request = new OnPremiseTargetRequest { Url = "FileManager", Stream = new MemoryStream(RpcRequest.Pack(content, cusid ?? Owner, "dev")) };
            // The handler is called directly with a null context, not through a connector.
            new FileManagerHandler().ProcessRequest(request, response, CancellationToken.None, null).Wait();
            return RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray()).Content;
        }

        private string[] List(OrderType order, int limit = 0, int offset = 0) =>
            ((NavigateResult)Send(new NavigateRequest { DirPath = _root, Order = order, Limit = limit, Offset = offset })).Container.PathItems?.Select(i => i.Name).ToArray() ?? new string[0];

        [Fact]
        public void UploadThenNavigateThroughRelayTarget()
        {
            var connector = CloudStandIn.CoreTargets();
            // The same request goes through the connector's FileManager target, which creates a
            // FileManagerHandler for it.
            byte[] Call(byte[] body) => ((MemoryStream)connector.ProcessAsync(new OnPremiseTargetRequest { Url = "FileManager", Stream = new MemoryStream(body) }).Result.Stream).ToArray();

            var upload = RpcResponse.Unpack(Call(RpcRequest.Pack(new UploadRequest { FileName = "new.txt", DirPath = InRoot("d"), FileData = new byte[] { 7, 8 } }, Owner, "dev")));
            Assert.Equal((int)R.Success, (int)upload.Content);
            var listing = (NavigateResult)RpcResponse.Unpack(Call(RpcRequest.Pack(new NavigateRequest { DirPath = InRoot("d") }, Owner, "dev"))).Content;
            Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(listing.Container.PathItems.Single(i => i.Name == "new.txt").AbsolutePath));
        }

        [Theory]
        [InlineData(OrderType.AscByName, "d a.log b.txt c.bin")]
        [InlineData(OrderType.DescByName, "c.bin b.txt a.log d")]
        [InlineData(OrderType.AscByType, "d c.bin a.log b.txt")]
        [InlineData(OrderType.AscByDate, "d c.bin b.txt a.log")]
        [InlineData(OrderType.DescBySize, "b.txt c.bin a.log d")]
        public void NavigateOrders(OrderType order, string names)
        {
            Assert.Equal(names, string.Join(" ", List(order)));
        }

        [Theory]
        [InlineData(2, 1, R.Success, "a.log b.txt")]
        [InlineData(0, 2, R.Success, "b.txt c.bin")]
        [InlineData(3, 4, R.Success, "")]
        [InlineData(1, 5, R.SystemError, "")]
        public void NavigatePages(int limit, int offset, R result, string names)
        {
            var page = (NavigateResult)Send(new NavigateRequest { DirPath = _root, Limit = limit, Offset = offset });
            Assert.Equal((int)result, page.Result);
            Assert.Equal(names, string.Join(" ", page.Container.PathItems?.Select(i => i.Name) ?? new string[0]));
            Assert.Equal(4, page.Container.TotalCount);
        }

        [Fact]
        public void NavigateEmptyPathListsDrives()
        {
            var drives = (NavigateResult)Send(new NavigateRequest { DirPath = string.Empty });
            Assert.Equal((int)R.Success, drives.Result);
            Assert.NotEqual(0, drives.Container.TotalCount);
            Assert.All(drives.Container.PathItems, d => Assert.True(d.IsDirectory && Directory.Exists(d.AbsolutePath)));
        }

        [Fact]
        public void RefusesAccountsWithoutRuleOrRight()
        {
            // An account with no rule on the root is refused outright.
            Assert.Equal((int)R.PermissionDenied, ((NavigateResult)Send(new NavigateRequest { DirPath = _root }, "fmtest-none")).Result);
            Grant(Reader, (int)(FileManagerRights.Navigate | FileManagerRights.Get));
            Assert.Equal((int)R.PermissionDenied, (int)Send(new UploadRequest { FileName = "x", DirPath = _root, FileData = new byte[1] }, Reader));
            Assert.Equal((int)R.PermissionDenied, (int)Send(new MoveRequest { ItemPaths = new[] { InRoot("a.log") }, DirPath = InRoot("d") }, Reader));
            Assert.Equal((int)R.PermissionDenied, (int)Send(new RenameRequest { ItemPath = InRoot("a.log"), NewName = "z" }, Reader));
            Grant(Navigator, (int)FileManagerRights.Navigate);
            // A refused download returns the 4 bytes of the result code in place of file data.
            Assert.Equal(BitConverter.GetBytes((int)R.PermissionDenied), (byte[])Send(new DownloadRequest { ItemPaths = new[] { InRoot("a.log") } }, Navigator));
            Assert.Equal((int)R.PermissionDenied, ((ThumbsResponse)Send(new ThumbsRequest { Paths = new[] { InRoot("a.log") }, Dimension = 8 }, Navigator)).Result);
            // The refused requests left the folder unchanged.
            Assert.Equal("a.log b.txt c.bin d", string.Join(" ", Directory.GetFileSystemEntries(_root).Select(Path.GetFileName).OrderBy(n => n)));
        }

        [Theory]
        [InlineData("move", "nothing.txt", "d", R.TargetItemNotFound)]
        [InlineData("copy", "a.log", "nowhere", R.DestPathNotFound)]
        [InlineData("rename", "a.log", "../x", R.InvalidPath)]
        [InlineData("rename", "nothing.txt", "x", R.TargetItemNotFound)]
        [InlineData("newfolder", "../x", "d", R.InvalidPath)]
        [InlineData("upload", "f", "nowhere", R.DestPathNotFound)]
        public void FileErrorsMapToResults(string op, string item, string target, R result)
        {
            object answer =
                op == "move" ? Send(new MoveRequest { ItemPaths = new[] { InRoot(item) }, DirPath = InRoot(target) }) :
                op == "copy" ? Send(new CopyRequest { ItemPaths = new[] { InRoot(item) }, DirPath = InRoot(target) }) :
                op == "rename" ? Send(new RenameRequest { ItemPath = InRoot(item), NewName = target }) :
                op == "newfolder" ? Send(new CreateFolderRequest { FolderName = item, DirPath = InRoot(target) }) :
                Send(new UploadRequest { FileName = item, DirPath = InRoot(target), FileData = new byte[1] });
            Assert.Equal((int)result, (int)answer);
        }

        [Fact]
        public void TakenNamesGetNumberSuffix()
        {
            Assert.Equal((int)R.Success, (int)Send(new CopyRequest { ItemPaths = new[] { InRoot("a.log"), InRoot("d") }, DirPath = _root }));
            Assert.Equal((int)R.Success, (int)Send(new UploadRequest { FileName = "a.log", DirPath = _root, FileData = new byte[1] }));
            Assert.Equal((int)R.Success, (int)Send(new CreateFolderRequest { FolderName = "d", DirPath = _root }));
            Assert.Equal((int)R.Success, (int)Send(new RenameRequest { ItemPath = InRoot("b.txt"), NewName = "c.bin" }));
            // A c.bin already in d forces the moved file to take a suffix.
            File.WriteAllText(InRoot("d/c.bin"), "");
            Assert.Equal((int)R.Success, (int)Send(new MoveRequest { ItemPaths = new[] { InRoot("c.bin") }, DirPath = InRoot("d") }));
            // Each clash takes the next free number, starting at 0. Copying a.log gives "a
            // (0).log" and uploading it gives "a (1).log". The copy of d and the new folder d
            // become "d (0)" and "d (1)". Renaming b.txt onto c.bin gives "c (0).bin".
            Assert.Equal("a (0).log a (1).log a.log c (0).bin d d (0) d (1)", string.Join(" ", List(OrderType.AscByName).OrderBy(n => n)));
            Assert.Equal("c (0).bin c.bin", string.Join(" ", Directory.GetFiles(InRoot("d")).Select(Path.GetFileName).OrderBy(n => n)));
        }

        [Fact]
        public void DownloadsOneItemRawAndSeveralAsZip()
        {
            Assert.Equal(File.ReadAllBytes(InRoot("b.txt")), (byte[])Send(new DownloadRequest { ItemPaths = new[] { InRoot("b.txt") } }));
            var zipped = (byte[])Send(new DownloadRequest { ItemPaths = new[] { InRoot("a.log"), InRoot("c.bin") } });
            using (var zip = new ZipArchive(new MemoryStream(zipped)))
            {
                // Several files are zipped under their bare names.
                Assert.Equal("a.log c.bin", string.Join(" ", zip.Entries.Select(e => e.FullName)));
                Assert.Equal(2, zip.GetEntry("c.bin").Length);
            }
            // A missing item gives the result code's bytes instead of a zip.
            Assert.Equal(BitConverter.GetBytes((int)R.TargetItemNotFound), (byte[])Send(new DownloadRequest { ItemPaths = new[] { InRoot("none") } }));
            // One folder is zipped too.
            File.WriteAllText(Path.Combine(InRoot("d"), "e.txt"), "e");
            using (var zip = new ZipArchive(new MemoryStream((byte[])Send(new DownloadRequest { ItemPaths = new[] { InRoot("d") } }))))
            {
                // A single folder is zipped too, with its name as the entry root.
                Assert.Equal("d/e.txt", zip.Entries.Single().FullName);
            }
        }

        [Fact]
        public void ThumbnailsScaleEachImage()
        {
            new Bitmap(40, 20).Save(InRoot("w.png"), ImageFormat.Png);
            new Bitmap(10, 30).Save(InRoot("t.jpg"), ImageFormat.Jpeg);
            var thumbs = (ThumbsResponse)Send(new ThumbsRequest { Paths = new[] { InRoot("w.png"), InRoot("t.jpg"), InRoot("a.log"), InRoot("none") }, Dimension = 20 });
            Assert.Equal((int)R.Success, thumbs.Result);
            // The longer side becomes Dimension and the aspect ratio is kept: 40x20 gives 20x10,
            // and 10x30 gives 20 * 10 / 30 ≈ 6.67, rounded to 7x20.
            Assert.Equal(new[] { "20x10", "7x20" }, thumbs.Thumbs.Take(2).Select(t => { using (var i = Image.FromStream(new MemoryStream(t.Data))) return $"{i.Width}x{i.Height}"; }));
            // Each path gets its own result: a non-image gives InvalidPath and a missing file
            // gives TargetItemNotFound. The overall Result stays Success.
            Assert.Equal(new[] { (int)R.Success, (int)R.Success, (int)R.InvalidPath, (int)R.TargetItemNotFound }, thumbs.Thumbs.Select(t => t.Result));
        }

        [Theory]
        [InlineData(false, 20, R.ArgumentsError)]
        [InlineData(true, 0, R.DimensionOutOfRange)]
        [InlineData(true, 1025, R.DimensionOutOfRange)]
        public void ThumbnailArgumentsAreChecked(bool withPath, int dimension, R result)
        {
            var thumbs = (ThumbsResponse)Send(new ThumbsRequest { Paths = withPath ? new[] { InRoot("a.log") } : new string[0], Dimension = dimension });
            Assert.Equal((int)result, thumbs.Result);
        }
    }
}
