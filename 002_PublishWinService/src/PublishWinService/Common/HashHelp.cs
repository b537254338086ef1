using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PublishWinService.Common
{
    public static class HashHelp
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the text.
        /// </summary>
        public static string GetMD5(string input)
        {
            return GetMD5(Encoding.UTF8.GetBytes(input));

        }


        /// <summary>
        /// Returns lowercase hex, two characters per byte. A 16 byte MD5 digest becomes a 32
        /// character string.
        /// </summary>
        public static string GetMD5(byte[] inputBytes)
        {
            using MD5 md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(inputBytes);

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// XORs each byte of data with the key, repeated over the data's length.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }
            return result;
        }

        /// <summary>
        /// The XOR is its own inverse, so this undoes Encrypt with the same key.
        /// </summary>
        public static byte[] Decrypt(byte[] data, byte[] key)
        {
            return Encrypt(data, key);
        }
    }
}
