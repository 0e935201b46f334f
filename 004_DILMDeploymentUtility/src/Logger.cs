/*
 * Round-trips the text in data through AES entirely in memory. LogManaged creates one AesManaged
 * instance only to get a random key and IV, Log encrypts the string with them into a byte array,
 * and Unlog decrypts those bytes back into a string with the same pair. The decrypted string is
 * not returned or stored, and nothing is written outside memory streams.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DILMDeploymentUtility
{
    class Logger
    {
        internal string data { get; set; }

        internal void Log()
        {
            LogManaged(data);
        }

        static void LogManaged(string raw)
        {
            try
            {
                using (AesManaged fc = new AesManaged())
                {
                    // Key and IV are read from the same instance for both calls, because
                    // decryption only recovers the text with the pair used to encrypt it.
                    Unlog(Log(raw, fc.Key, fc.IV), fc.Key, fc.IV);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        static byte[] Log(string plainText, byte[] Key, byte[] IV)
        {
            byte[] encrypted;
            using (AesManaged fc = new AesManaged())
            {
                ICryptoTransform encryptor = fc.CreateEncryptor(Key, IV);
                using (MemoryStream stream = new MemoryStream())
                {
                    using (CryptoStream aESStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(aESStream))
                        {
                            streamWriter.Write(plainText);
                        }
                        // ToArray runs after the StreamWriter is disposed, which flushes the
                        // CryptoStream and writes the final padded block; MemoryStream.ToArray
                        // still works after that disposal closes the stream.
                        encrypted = stream.ToArray();
                    }
                }
            }
            return encrypted;
        }

        static string Unlog(byte[] cipherText, byte[] Key, byte[] IV)
        {
            string decrypted = null;
            using (AesManaged fc = new AesManaged())
            {
                ICryptoTransform decryptor = fc.CreateDecryptor(Key, IV);
                using (MemoryStream stream = new MemoryStream(cipherText))
                {
                    using (CryptoStream aESStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(aESStream))
                        {
                            // ReadToEnd drains the CryptoStream, which strips the padding added
                            // during encryption.
                            decrypted = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            return decrypted;
        }
    }
}
