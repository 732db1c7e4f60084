using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SellaVia.FrameworkGen.Utilities.Security.Cyptography
{
    /// <summary>
    /// Class responsible for encrypting data.
    /// </summary>
    internal sealed class Encryptor
    {
        public Encryptor() { }

        /// <summary>
        /// Encrypts data with the Triple DES key and initialisation vector supplied.
        /// </summary>
        /// <param name="stringToEncrypt">String to encrypt</param>
        /// <param name="tripleDesKey">Triple Des key</param>
        /// <param name="tripleDesIV">Triple Des IV</param>
        /// <returns>Encrypted string</returns>
        public string Encrypt(string stringToEncrypt, string tripleDesKey, string tripleDesIV)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();

            // Key and vector become bytes as ASCII, one byte per character, so an 8-character
            // vector fills the 8-byte block and a 16-character key gives a 16-byte key. Characters
            // outside ASCII become '?'.
            tripleDes.IV = encoding.GetBytes(tripleDesIV);
            tripleDes.Key = encoding.GetBytes(tripleDesKey);
            tripleDes.Mode = CipherMode.CBC;

            MemoryStream memStream = new MemoryStream(stringToEncrypt.Length * 2);
            CryptoStream cryptoStream = new CryptoStream(memStream, tripleDes.CreateEncryptor(), CryptoStreamMode.Write);

            // The text itself is UTF-8, and Decryptor must read it back the same way.
            byte[] inputBytes = UTF8Encoding.UTF8.GetBytes(stringToEncrypt);

            cryptoStream.Write(inputBytes, 0, inputBytes.Length);
            // Writes the last block with its padding, so the output is always whole 8-byte blocks:
            // 5 input bytes give 8, and 8 give 16.
            cryptoStream.FlushFinalBlock();

            byte[] encryptedBytes = new byte[memStream.Length];
            // Rewind, since writing left the position at the end.
            memStream.Position = 0;
            memStream.Read(encryptedBytes, 0, (int)memStream.Length);
            cryptoStream.Close();

            return Convert.ToBase64String(encryptedBytes);
        }
    }
}
