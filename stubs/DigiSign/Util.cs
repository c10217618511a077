// Stand-in for the signing component's Util: Encrypt, which Program.cs uses to make the licence
// key it hands to VFPDigiSign.KEY. The stand-in keeps KEY as given and never reads it back.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DigiSign
{
    public static class Util
    {
        public static string enKey = "eDriver.DigiSign";

        /// <summary>
        /// AES-CBC with a key hashed from key and a random IV; gives base64 of IV and cipher text.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
