using System.Security.Cryptography;
using BRIVERIA.Galteno.Signaling;

namespace BRIVERIA.Galteno.P2pTransfer
{
    /// <summary>
    /// The AES key is the SHA-256 of blob (32 bytes, so AES-256), and the IV is the MD5 of blob (16
    /// bytes, one block). Decrypt must get the same blob that Encrypt used.
    /// </summary>
    class P2pTransSecurityHelper
    {
        public static byte[] Encrypt(byte[] blob, byte[] data, int count)
        {
            using (SHA256 sha = new SHA256CryptoServiceProvider())
            using (MD5 md5 = new MD5CryptoServiceProvider())
            using (ICryptoTransform encryptor = new AesCryptoServiceProvider().CreateEncryptor(sha.ComputeHash(blob), md5.ComputeHash(blob)))
            {
                return encryptor.TransformFinalBlock(data, 0, count);
            }
        }

        public static byte[] Decrypt(byte[] blob, byte[] data, int count)
        {
            using (SHA256 sha = new SHA256CryptoServiceProvider())
            using (MD5 md5 = new MD5CryptoServiceProvider())
            using (ICryptoTransform decryptor = new AesCryptoServiceProvider().CreateDecryptor(sha.ComputeHash(blob), md5.ComputeHash(blob)))
            {
                return decryptor.TransformFinalBlock(data, 0, count);
            }
        }
    }
}
