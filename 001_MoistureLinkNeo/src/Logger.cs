/*
 * Appends one timestamped line per event to a file named after the current local day under the
 * AppData logs folder, and Cleanup removes old files. A single lock serializes appends within the
 * process, and every exception is swallowed so logging never throws.
 */
using System;
using System.IO;
using System.Text;

namespace MoistureLinkNeo;

/// <summary>
/// 用户侧全程留痕日志。
///
/// 每天一个文件：%AppData%\MoistureLinkNeo\logs\yyyy-MM-dd.log；Cleanup 默认保留最近 90 天。
///
/// 写入方式：线程安全互斥 + UTF-8 无 BOM 追加写入；任何抛错静默吞。
/// </summary>
public static class Logger
{
    private static readonly object _lock = new();

    private static string Dir
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo", "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>留档：追加一行到当天日志文件。</summary>
    public static void Log(string category, string actor, string action, string detail = null)
    {
        try
        {
            // Line format: millisecond timestamp, [category], actor | action, then | detail only
            // when detail is non-empty.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + category + "] " + actor + " | " + action;
            if (!string.IsNullOrEmpty(detail)) line += " | " + detail;
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(Dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch { }
    }

    /// <summary>日志文件夹路径（各处「打开日志文件夹」入口用）。</summary>
    public static string LogDir => Dir;

    /// <summary>保留最近 keepDays 天的日志，超期自动清理。</summary>
    public static void Cleanup(int keepDays = 90)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var f in Directory.GetFiles(Dir, "*.log"))
            {
                // Age is judged by last write time, not by the name; an undeletable file is
                // skipped and the loop continues.
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }
}
