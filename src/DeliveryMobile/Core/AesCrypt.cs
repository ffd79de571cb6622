/*
 * Encrypts and decrypts strings for local storage with AES in CBC mode with PKCS7 padding. The key
 * for each call is the SHA-256 hash of a key string, so any key text yields a 32-byte key.
 * EncryptString puts a freshly generated IV before the ciphertext and Base64-encodes the whole,
 * and DecryptString splits that layout apart again. DecryptRijndael reads an older layout that
 * stores no IV. The one-argument overloads use the built-in local key, and both decrypt paths
 * return null on any failure instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DeliveryMobile
{
    /// <summary>
    /// Симметричное шифрование хранимых данных: Base64(IV[16] + AES-256-CBC/PKCS7), ключ SHA256(строка ключа)
    /// </summary>
    public static class AesCrypt
    {
        // Ключ локального хранилища (хранится перевернутым)
        private static string LocalKey => UtilShared.ReverseString("yeK.egarotSlacoL.eliboMyreviled");

        public static string EncryptString(string plain)
        {
            // Uses the built-in local key, so the value can be read back only by DecryptString
            // with that same key.
            return EncryptString(plain, LocalKey);
        }

        private static string EncryptString(string plain, string key)
        {
            // A null input comes back as null. An empty string still encrypts, giving 16 IV bytes
            // plus one padding block.
            if (plain == null)
                return null;

            using (var aes = Create(key))
            {
                // A new random IV on every call makes equal plaintexts encrypt differently, so the
                // IV has to be stored with the ciphertext.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var data = Encoding.UTF8.GetBytes(plain);
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    // The layout is the IV first, then the ciphertext. For example, 5 UTF-8 bytes
                    // pad to one 16-byte block, giving 32 bytes, which is 44 Base64 characters.
                    var result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        public static string DecryptString(string cipher)
        {
            return DecryptString(cipher, LocalKey);
        }

        /// <summary>
        /// Расшифровка; null, если строка пуста или не расшифровывается этим ключом
        /// </summary>
        public static string DecryptString(string cipher, string key)
        {
            if (UtilShared.IsNull(cipher))
                return null;

            try
            {
                var data = Convert.FromBase64String(cipher);
                // Data of 16 bytes or less can hold only an IV and no cipher block, so it is
                // rejected before any decryption.
                if (data.Length <= 16)
                    return null;

                using (var aes = Create(key))
                {
                    var iv = new byte[16];
                    Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // Only the bytes after the 16-byte IV are decrypted, and a PKCS7 padding
                        // mismatch throws into the catch below.
                        var plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch
            {
                // Bad Base64, padding errors and any other exception all give null, the same
                // answer as an empty input.
                return null;
            }
        }

        /// <summary>
        /// Расшифровка значений старых версий (Rijndael без вектора в сообщении: IV = первые 16 байт ключа)
        /// </summary>
        public static string DecryptRijndael(string cipher)
        {
            if (UtilShared.IsNull(cipher))
                return null;

            try
            {
                var data = Convert.FromBase64String(cipher);
                using (var aes = Create(LocalKey))
                {
                    var iv = new byte[16];
                    // Legacy values store no IV, so the first 16 bytes of the hashed key serve as
                    // the IV and the whole decoded buffer is treated as ciphertext.
                    Buffer.BlockCopy(aes.Key, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static Aes Create(string key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A null key is hashed as an empty string, so a key is always set. The 32-byte SHA-256
            // output selects AES-256.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
            return aes;
        }
    }
}
