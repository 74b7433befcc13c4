using System;
using System.IO;
using System.Linq;
using BRIVERIA.Galteno.Extensions;

namespace BRIVERIA.Galteno.P2pTransfer
{
    /// <summary>
    /// The frames of a P2P transfer, the same on both sides: a 4-byte length, then the data encrypted
    /// with the task's blob.
    /// </summary>
    static class P2pDataFrame
    {
        public static byte[] WrapData(byte[] symBlob, byte[] data, int count)
        {
            var encData = P2pTransSecurityHelper.Encrypt(symBlob, data, count);

            var ret = new byte[4 + encData.Length];
            BitConverter.GetBytes(encData.Length).CopyTo(ret, 0);
            encData.CopyTo(ret, 4);
            return ret;
        }

        /// <summary>
        /// Decrypts every whole frame the stream holds (null if none) and leaves the rest in the stream.
        /// </summary>
        public static byte[] UnwrapDataFromStream(MemoryStream mStream, byte[] symBlob, ref int processingState, ref int nextRequiredSize)
        {
            byte[] ret = null;

            //0: Receiving Header
            //1: Receiving Data

            mStream.Position = 0;

            while ((mStream.Length - mStream.Position) >= nextRequiredSize)
            {
                if (processingState == 0)
                {
                    var hBytes = new byte[4];
                    mStream.Read(hBytes, 0, hBytes.Length);
                    nextRequiredSize = BitConverter.ToInt32(hBytes, 0);
                    if (nextRequiredSize < 0)
                    {
                        throw new InvalidDataException($"Invalid block length [{nextRequiredSize}].");
                    }
                    processingState = 1;
                }
                else
                {
                    var encData = new byte[nextRequiredSize];
                    mStream.Read(encData, 0, encData.Length);
                    var decData = P2pTransSecurityHelper.Decrypt(symBlob, encData, encData.Length);

                    if (ret == null)
                    {
                        ret = decData;
                    }
                    else
                    {
                        ret = ret.Concat(decData);
                    }

                    nextRequiredSize = 4;
                    processingState = 0;
                }
            }

            //-- Move remain data bytes to begin of the queue 
            var RemainData = mStream.ToArray().Skip((int)mStream.Position).ToArray();
            mStream.Flush();
            mStream.SetLength(0);
            mStream.Write(RemainData, 0, RemainData.Length);

            return ret;
        }
    }
}
