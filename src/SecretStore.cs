using System;
using System.Security.Cryptography;
using System.Text;

namespace PuttyTab;

/// <summary>用当前 Windows 账号的 DPAPI 加密/解密密码，密文以 Base64 文本保存。</summary>
internal static class SecretStore
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>无法解密（换了账号、密文损坏）时返回空串。</summary>
    public static string Unprotect(string cipher)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            return "";
        }
    }
}
