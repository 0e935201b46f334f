/*
 * Encrypts and decrypts strings with a password. Encrypt encodes the text as UTF-8 and hashes the
 * password with SHA-256 to 32 bytes. The private overload then derives an AES key and IV from that
 * hash and encrypts in CBC mode, and the result is returned as Base64. Decrypt reverses each step:
 * Base64 decode, the same hashing and derivation, decryption, then UTF-8 decode. A round trip
 * works only because both sides derive the key and IV in exactly the same way.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DILMDeploymentUtility
{
    internal class Cipher
    {
        internal static string Encrypt(string plainText, string password)
        {
            // Null text yields null instead of an exception, and a null password is treated as an
            // empty string.
            if (plainText == null) return null;
            if (password == null) password = string.Empty;

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            return System.Convert.ToBase64String(Encrypt(plainTextBytes, passwordBytes));
        }

        internal static string Decrypt(string encryptedText, string password)
        {
            if (encryptedText == null) return null;
            if (password == null) password = string.Empty;

            // Text that is not valid Base64 makes FromBase64String throw FormatException before
            // any decryption starts.
            byte[] encryptedTextBytes = System.Convert.FromBase64String(encryptedText);
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            var bytes = Decrypt(encryptedTextBytes, passwordBytes);

            return Encoding.UTF8.GetString(bytes);
        }

        private static byte[] Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            var saltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    // PBKDF2 with 1000 iterations runs over the hashed password, not the raw one.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);

                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    // The key is the first 32 bytes (256 / 8) from the derived stream and the IV
                    // the next 16 (128 / 8). Decrypt must request them in this same order.
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    // With the default PKCS7 padding the output grows to the next multiple of 16
                    // above the input length. A 5-byte text becomes 16 bytes, and a 16-byte text
                    // becomes 32 bytes, which is 44 Base64 characters.
                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing writes the final padded block. MemoryStream.ToArray still works
                        // on the closed stream.
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        private static byte[] Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;
            var saltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);

                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    // The decryptor also runs in write mode, and closing the stream removes the
                    // padding before the bytes are read back.
                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }

                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }
    }
}
