/*
 * Tests the Encryption class in three ways: a fixed key and vector give a known ciphertext that
 * decrypts back, decrypting under another key fails, and wrong key or vector lengths are rejected.
 * Most tests build their instance through NewEncryption, which sets the shared vector.
 */
using System;
using System.Security.Cryptography;
using SellaVia.FrameworkGen.Utilities.Security.Cyptography;
using Xunit;

namespace SellaVia.FrameworkGen.Utilities.Security.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// The key has 16 characters and the vector 8; the last test shows that a key one character
        /// shorter and a vector one character longer are rejected.
        /// </summary>
        private const string KEY = "0123456789abcdef";
        private const string VECTOR = "12345678";

        private static Encryption NewEncryption(string key)
        {
            Encryption encryption = new Encryption();
            encryption.Key = key;
            encryption.InitialisationVector = VECTOR;
            return encryption;
        }

        [Fact]
        public void EncryptGivesTheKnownAnswerAndDecryptGivesTheTextBack()
        {
            Encryption encryption = NewEncryption(KEY);

            // The text holds a non-ASCII character, so this known answer also depends on how text
            // is turned into bytes.
            Assert.Equal("1VD7VjrYh+U=", encryption.Encrypt("h\u00e9llo"));
            Assert.Equal("h\u00e9llo", encryption.Decrypt("1VD7VjrYh+U="));
        }

        [Fact]
        public void DecryptWithAnotherKeyThrows()
        {
            string encrypted = NewEncryption(KEY).Encrypt("h\u00e9llo");

            Assert.Throws<CryptographicException>(() => NewEncryption("fedcba9876543210").Decrypt(encrypted));
        }

        [Fact]
        public void KeyAndVectorMustHaveTheirLengthsAndBeSetExceptForEmptyText()
        {
            Encryption encryption = new Encryption();

            Assert.Throws<ArgumentException>(() => encryption.Key = "0123456789abcde");
            Assert.Throws<ArgumentException>(() => encryption.InitialisationVector = "123456789");
            // With no valid key or vector accepted above, encrypting non-empty text throws, while
            // empty text passes straight through both ways.
            Assert.Throws<ArgumentException>(() => encryption.Encrypt("h\u00e9llo"));
            Assert.Equal(string.Empty, encryption.Encrypt(string.Empty));
            Assert.Equal(string.Empty, encryption.Decrypt(string.Empty));
        }
    }
}
