/*
 * Applies a staged update to an install folder. It waits for a given process to exit, copies every
 * staged file over the target folder, then optionally relaunches an executable. Main records each
 * overwritten file in _backedUp, after backing it up under _update_backup inside the target, and
 * each new file in _added. If any exception escapes the apply steps, Rollback uses those lists and
 * _backupDir to undo the changes. Exit codes are 0 on success, 1 after a rollback, 2 for bad
 * arguments and 3 when staging lacks MoistureLinkNeo.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace MLNUpdater
{
    internal static class Program
    {
        private static string? _logPath;

        /// <summary>
        /// Creates the log folder on every call and appends one timestamped line. Any failure is
        /// swallowed, so logging can never stop an update. _logPath must be set first, which Main
        /// does before its first Log call.
        /// </summary>
        private static void Log(string s)
        {
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(_logPath!));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_logPath!, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns the element after the first case-insensitive match of key, so ["--pid","42"]
        /// gives "42". A key in the last position has no value and yields null.
        /// </summary>
        private static string? Arg(string[] a, string key)
        {
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], key, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            string? target = Arg(args, "--target");
            string? staging = Arg(args, "--stage");
            string? exe = Arg(args, "--exe");
            string? mainPid = Arg(args, "--pid");
            _logPath = Arg(args, "--log") ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MoistureLinkNeo", "logs", "updater.log");

            Log("=== MLN-Updater start ===");
            Log($"target={target} | stage={staging} | exe={exe} | pid={mainPid}");

            // Exits with 2 before any waiting or file changes.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(staging) || string.IsNullOrEmpty(exe)
                || !Directory.Exists(target) || !Directory.Exists(staging))
            {
                Log("ERROR: missing or invalid arguments");
                return 2;
            }

            try
            {
                // 1) 等待主程序退出
                if (int.TryParse(mainPid, out var pid) && pid > 0)
                {
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        // On timeout the update still proceeds. A locked file then makes
                        // File.Replace throw, which leads to rollback.
                        if (!p.WaitForExit(30000)) { Log("WARN: main process alive after 30s, continue anyway"); }
                        else Log("main process exited");
                    }
                    catch (ArgumentException) { Log("main process already exited"); }
                    catch (Exception ex) { Log("wait warning: " + ex.Message); }
                }

                // 额外等待文件解锁
                Thread.Sleep(300);

                // Aborts with 3 before the backup folder is touched.
                if (!File.Exists(Path.Combine(staging, "MoistureLinkNeo.exe")))
                {
                    Log("ERROR: staging missing MoistureLinkNeo.exe, abort");
                    return 3;
                }

                _backupDir = Path.Combine(target, "_update_backup");
                // Removes a backup left by an earlier run. If deletion fails, CreateDirectory
                // simply reuses the existing folder.
                try { if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true); } catch { }
                Directory.CreateDirectory(_backupDir);

                var files = new List<string>();
                foreach (var f in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                {
                    // Builds the path relative to staging, e.g. staging "C:\s" and file
                    // "C:\s\lib\a.dll" give "lib\a.dll". The updater's own exe, backup content and
                    // leftover .new files are not applied.
                    string rel = f.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (rel.Equals("MLN-Updater.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (rel.StartsWith("_update_backup", StringComparison.OrdinalIgnoreCase)) continue;
                    if (rel.EndsWith(".new", StringComparison.OrdinalIgnoreCase)) continue;
                    files.Add(rel);
                }
                Log("files to apply: " + files.Count);

                foreach (var rel in files)
                {
                    var src = Path.Combine(staging, rel);
                    var dst = Path.Combine(target, rel);
                    var dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);

                    // Existing files are backed up before being overwritten. Recording the path in
                    // _backedUp or _added tells Rollback whether to restore or delete it.
                    if (File.Exists(dst))
                    {
                        var bak = Path.Combine(_backupDir, rel);
                        var bakDir = Path.GetDirectoryName(bak);
                        if (!string.IsNullOrEmpty(bakDir)) Directory.CreateDirectory(bakDir);
                        File.Copy(dst, bak, true);
                        _backedUp.Add(rel);
                    }
                    else _added.Add(rel);

                    // The file is first copied to a ".new" sibling. File.Replace then swaps it
                    // over an existing destination, and File.Move is used when there is none.
                    var newFile = dst + ".new";
                    try { if (File.Exists(newFile)) File.Delete(newFile); } catch { }
                    File.Copy(src, newFile, true);
                    if (File.Exists(dst)) File.Replace(newFile, dst, null);
                    else File.Move(newFile, dst);

                    Log("applied " + rel);
                }

                // exe is checked as passed, so a relative path resolves against the current
                // directory. Throwing here triggers rollback.
                if (!File.Exists(exe))
                    throw new IOException("target exe missing after apply: " + exe);

                // Cleanup failures are ignored. Staging is deleted only after a successful apply.
                try { Directory.Delete(_backupDir, true); } catch { }
                try { Directory.Delete(staging, true); } catch { }

                // --norestart is a bare flag, so it is checked directly rather than through Arg.
                bool noRestart = Array.Exists(args, a => string.Equals(a, "--norestart", StringComparison.OrdinalIgnoreCase));
                if (noRestart)
                {
                    Log("UPDATE OK (--norestart: skip launching main exe)");
                }
                else
                {
                    Log("UPDATE OK, restarting " + exe);
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target });
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex);
                Rollback(target);
                return 1;
            }
        }

        /// <summary>
        /// Filled in apply order by Main and read only by Rollback.
        /// </summary>
        private static readonly List<string> _backedUp = new();
        private static readonly List<string> _added = new();
        private static string? _backupDir;

        /// <summary>
        /// Deletes added files first, then copies each backup back over its destination. Each file
        /// has its own try, so one failure does not stop the rest. The backup folder is left in
        /// place.
        /// </summary>
        private static void Rollback(string target)
        {
            Log("--- rollback start ---");
            try
            {
                foreach (var rel in _added)
                {
                    try { var p = Path.Combine(target, rel); if (File.Exists(p)) File.Delete(p); } catch { }
                }
                foreach (var rel in _backedUp)
                {
                    try
                    {
                        var bak = Path.Combine(_backupDir!, rel);
                        var dst = Path.Combine(target, rel);
                        if (File.Exists(bak)) { File.Copy(bak, dst, true); Log("restored " + rel); }
                    }
                    catch (Exception ex) { Log("restore failed " + rel + ": " + ex.Message); }
                }
                Log("--- rollback done ---");
            }
            catch (Exception ex) { Log("rollback error: " + ex); }
        }
    }
}
