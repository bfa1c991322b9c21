// Stand-in for the product's crypto helpers (namespaces utilities and CryptoUtilities): a salted SHA-256
// hash, and the mailbox cipher as AES with this stand-in's own key (the mailbox's key handling is not
// rebuilt), a random IV kept before the cipher text.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace utilities
{
    public static class HashUtility
    {
        private const int SaltLength = 16;

        /// <summary>
        /// The salt (a fresh random one when none is given) followed by SHA-256 of salt and data.
        /// </summary>
        public static byte[] ComputeHashWithSalt(byte[] data, byte[] salt)
        {
            if (salt == null)
            {
                salt = new byte[SaltLength];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(salt);
                }
            }

            using (var sha = SHA256.Create())
            {
                return salt.Concat(sha.ComputeHash(salt.Concat(data).ToArray())).ToArray();
            }
        }

        public static bool VerifyHashWithSalt(byte[] saltedHash, byte[] data)
        {
            byte[] salt = saltedHash.Take(saltedHash.Length - 32).ToArray();
            return ComputeHashWithSalt(data, salt).SequenceEqual(saltedHash);
        }
    }
}

namespace CryptoUtilities
{
    public class MBoxCipher
    {
        private static readonly MBoxCipher _instance = new MBoxCipher();
        private readonly byte[] _key;

        private MBoxCipher()
        {
            using (var sha = SHA256.Create())
            {
                _key = sha.ComputeHash(Encoding.UTF8.GetBytes("USMTUtils stand-in mailbox key"));
            }
        }

        public static MBoxCipher GetInstance()
        {
            return _instance;
        }

        public byte[] Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(_key, aes.IV))
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                return aes.IV.Concat(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length)).ToArray();
            }
        }

        /// <summary>
        /// The plain bytes; null for data it cannot read.
        /// </summary>
        public byte[] Decrypt(byte[] cipherBytes)
        {
            try
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(_key, cipherBytes.Take(16).ToArray()))
                {
                    return decryptor.TransformFinalBlock(cipherBytes, 16, cipherBytes.Length - 16);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class SecureStringExtensions
    {
        public static SecureString StringToSecureString(this string text)
        {
            if (text == null)
            {
                return null;
            }

            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        public static string SecureStringToString(this SecureString secure)
        {
            if (secure == null)
            {
                return null;
            }

            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
