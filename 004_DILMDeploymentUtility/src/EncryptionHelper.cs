/*
 * Holds a shared Triple DES provider and a key made from a string literal's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

public static class EncryptionHelper
{
    private static readonly TripleDESCryptoServiceProvider _cryptoService = new TripleDESCryptoServiceProvider();
    private static readonly byte[] _key = Encoding.UTF8.GetBytes("your_secret_key_here");
}
