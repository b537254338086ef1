/*
 * Helpers for Unix-style timestamps: they produce millisecond counts or a given number of leading
 * digits from them, and format a seconds value as text; each method works on its own.
 */
using System;

namespace PublishClient.Common
{
    public static class DateHelper
    {
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static long GetTimeStamp()
        {
            // The epoch is shifted into local time and compared with local time, so the offsets
            // cancel and the result is milliseconds since the epoch (10,000 ticks per
            // millisecond).
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            return (DateTime.Now.Ticks - startTime.Ticks) / 10000;
        }

        /// <summary>
        /// 获取指定位数时间戳
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string GetTimeStamp(DateTime dt,int len)
        {
            // No time zone conversion is done here; the first len digits are kept, e.g.
            // 1700000000123 with len 10 gives "1700000000". A len longer than the digit count
            // throws.
            return Convert.ToInt64((dt - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString().Substring(0,len);
        }

        /// <summary>
        /// 获取13位时间戳
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static long GetTimeStamp(DateTime dt)
        {
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            return (dt.Ticks - startTime.Ticks) / 10000;
        }

        /// <summary>
        /// 获取10位时间戳
        /// </summary>
        /// <param name="len">长度 默认10为标准格式</param>
        /// <returns></returns>
        public static string GetTimeStamp(int len=10)
        {
            return GetTimeStamp().ToString().Substring(0, len);
        }

        /// <summary>
        /// //时间戳转为C#格式时间
        /// </summary>
        /// <param name="timeStamp">Unix时间戳格式</param>
        /// <returns>C#格式时间</returns>
        public static string TimeStampToDateTime(string Stamp)
        {
            // The base is the epoch plus 8 hours, so the text is always UTC+8 wall time whatever
            // the machine zone; input is seconds, and bad or out-of-range input returns message
            // text instead of throwing.
            DateTime time = new DateTime(1970, 1, 1, 8, 0, 0, 0);
            if (string.IsNullOrEmpty(Stamp))
            {
                return "参数不能为空";
            }
            else
            {
                try
                {
                    DateTime dt = time.AddSeconds(long.Parse(Stamp));
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    return "非法时间戳";
                }
            }
        }
    }
}
