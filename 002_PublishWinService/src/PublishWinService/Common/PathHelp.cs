/*
 * Holds the running assembly's folder, with no trailing separator, for building file paths.
 */
using System.IO;

namespace PublishWinService.Common
{
    class PathHelp
    {
        /// <summary>
        /// 执行cmd 绝对路径 ,无后置符合或/
        /// </summary>
        public static string ExcutePath;

        static PathHelp()
        {
            ExcutePath = Path.GetDirectoryName(typeof(PathHelp).Assembly.Location);
        }

    }
}
