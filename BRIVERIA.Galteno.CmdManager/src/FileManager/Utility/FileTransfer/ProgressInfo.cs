/*
 * Plain mutable holder implementing IProgressInfo, with a percentage, a States value and an
 * optional exception; it has no logic.
 */
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using ProtoBuf;
using System;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    public class ProgressInfo:IProgressInfo
    {
        public double percentage { get; set; }
        public States state { get; set; }
        public Exception exception { get; set; }
    }
}
