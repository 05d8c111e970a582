using System;
using System.Security.Cryptography;

namespace Intuit.FenriVex.FactsEngine.Crypto
{
    /// <summary>
    /// The format of the engine's config, query and cache files: AES with the key below, a random IV
    /// written ahead of the encrypted data.
    /// </summary>
    public class CryptUtil
    {
        private static readonly byte[] Key =
        {
            0x4B, 0x19, 0xE2, 0x7A, 0x90, 0x3D, 0xC5, 0x16, 0x58, 0xAF, 0x21, 0x6E, 0xD4, 0x0B, 0x97, 0x33,
            0xF8, 0x62, 0x1C, 0xB9, 0x45, 0x8E, 0x07, 0xDA, 0x6B, 0x30, 0xC1, 0x5F, 0x84, 0x2D, 0xE9, 0x76
        };

        public byte[] EncryptData(byte[] data)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                byte[] result = new byte[aes.IV.Length + encrypted.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(encrypted, 0, result, aes.IV.Length, encrypted.Length);
                return result;
            }
        }

        /// <summary>
        /// Data that is not in this format throws a CryptographicException.
        /// </summary>
        public byte[] DecryptData(byte[] data)
        {
            using (Aes aes = CreateAes())
            {
                // The IV is one block long, and so is each piece of the encrypted data.
                int ivLength = aes.IV.Length;
                if (data.Length <= ivLength || (data.Length - ivLength) % ivLength != 0)
                {
                    throw new CryptographicException("The data is not an IV followed by whole encrypted blocks");
                }

                byte[] iv = new byte[ivLength];
                Buffer.BlockCopy(data, 0, iv, 0, ivLength);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, ivLength, data.Length - ivLength);
                }
            }
        }

        private static Aes CreateAes()
        {
            // A new Aes instance has a random IV.
            Aes aes = Aes.Create();
            aes.Key = Key;
            return aes;
        }
    }
}
