/*
 * Wraps a native WebAPICore.dll export that fills a 100-character buffer with a string chosen by
 * an integer code.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WebAPICoreInterface {
    public static class WebAPICoreInterface {
        [DllImport("WebAPICore.dll", EntryPoint = "C_GetDataStr")]
        static extern private void CGetDataStr(int type, StringBuilder str, int str_len);

        public static string GetDataStr(int m) {
            StringBuilder sb = new StringBuilder(100);
            // Load or entry-point failures are swallowed, so the caller gets the buffer's
            // contents, usually empty.
            try {
                CGetDataStr(m, sb, 100);
            } catch (Exception) {
            }
            return sb.ToString();
        }
    }
}
