/*
 * Appends timestamped lines to log.txt in the app data folder under a lock. Once the file passes
 * 1,000,000 bytes, it is first moved to log.old.txt, replacing any earlier one. All failures are
 * swallowed.
 */
using System;
using System.IO;

namespace WelbeRix;

public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppSettings.Dir, "log.txt");

    public static void Write(string message) {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        lock (Gate) {
            try {
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 1_000_000)
                    File.Move(FilePath, Path.Combine(AppSettings.Dir, "log.old.txt"), true);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            } catch { /* ログが書けなくても動作は止めない */ }
        }
    }
}
