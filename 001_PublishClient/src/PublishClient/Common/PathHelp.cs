/*
 * Resolves the directory of the assembly and reads or writes one file there, passing the bytes
 * through HashHelp with a fixed four-byte key. LogHelp takes its base path from ExcutePath. Both
 * file methods combine localFilePath with ExcutePath, so localFilePath must be set before either
 * is called.
 */
using PublishClient.Service;
using PublishWinService.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace PublishClient.Common
{
    class PathHelp
    {
        public static List<byte> localFile = new List<byte>() { 0x79, 0x69, 0x7a, 0x68, 0x75 };

        public static string localFilePath = null;
        public static string ExcutePath;

        static PathHelp()
        {
            ExcutePath = Path.GetDirectoryName(typeof(HttpHelp).Assembly.Location);
        }
        /// <summary>
        /// 读取本地文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static async Task<byte[]> GetLocalFile(string filePath)
        {
            // Path.Combine throws ArgumentNullException while localFilePath is still null, and
            // this check is outside the try.
            if (File.Exists(Path.Combine(ExcutePath, localFilePath)))
            {
                try
                {

                    return HashHelp.Decrypt(await File.ReadAllBytesAsync(Path.Combine(ExcutePath, localFilePath)), new byte[] { 0x00, 0x00, 0x00, 0x00 });
                }
                catch (Exception ex)
                {
                    LogHelp.WriteLog(ServiceCenter.LogPath, "fileEx", "errorOut", ex: ex);
                    // A read or decrypt failure is logged and returns null, which callers can tell
                    // apart from the one-byte result for a missing file.
                    return null;
                }
            }

            // On a missing file it returns a one-byte array; a read failure returns null.
            return new byte[1];
        }

        /// <summary>
        /// 写本地文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public static async Task SetLocalFile(string filePath, byte[] fileData)
        {

            try
            {
                // Encrypts with the same key that GetLocalFile uses to decrypt, so data written
                // here can be read back there.
                var newData = HashHelp.Encrypt(fileData, new byte[] { 0x00, 0x00, 0x00, 0x00 });
                await File.WriteAllBytesAsync(Path.Combine(ExcutePath, localFilePath), newData);
            }
            catch (Exception ex)
            {
                // Logged as on the read path, and the failure reaches the caller.
                LogHelp.WriteLog(ServiceCenter.LogPath, "fileEx", "errorIn", ex: ex);
                throw;
            }
        }
    }
}
