/*
 * Reads and writes the program's configuration as indented JSON. The file sits next to the
 * executable when that directory accepts a test write, and otherwise in a PuttyTab folder under
 * the user's roaming application data. Load writes and returns a sample configuration when no file
 * exists. When a session holds a hand-written PasswordText, Load converts it and writes the file
 * back; when the file cannot be parsed, it returns the sample without saving it. Save protects
 * each session's password before serializing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PuttyTab;

/// <summary>config.json 的读取和保存。</summary>
internal static class ConfigStore
{
    /// <summary>
    /// The write probe runs again on every access, and Load and Save each read this property, so
    /// the storage location is re-decided each time rather than cached.
    /// </summary>
    public static string FilePath
    {
        get
        {
            string portable = Path.Combine(AppContext.BaseDirectory, "config.json");
            try
            {
                string probe = Path.Combine(AppContext.BaseDirectory, ".write-test");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return portable;
            }
            catch
            {
                // 程序目录可能只读；此时回退到当前用户应用数据目录。
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PuttyTab");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "config.json");
            }
        }
    }

    /// <summary>
    /// Case-insensitive property matching lets hand-edited keys such as "host" or "puttyPath" bind
    /// to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping   // 路径/中文不转义成 \u 码
    };

    public static AppConfig Load()
    {
        string file = FilePath;
        if (!File.Exists(file))
        {
            AppConfig defaults = DefaultConfig();
            Save(defaults);  // 首次启动把示例配置写出去，方便编辑
            return defaults;
        }
        try
        {
            AppConfig? config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(file), Options);
            // A file whose whole content is the JSON literal null deserializes to null rather than
            // throwing.
            if (config == null) return DefaultConfig();
            // A file with "Sessions": null would otherwise leave the list null, and the loop below
            // and Save would both fail on it.
            config.Sessions ??= new List<SessionItem>();
            // PasswordText 里手写的明文密码会被转为密文并立即回写；
            // PasswordEnc 则解密还原为运行时密码。
            bool needsSave = false;
            foreach (SessionItem s in config.Sessions)
            {
                // This test must come before RestorePassword, because RestorePassword sets
                // PasswordText back to null.
                if (s.PasswordText != null) needsSave = true;
                s.RestorePassword();
            }
            if (needsSave) Save(config);
            return config;
        }
        catch (Exception ex)
        {
            Program.Log("config.json 读取失败：" + ex.Message);
            // The defaults are not saved here, so an unparsable file stays on disk untouched for
            // the user to repair.
            return DefaultConfig();
        }
    }

    public static void Save(AppConfig config)
    {
        try
        {
            // 先把内存中的明文密码加密成 PasswordEnc 再写盘，磁盘上不出现明文。
            foreach (SessionItem s in config.Sessions) s.ProtectPassword();
            // ProtectPassword has already changed the in-memory items, clearing PasswordText, even
            // if this write then fails. Failures are only logged, and the caller gets no result.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(config, Options));
        }
        catch (Exception ex)
        {
            Program.Log("config.json 保存失败：" + ex.Message);
        }
    }

    private static AppConfig DefaultConfig()
    {
        return new AppConfig
        {
            PuttyPath = "",
            // 使用正常边距，不用负偏移裁剪。
            EmbedTopOffset = 0,
            Padding = 10,
            HideScrollbar = true,
            Sessions = new List<SessionItem>
            {
                new() { Name = "示例 · 开发机", Group = "示例", Host = "192.168.1.10", Port = 22, User = "root", Protocol = "ssh" },
                new() { Name = "示例 · 跳板机", Group = "示例", Host = "jump.example.com", Port = 2222, User = "ops", Protocol = "ssh" },
                new() { Name = "示例 · 本机终端", Group = "示例", Host = "127.0.0.1", Port = 23, Protocol = "telnet" }
            }
        };
    }
}
