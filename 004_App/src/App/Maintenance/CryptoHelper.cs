using System;
using System.Security.Cryptography;
using System.Text;

namespace App.Maintenance;

/// <summary>
/// 本地缓存文件的 DES 加解密（JSON 与 MD5 见 <see cref="ApiClient"/>）
/// </summary>
internal class CryptoHelper
{
    internal static string EncryptDes(string text)
    {
        byte[] key = Encoding.UTF8.GetBytes(AppConstants.CombinedValueB);
        using DES des = DES.Create();
        using ICryptoTransform encryptor = des.CreateEncryptor(key, key);
        byte[] input = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(input, 0, input.Length));
    }

    internal static string DecryptDes(string text)
    {
        byte[] key = Encoding.UTF8.GetBytes(AppConstants.CombinedValueB);
        using DES des = DES.Create();
        using ICryptoTransform decryptor = des.CreateDecryptor(key, key);
        byte[] input = Convert.FromBase64String(text);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(input, 0, input.Length));
    }
}
