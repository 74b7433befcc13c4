/*
 * Sends numbered commands to a native agent library through an RPC client that is created for each
 * call, and exposes one such command for setting a file permission. Request opens a client with
 * InitializeFunc and pins the caller's byte buffer so native code gets a stable address. It then
 * calls RpcGaltenoAgentRequest and closes the client in a finally block. Exceptions are logged
 * through the inherited GaltenoLog helpers and come back to the caller as a false return.
 * SetFilePermissionForAgent builds the payload for command 14 and passes it to Request.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRIVERIA.Galteno
{
    internal class GaltenoAgent : GaltenoLog
    {
        /// <summary>
        /// Returns a client handle; IntPtr.Zero means no client was created, and Request then logs
        /// this and returns false.
        /// </summary>
        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr InitializeFunc();

        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern long CloseRpcFunc(IntPtr ptr);

        /// <summary>
        /// The bool return and the result status are separate outputs; Request only logs result and
        /// returns the bool.
        /// </summary>
        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool RpcGaltenoAgentRequest(IntPtr ptr, int cmd, int len, IntPtr buf, ref uint result);

        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ZaCmdFunc(int cmd, int target,
            [MarshalAs(UnmanagedType.BStr)] string request);

        /// <summary>
        /// Lazy with its default thread-safe mode builds one shared instance on the first read of
        /// Instance; the public constructor can still create others.
        /// </summary>
        private static readonly Lazy<GaltenoAgent> LazyInstance = new Lazy<GaltenoAgent>(() => new GaltenoAgent());

        public static GaltenoAgent Instance => LazyInstance.Value;


        public GaltenoAgent() { }

        /// <summary>
        /// Returns the native call's bool, or false if no client was created or the call threw;
        /// result stays 0 when no client exists.
        /// </summary>
        private bool Request(int cmd, ref byte[] buf, out uint result)
        {
            bool hr = false;
            result = 0x00;

            IntPtr RpcClient = IntPtr.Zero;

            try
            {
                RpcClient = InitializeFunc();
                if (RpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        // Pinning stops the garbage collector from moving the array while native
                        // code holds its address; the finally frees the handle once an address was
                        // taken.
                        GCHandle hBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        IntPtr pDataBuf = IntPtr.Zero;
                        try
                        {
                            pDataBuf = hBuf.AddrOfPinnedObject();
                            result = 0x00;
                            hr = RpcGaltenoAgentRequest(RpcClient, cmd, buf.Length, pDataBuf, ref result);
                            LogInfo($"Request cmd[{cmd}]=({hr}, {result})");
                        }
                        catch (Exception err)
                        {
                            LogDebug("Exception", err);
                        }
                        finally
                        {
                            if (pDataBuf != IntPtr.Zero)
                            {
                                hBuf.Free();
                                pDataBuf = IntPtr.Zero;
                            }
                        }
                    }
                    else
                    {
                        LogInfo("buf=null");
                        try
                        {
                            result = 0x00;
                            // A null buffer is sent as length 0 with a null pointer.
                            hr = RpcGaltenoAgentRequest(RpcClient, cmd, 0x00, IntPtr.Zero, ref result);
                            LogInfo($"Request cmd[{cmd}]=({hr}, {result})");
                        }
                        catch (Exception err)
                        {
                            LogDebug("Exception", err);
                        }
                    }

                }
                else
                {
                    LogInfo($"RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                // Runs on every path, including after a logged exception, so no client outlives a
                // single Request.
                if (RpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(RpcClient);
                    RpcClient = IntPtr.Zero;
                }
            }

            return hr;
        }

        public bool SetFilePermissionForAgent(string path)
        {
            bool ret = false;
            uint result = 0x00;
            try
            {
                // UTF-16 with an explicit terminator: for "C:\a" that is 4 chars plus 1, so 10
                // bytes, and 10 is the length passed on.
                byte[] reqData = Encoding.Unicode.GetBytes(path + "\0");
                ret = Request(14, ref reqData, out result);
            }
            catch (Exception err)
            {
                LogDebug("Exception", err);
            }

            return ret;
        }

    }
}
