/*
 * Wraps the platform's AES and SHA-256 in static helpers that work on byte arrays. Encrypt and
 * Decrypt both hash whatever key bytes they get with the nested SHA256 class, so a key of any
 * length becomes a 32-byte AES-256 key. The same key and IV therefore give back the original bytes
 * on decryption. GenerateIV supplies a random IV that callers must keep and pass to both calls.
 */
namespace rc.Server
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    internal class Cryptography
    {
        /// <summary>
        /// Inside Cryptography this name hides System.Security.Cryptography.Aes, so the library
        /// type is always written out in full below.
        /// </summary>
        public class Aes
        {
            public static byte[] Encrypt(byte[] plainText, byte[] key, byte[] IV)
            {
                using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
                {
                    aesAlg.KeySize = 256;
                    // A SHA-256 digest is always 32 bytes, matching the 256-bit key size; a 5-byte
                    // key such as "hello" still yields a 32-byte key.
                    aesAlg.Key = SHA256.ComputeHash(key);
                    // The IV must be 16 bytes, the AES block size, or this setter throws.
                    aesAlg.IV = IV;
                    // PKCS7 always adds padding, so 20 plaintext bytes become 32 cipher bytes and
                    // exactly 16 also become 32.
                    aesAlg.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                    {
                        using (MemoryStream memoryStream = new MemoryStream(plainText))
                        {
                            // In Read mode, reading pulls plaintext through the encryptor, and
                            // CopyTo drains it through the final padded block.
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Read))
                            {
                                using (MemoryStream output = new MemoryStream())
                                {
                                    cryptoStream.CopyTo(output);
                                    return output.ToArray();
                                }
                            }
                        }
                    }
                }
            }

            public static byte[] Decrypt(byte[] cipherText, byte[] key, byte[] IV)
            {
                using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
                {
                    aesAlg.KeySize = 256;
                    aesAlg.Key = SHA256.ComputeHash(key);
                    aesAlg.IV = IV;
                    aesAlg.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                            {
                                // Ciphertext is pushed through the decryptor into memoryStream.
                                cryptoStream.Write(cipherText, 0, cipherText.Length);
                                // This processes the last block and strips the padding before
                                // ToArray; a wrong key or IV usually fails here with a padding
                                // error.
                                cryptoStream.FlushFinalBlock();
                                return memoryStream.ToArray();
                            }
                        }
                    }
                }
            }

            public static byte[] GenerateIV()
            {
                using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
                {
                    aesAlg.GenerateIV();
                    return aesAlg.IV;
                }
            }
        }

        public class SHA256
        {
            public static byte[] ComputeHash(byte[] plainText)
            {
                using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    // The result is always 32 bytes, whatever the input length.
                    return sha256.ComputeHash(plainText);
                }
            }
        }
    }
}
