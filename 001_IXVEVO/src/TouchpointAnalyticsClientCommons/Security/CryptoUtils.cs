/*
 * Encrypts and decrypts strings with AES, using one random 32-byte key per machine, and hashes
 * byte arrays and files. The key is stored in the common data folder, protected with DPAPI machine
 * scope. EncryptString and DecryptString each call InitEnigmaAlgorithm first, which loads or
 * creates the key once under a lock and keeps it in a static field. The stored text is the IV
 * followed by the cipher bytes, so decryption needs nothing but the key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Encryption of the data files: AES-256 with a key made once per machine and kept, protected for the
    /// machine, in the data folder.
    /// </summary>
    public static class CryptoUtils
    {
        private static readonly object KeyLock = new object();
        /// <summary>
        /// Set once by InitEnigmaAlgorithm and only read afterwards.
        /// </summary>
        private static byte[] _key;

        private static string KeyFilePath => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "enigma.key");

        /// <summary>
        /// Loads the machine key, making it on first use.
        /// </summary>
        public static void InitEnigmaAlgorithm()
        {
            lock (KeyLock)
            {
                // Once the key is loaded, later calls return at once, so every encrypt or decrypt
                // can call this cheaply.
                if (_key != null) return;
                if (File.Exists(KeyFilePath))
                {
                    // With machine scope, any account on this machine can unprotect the key, so
                    // separate processes share it; a copy of the file cannot be unprotected on
                    // another machine.
                    _key = ProtectedData.Unprotect(File.ReadAllBytes(KeyFilePath), null, DataProtectionScope.LocalMachine);
                    return;
                }
                // 32 random bytes make the cipher AES-256.
                byte[] key = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath));
                File.WriteAllBytes(KeyFilePath, ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine));
                // Set only after the file is written, so a failed write leaves no key in memory.
                _key = key;
            }
        }

        /// <summary>
        /// Base64 of the random IV followed by the cipher text.
        /// </summary>
        public static string EncryptString(string plainText)
        {
            InitEnigmaAlgorithm();
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                // A fresh IV on each call, so the same text encrypts to different output each
                // time.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // With the default 16-byte IV and PKCS7 padding, "abc" pads to one 16-byte
                    // block, giving 32 bytes, or 44 Base64 characters. Null is encrypted as empty
                    // text, which is also one padded block.
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            InitEnigmaAlgorithm();
            // Trim drops whitespace around the text, such as a trailing line break read from a
            // file.
            byte[] data = Convert.FromBase64String(cipherText.Trim());
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                // BlockSize is 128 bits, so the first 16 bytes are the IV that EncryptString put
                // in front.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        public static string HashWithSha512AndSalt(byte[] data, byte[] salt)
        {
            using (SHA512 sha = SHA512.Create())
            {
                // The salt goes after the data; the 64-byte digest comes back as 88 Base64
                // characters.
                byte[] salted = new byte[data.Length + salt.Length];
                Buffer.BlockCopy(data, 0, salted, 0, data.Length);
                Buffer.BlockCopy(salt, 0, salted, data.Length, salt.Length);
                return Convert.ToBase64String(sha.ComputeHash(salted));
            }
        }

        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Reads the file as a stream and returns its 32-byte SHA-256 digest as 44 Base64
                // characters.
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }
    }
}
