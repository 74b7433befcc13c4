using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BRIVERIA.Galteno.Extensions;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using Xunit;

namespace Galteno.Tests
{
    public class ExtensionAndRpcTests
    {
        [Fact]
        public void ConcatJoinsArraysInOrder()
        {
            // The empty array adds nothing, and the arrays keep their order.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, new[] { 1 }.Concat(new[] { 2, 3 }, new int[0], new[] { 4, 5 }));
        }

        [Fact]
        public void ZipEntriesFollowTheFolderTree()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "album");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "inner", "b.txt"), "bb");

            using (var zipStream = new MemoryStream())
            {
                // leaveOpen keeps zipStream usable after the archive writes its directory on
                // dispose.
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    archive.CreateEntryFromAny(folder + "\\");
                }
                zipStream.Position = 0;
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Entry names use forward slashes and begin with the folder's own name.
                    Assert.Equal(new[] { "album/a.txt", "album/inner/b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                    Assert.Equal(2, archive.Entries.Single(e => e.Name == "b.txt").Length);
                }
            }
        }

        [Fact]
        public void RpcRequestAndResponseRoundTrip()
        {
            byte[] packed = RpcRequest.Pack(new NavigateRequest { DirPath = "/tmp", Order = OrderType.DescBySize, Limit = 5, Offset = 2 }, "cusid-1", "device-1");
            RpcRequest request = RpcRequest.Unpack(packed);
            Assert.Equal(RpcType.Navigate, request.Type);
            Assert.Equal("cusid-1", request.ClientCusid);
            Assert.Equal("device-1", request.ClientDeviceID);
            var content = Assert.IsType<NavigateRequest>(request.Content);
            Assert.Equal(OrderType.DescBySize, content.Order);
            Assert.Equal(2, content.Offset);

            RpcResponse response = RpcResponse.Unpack(RpcResponse.Pack(RpcType.Move, (int)FileManagerResult.TargetItemNotFound));
            Assert.Equal(RpcType.Move, response.Type);
            Assert.Equal((int)FileManagerResult.TargetItemNotFound, response.Content);
        }

        [Fact]
        public void UnpackOfGarbageGivesNull()
        {
            // Bytes that are not a packed request give null instead of throwing.
            Assert.Null(RpcRequest.Unpack(new byte[] { 0xff, 0xff, 0xff }));
        }
    }
}
