/*
 * Process-wide error log whose single Instance appends a timestamp, the source, the exception text
 * and an optional SQL line to one file per day in the Log folder beside the program; a static lock
 * keeps threads of this process from interleaving their appends.
 */
using System;
using System.IO;

namespace Torvoza.Core
{
    public class Log
    {
        private static readonly object locker = new object();

        public static Log Instance { get; } = new Log();

        private Log()
        {
        }

        public void SaveLog(string source, Exception ex)
        {
            // A null SQL is written as an empty line.
            SaveLog(source, ex, null);
        }

        /// <summary>
        /// 写入程序目录下 Log 文件夹中当天的日志文件，自身从不抛出异常
        /// </summary>
        public void SaveLog(string source, Exception ex, string sql)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(folder);
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + Environment.NewLine + ex + Environment.NewLine + sql + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
