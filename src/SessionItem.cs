/*
 * Holds one session entry as stored in config.json, with three password fields. PasswordText is a
 * hand-typed plaintext, PasswordEnc is the stored protected form, and Password exists only in
 * memory. ConfigStore.Load calls RestorePassword to fill Password, and Save calls ProtectPassword
 * first, so PasswordText is written only while it is non-null. EndPoint and Subtitle are derived
 * display strings.
 */
using System.Text.Json.Serialization;

namespace PuttyTab;

/// <summary>单个会话项：既可以是 SSH/Telnet 直连地址，也可以引用 PuTTY 已保存的会话。</summary>
public sealed class SessionItem
{
    /// <summary>会话名称。</summary>
    public string Name { get; set; } = "";

    /// <summary>分组名称，用于左侧会话列表的分组显示。</summary>
    public string Group { get; set; } = "";

    /// <summary>目标主机。</summary>
    public string Host { get; set; } = "";

    /// <summary>目标端口，默认 22。</summary>
    public int Port { get; set; } = 22;

    /// <summary>协议：ssh / telnet / raw / rlogin；选择「PuTTY会话」时忽略。</summary>
    public string Protocol { get; set; } = "ssh";

    /// <summary>登录用户名。</summary>
    public string User { get; set; } = "";

    /// <summary>密钥文件路径（可选）。</summary>
    public string KeyFile { get; set; } = "";

    /// <summary>已存在的 PuTTY 会话名；非空时优先使用 -load。</summary>
    public string PuttySession { get; set; } = "";

    /// <summary>附加到 putty.exe 后面的原始参数（高级选项，可空）。</summary>
    public string ExtraArgs { get; set; } = "";

    // ----- 持久化字段：config.json 里只保存密文；也可手工把明文密码写到 PasswordText。-----

    /// <summary>保存到 config.json 的加密密码。</summary>
    public string PasswordEnc { get; set; } = "";

    /// <summary>手工写入的明文密码；加载时会转为密文并清空。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PasswordText { get; set; }

    // ----- 运行时字段（不持久化）：连接时才会填充，避免明文驻留 config.json。 -----

    /// <summary>运行时明文密码（-pw 参数）；只有内存中有值时才生效。</summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    /// <summary>是否有可用于连接的密码。</summary>
    [JsonIgnore]
    public bool HasPassword => Password.Length > 0;

    /// <summary>连接地址的简短描述。</summary>
    [JsonIgnore]
    public string EndPoint => !string.IsNullOrWhiteSpace(Host)
        ? $"{Host}:{Port}" : !string.IsNullOrWhiteSpace(PuttySession) ? $"-load {PuttySession}" : "未设置地址";

    /// <summary>显示在会话列表中的说明文字。</summary>
    [JsonIgnore]
    public string Subtitle
    {
        get
        {
            string prefix = string.IsNullOrWhiteSpace(User) ? "" : User + "@";
            string detail = string.IsNullOrWhiteSpace(PuttySession)
                ? $"{Protocol}://{prefix}{EndPoint}" : $"PuTTY 会话 {PuttySession}";
            string group = string.IsNullOrWhiteSpace(Group) ? detail : $"[{Group}]  {detail}";
            return HasPassword ? $"{group}   ·   已存密码" : group;
        }
    }

    /// <summary>把 config.json 里的明文或密文密码转换为运行时明文密码。</summary>
    public void RestorePassword()
    {
        // A hand-typed plaintext wins over any stored PasswordEnc. PasswordEnc is cleared so the
        // next Save produces a fresh one from this password.
        if (!string.IsNullOrEmpty(PasswordText))
        {
            Password = PasswordText;
            PasswordText = null;
            PasswordEnc = "";
            return;
        }
        // Password stays empty when PasswordText is an empty string and PasswordEnc is empty too.
        Password = string.IsNullOrEmpty(PasswordEnc) ? "" : SecretStore.Unprotect(PasswordEnc);
        // When SecretStore.Unprotect yields an empty string, the stale PasswordEnc is dropped, so
        // the next Save writes no password for this item.
        if (Password.Length == 0) PasswordEnc = "";   // 密文已失效，清空它
    }

    /// <summary>保存前把运行时密码转成密文，并清空明文字段 PasswordText。</summary>
    public void ProtectPassword()
    {
        PasswordText = null;
        // An empty runtime password writes an empty PasswordEnc, which removes any previously
        // stored one.
        PasswordEnc = Password.Length == 0 ? "" : SecretStore.Protect(Password);
    }

    /// <summary>
    /// Shallow copy. Every property is a string, int or bool, so changing the copy's properties
    /// leaves the original untouched.
    /// </summary>
    public SessionItem Clone() => (SessionItem)MemberwiseClone();
}
