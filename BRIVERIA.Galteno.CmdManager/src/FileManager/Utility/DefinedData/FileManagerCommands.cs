/*
 * Data shapes for file manager rules and directory listings. The rule classes carry no protobuf
 * attributes, while PathItem and PathItemsContainer are protobuf contracts whose field numbers fix
 * the wire layout.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;

namespace BRIVERIA.Galteno.FileManager.Utility.DefinedData
{
    #region Request
    class FileManagerRules
    {
        public string Rev { get; set; }
        public List<FileManagerRule> Rules { get; set; }
    }

    class FileManagerRule
    {
        public string Path { get; set; }
        public int Rights { get; set; }
        public bool ApplyToSubdirectory { get; set; }
        public bool IsDirectory { get; set; }
    }

    /// <summary>
    /// Like FileManagerRule, with a Cusid added and no IsDirectory flag.
    /// </summary>
    public class FileManagerRuleWithCusid
    {
        public string Path { get; set; }
        public int Rights { get; set; }
        public bool ApplyToSubdirectory { get; set; }
        public string Cusid { get; set; }
    }

    public class FileManagerChangeRuleRequest
    {
        public string Path { get; set; }
        public string Cusid { get; set; }
    }
    #endregion

    #region Response

    /// <summary>
    /// One file or folder entry. Field numbers 1 to 6 define the serialized form, so changing them
    /// breaks data already written with this layout.
    /// </summary>
    [ProtoContract]
    public class PathItem
    {
        [ProtoMember(1)]
        public string AbsolutePath { get; set; }
        [ProtoMember(2)]
        public bool IsDirectory { get; set; }
        [ProtoMember(3)]
        public string Name { get; set; }
        [ProtoMember(4)]
        public string Extension { get; set; }
        [ProtoMember(5)]
        public Int64 Size { get; set; }
        [ProtoMember(6)]
        public DateTime ModifiedTime { get; set; }
    }

    /// <summary>
    /// A page of PathItems together with the count, limit, offset and total that describe the page,
    /// and the OrderType used for it.
    /// </summary>
    [ProtoContract]
    public class PathItemsContainer
    {
        [ProtoMember(1)]
        public int ItemsCount { get; set; }
        [ProtoMember(2)]
        public int Limit { get; set; }
        [ProtoMember(3)]
        public int Offset { get; set; }
        [ProtoMember(4)]
        public int TotalCount { get; set; }

        [ProtoMember(5)]
        public OrderType Order { get; set; }

        [ProtoMember(6)]
        public PathItem[] PathItems { get; set; }
    }
    #endregion
}
