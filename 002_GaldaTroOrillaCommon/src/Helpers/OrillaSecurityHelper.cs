/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, using a built-in passphrase as the key
 * and an IV derived from a caller-supplied string. Encrypt returns Base64 ciphertext and Decrypt
 * expects that same Base64 form, so both sides must pass the same IV string for a round trip. The
 * IV string is hashed with SHA-256 and part of the hex text becomes the 16 IV bytes. The
 * passphrase is UTF-8 encoded and padded with zero bytes to 32 when shorter.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FrameworkClasses.Helpers;

namespace GaldaTro.Orilla.Common.Helpers
{
    public static class OrillaSecurityHelper
    {
        /// <summary>
        /// This is the key for every call, so changing it makes all data encrypted before the
        /// change undecryptable.
        /// </summary>
        private const string StaticPassword = "<static-password>";

        public static string Encrypt(string s, string ivString)
        {
            var ivBytes = GetIV(ivString);

            return OpenSSLEncrypt(s, StaticPassword, ivBytes);
        }

        public static string Decrypt(string encrypted, string ivString)
        {
            var ivBytes = GetIV(ivString);

            return OpenSSLDecrypt(encrypted, StaticPassword, ivBytes);
        }

        /// <summary>
        /// Null is hashed as the empty string, so a null IV string and an empty one produce the
        /// same IV.
        /// </summary>
        private static byte[] GetIV(string ivString)
        {
            // take 16 characters of the SHA256 hex hash for ivBytes

            var iv = HashHelper.GetSha256HexStringOfString(ivString ?? string.Empty, new UTF8Encoding(true));

            // Hex digits are ASCII, so 16 characters always give exactly 16 bytes, one 128-bit
            // block. The IV is therefore hex text, not raw hash bytes.
            return Encoding.UTF8.GetBytes(iv.Substring(
                14, // start at index 14
                16 // take 16 characters
                ));
        }

        /// <summary>
        /// A shorter key is copied into a 32-byte array with zeros after it; for example, a 10-byte
        /// key is followed by 22 zero bytes. Keys of 32 bytes or more are returned as they are.
        /// </summary>
        private static byte[] GetKeyBytes(string key)
        {
            var retVal = Encoding.UTF8.GetBytes(key);

            if (retVal.Length < 32)
            {
                var padded = new byte[32]; // default to zeroes if key is too short
                Buffer.BlockCopy(retVal, 0, padded, 0, retVal.Length);
                retVal = padded;
            }

            return retVal;
        }

        private static string OpenSSLEncrypt(string s, string key, byte[] iv)
        {
            var keyBytes = GetKeyBytes(key);

            // The passphrase bytes are used directly as the AES key, with no salt or
            // key-derivation step.
            return EncryptStringFromBytes_Aes(s, keyBytes, iv);
        }

        private static string OpenSSLDecrypt(string encrypted, string key, byte[] iv)
        {
            var keyBytes = GetKeyBytes(key);

            // Text that is not valid Base64 throws FormatException here, before any decryption
            // starts.
            var b = Convert.FromBase64String(encrypted);
            return DecryptStringFromBytes_Aes(b, keyBytes, iv);
        }

        private static string EncryptStringFromBytes_Aes(string text, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (text == null)
            {
                // Null text throws, but empty text is accepted and encrypts to one full PKCS7
                // padding block of 16 bytes.
                throw new ArgumentNullException("text");
            }
            if (key == null || key.Length == 0)
            {
                throw new ArgumentNullException("key");
            }
            if (iv == null || iv.Length == 0)
            {
                throw new ArgumentNullException("iv");
            }

            string cyphertext;
            // Create a RijndaelManaged object
            // with the specified key and IV.
            var rijAlg = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, KeySize = 256, BlockSize = 128, Key = key, IV = iv };

            // Create an encryptor to perform the stream transform.
            var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

            // Create the streams used for encryption.
            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // StreamWriter encodes as UTF-8 without a byte order mark. Disposing it and
                    // the CryptoStream flushes the final padded block, so ToArray must come after
                    // both using blocks.
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(text);
                    }
                }

                // ToArray still works here because msEncrypt has not been disposed yet, even
                // though the CryptoStream that closed it has.
                cyphertext = Convert.ToBase64String(msEncrypt.ToArray());
            }

            // Return the encrypted bytes from the memory stream.
            return cyphertext;
        }

        private static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length == 0)
            {
                // Empty ciphertext is rejected here, unlike empty plaintext on the encrypt side,
                // since valid output is never empty.
                throw new ArgumentNullException("cipherText");
            }
            if (key == null || key.Length == 0)
            {
                throw new ArgumentNullException("key");
            }
            if (iv == null || iv.Length == 0)
            {
                throw new ArgumentNullException("iv");
            }

            string plaintext;


            // Create an RijndaelManaged object
            // with the specified key and IV.
            var rijAlg = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, KeySize = 256, BlockSize = 128, Key = key, IV = iv };

            // Create a decrytor to perform the stream transform.
            var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

            // Create the streams used for decryption.
            using (var msDecrypt = new MemoryStream(cipherText))
            {
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    // The reader decodes UTF-8 to match the writer. A wrong key or IV typically
                    // surfaces as a CryptographicException for bad padding during ReadToEnd.
                    using (var srDecrypt = new StreamReader(csDecrypt))
                    {

                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }

            return plaintext;
        }
    }
}
