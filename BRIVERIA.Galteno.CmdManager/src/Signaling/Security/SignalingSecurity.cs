using System;
using System.Runtime.InteropServices;
using System.Security;

namespace BRIVERIA.Galteno.Signaling.Security
{
    public static class SignalingSecurity
    {
        /// <summary>
        /// The result is an ordinary managed string that stays in memory until it is collected. A
        /// null argument throws.
        /// </summary>
        public static string ConvertToUNSecureString(this SecureString secureString)
        {
            IntPtr unmanaged = IntPtr.Zero;
            try
            {
                unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                // Zeroes and frees the unmanaged copy even when the conversion throws.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
