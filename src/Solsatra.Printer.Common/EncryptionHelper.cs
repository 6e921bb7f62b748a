/*
 * Encrypts and decrypts text with DES, for values such as the stored password and the packets. The
 * key and the IV are both the eight ASCII bytes of one fixed text, so the same input always gives
 * the same Base64 output. EncryptionHelper.DES turns UTF-8 text into Base64 and
 * DecryptionHelper.DES reverses it. Both go through Transform, whose flag chooses the encryptor or
 * the decryptor.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Solsatra.Printer.Common
{
    /// <summary>
    /// 加密
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// DES takes exactly 8 key bytes; a text of any other length would make the Key setter
        /// throw.
        /// </summary>
        internal static readonly byte[] Key = Encoding.ASCII.GetBytes("Solsatra");

        /// <summary>
        /// DES加密，返回Base64文本
        /// </summary>
        public static string DES(string text)
        {
            return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text), true));
        }

        internal static byte[] Transform(byte[] data, bool encrypt)
        {
            using (var des = new DESCryptoServiceProvider { Key = Key, IV = Key })
            using (var transform = encrypt ? des.CreateEncryptor() : des.CreateDecryptor())
            {
                // The defaults are CBC with PKCS7 padding, so output is padded up to the next 8
                // bytes. The 6 bytes of "secret" become 8 bytes, which is 12 Base64 characters; 8
                // bytes of input become 16.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }

    /// <summary>
    /// 解密
    /// </summary>
    public static class DecryptionHelper
    {
        /// <summary>
        /// DES解密Base64文本
        /// </summary>
        public static string DES(string text)
        {
            // Input that is not Base64 throws a FormatException, and ciphertext that does not
            // decrypt to valid padding throws a CryptographicException.
            return Encoding.UTF8.GetString(EncryptionHelper.Transform(Convert.FromBase64String(text), false));
        }
    }
}
