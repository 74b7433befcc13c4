using System;
using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Utility.DefinedData
{
    /// <summary>
    /// The outcome of a file manager operation, sent to clients as its integer value.
    /// </summary>
    public enum FileManagerResult
    {
        Success = 0,
        PermissionDenied,
        AccessDenied,
        TargetItemNotFound,
        DestPathNotFound,
        InvalidPath,
        SystemDenied,
        SystemError,
        ArgumentsError,
        DimensionOutOfRange,
    }

    /// <summary>
    /// The FM-Result header value of a refused relay transfer.
    /// </summary>
    public enum FileTransferResult
    {
        Success = 0,
        RuleFail,
        AccessRejected,
    }

    [ProtoContract]
    public enum OrderType
    {
        AscByName = 0,
        AscByType,
        AscByDate,
        AscBySize,
        DescByName,
        DescByType,
        DescByDate,
        DescBySize,
    }

    public enum States
    {
        Ready = 0,
        Running,
        Completed,
        Canceled,
        Failed,
    }

    public interface IProgressInfo
    {
        double percentage { get; set; }
        States state { get; set; }
        Exception exception { get; set; }
    }
}
