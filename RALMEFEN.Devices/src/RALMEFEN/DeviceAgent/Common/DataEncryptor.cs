using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Protects stored data with AES; the key is derived from the machine and user name, so the
    /// text only decrypts for the same account on the same machine.
    /// </summary>
    public static class DataEncryptor
    {
        private static byte[] Key => Rfc2898DeriveBytes.Pbkdf2(Environment.MachineName + "\\" + Environment.UserName,
            Encoding.UTF8.GetBytes("RALMEFEN.DeviceAgent"), 10000, HashAlgorithmName.SHA256, 32);

        public static string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string text)
        {
            var data = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
