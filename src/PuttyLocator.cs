/*
 * Builds an ordered list of candidate putty.exe paths and returns the first that exists, or null
 * when none does. The configured path comes first; a relative one is resolved against the program
 * directory. After it come the program directory and its putty subfolder, then every PATH entry,
 * then both Program Files folders, then the per-user WindowsApps folder. Any path that makes
 * File.Exists throw counts as missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PuttyTab;

/// <summary>定位 putty.exe：优先使用配置路径，然后依次搜索程序目录、PATH 和常见安装路径。</summary>
internal static class PuttyLocator
{
    public static string? Resolve(AppConfig config)
    {
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(config.PuttyPath))
        {
            // Removing surrounding quotes accepts a path pasted in quoted form.
            string configured = config.PuttyPath.Trim().Trim('"');
            candidates.Add(Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured));
        }

        string baseDir = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(baseDir, "putty.exe"));
        candidates.Add(Path.Combine(baseDir, "putty", "putty.exe"));

        // Empty PATH segments are skipped, and quoted entries are unwrapped before the file name
        // is appended.
        foreach (string part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (!string.IsNullOrWhiteSpace(part))
                candidates.Add(Path.Combine(part.Trim().Trim('"'), "putty.exe"));

        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuTTY", "putty.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PuTTY", "putty.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "putty.exe"));
        return candidates.FirstOrDefault(p => { try { return File.Exists(p); } catch { return false; } });
    }
}
