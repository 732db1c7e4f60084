/*
 * Decrypts a Base64 string with Triple DES in CBC mode, using a key and IV given as ASCII text,
 * and returns the plaintext read as UTF-8. Encryption calls it with its checked 16-character key
 * and 8-character IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SellaVia.FrameworkGen.Utilities.Security.Cyptography
{
    /// <summary>
    /// Class responsible for decrypting data.
    /// </summary>
    internal sealed class Decryptor
    {
        public Decryptor() { }

        /// <summary>
        /// Decryption method.
        /// </summary>
        /// <param name="encryptedString">The string to decrypt</param>
        /// <param name="tripleDesKey">Key</param>
        /// <param name="tripleDesIV">Inisitialisation Vector</param>
        /// <returns>Decrypted string</returns>
        public string Decrypt(string encryptedString, string tripleDesKey, string tripleDesIV)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();

            // ASCII gives one byte per character, so the 8-character IV from Encryption yields
            // exactly the 8-byte Triple DES block size.
            tripleDes.IV = encoding.GetBytes(tripleDesIV);
            tripleDes.Key = encoding.GetBytes(tripleDesKey);
            tripleDes.Mode = CipherMode.CBC;

            byte[] inPutByteArray = Convert.FromBase64String(encryptedString);

            MemoryStream memStream = new MemoryStream(encryptedString.Length);
            CryptoStream cryptoStream = new CryptoStream(memStream, tripleDes.CreateDecryptor(), CryptoStreamMode.Write);

            cryptoStream.Write(inPutByteArray, 0, inPutByteArray.Length);
            // Decrypts the last block and strips its padding; without this the tail stays buffered
            // and the output is cut short.
            cryptoStream.FlushFinalBlock();

            byte[] outputBytes = new byte[memStream.Length];
            // Writing left the position at the end of the stream, so it must be rewound before
            // reading.
            memStream.Position = 0;

            memStream.Read(outputBytes, 0, (int)memStream.Length);
            cryptoStream.Close();

            return Encoding.UTF8.GetString(outputBytes);
        }
    }
}
