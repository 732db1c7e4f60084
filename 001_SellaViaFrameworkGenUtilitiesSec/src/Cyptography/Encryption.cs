using System;
using System.Security.Cryptography;

namespace SellaVia.FrameworkGen.Utilities.Security.Cyptography
{
    /// <summary>
    /// This class encapsulates the encryption and decryption of strings using the
    /// Triple DES cryptography provider.
    /// </summary>
    public sealed class Encryption
    {
        /// <summary>
        /// Both lengths count characters. Encryptor and Decryptor convert them as ASCII, so 8
        /// characters make an 8-byte vector the size of one block, and 16 make a 16-byte key.
        /// </summary>
        private const int INITIALISATION_VECTOR_LENGTH = 8;
        private const int ENCRYPTION_KEY_LENGTH = 16;
        private string _initialisationVector;
        /// <summary>
        /// Both stay null until their setters run, and the getters throw until then.
        /// </summary>
        private string _key;

        /// <summary>
        /// Creates a new instance. The initialisation vector and encryption key
        /// must be set through the properties before use.
        /// </summary>
        public Encryption() { }

        #region Methods

        /// <summary>
        /// This method encrypts a string based on the Triple DES implementation.
        /// Uses the key and initialisation vector set on this instance.
        /// </summary>
        /// <param name="stringToEncrypt">The string to be encrypted</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// Thrown when an invalid cryptopgraphic provider has been specified
        /// </exception>
        /// <returns>Encrypted string</returns>
        public string Encrypt(string stringToEncrypt)
        {
            string encryptedString = string.Empty;

            // Null or empty input returns an empty string without reading Key or
            // InitialisationVector, so no exception is raised even when they are unset.
            if (!string.IsNullOrEmpty(stringToEncrypt))
            {
                try
                {
                    Encryptor encryptor = new Encryptor();
                    // An unset key or vector throws ArgumentException from the property getters.
                    // Only CryptographicException is written to the console below; other
                    // exceptions pass through as they are.
                    encryptedString = encryptor.Encrypt(stringToEncrypt, Key, InitialisationVector);
                }
                catch (CryptographicException exc)
                {
                    Console.Write(exc.Message);
                    throw exc;
                }
            }

            return encryptedString;
        }

        /// <summary>
        /// This method decrypts a string that has been encrypted using the Triple
        /// DES encryption provider. Uses the key and initialisation vector
        /// set on this instance.
        /// </summary>
        /// <param name="stringToDecrypt">The string to be decrypted</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// Thrown when an invalid cryptopgraphic provider has been specified
        /// </exception>
        /// <returns>Decrypted string</returns>
        public string Decrypt(string stringToDecrypt)
        {
            string decryptedString = string.Empty;

            // As in Encrypt, null or empty input gives an empty string, so an empty value
            // round-trips.
            if (!string.IsNullOrEmpty(stringToDecrypt))
            {
                try
                {
                    Decryptor decryptor = new Decryptor();
                    // Input that is not base64 raises FormatException, which this catch does not
                    // handle.
                    decryptedString = decryptor.Decrypt(stringToDecrypt, Key, InitialisationVector);
                }
                catch (CryptographicException exc)
                {
                    Console.Write(exc.Message);
                    throw exc;
                }
            }

            return decryptedString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the value of the initialisation vector. Used in the Triple DES
        /// encryption method.
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the initialisation vector is not the required 8 characters long
        /// </exception>
        public string InitialisationVector
        {
            get
            {
                // Checked again on read because the field stays null when the setter was never
                // called.
                if (string.IsNullOrEmpty(_initialisationVector))
                {
                    ArgumentException exc = new ArgumentException("Initialisation vector has not been set");
                    Console.Write(exc.Message);
                    throw exc;
                }

                // Ensure that the initialisation string is 8 characters, as required
                if (_initialisationVector.Length != INITIALISATION_VECTOR_LENGTH)
                {

                    ArgumentException exc = new ArgumentException("Initialisation vector must be " + INITIALISATION_VECTOR_LENGTH + " characters long");
                    Console.Write(exc.Message);
                    throw exc;
                }

                return _initialisationVector;
            }
            // The length of value is read directly, so null raises NullReferenceException rather
            // than ArgumentException.
            set
            {
                // Ensure that the initialisation string is 8 characters, as required
                if (value.Length != INITIALISATION_VECTOR_LENGTH)
                {

                    ArgumentException exc = new ArgumentException("Initialisation vector must be " + INITIALISATION_VECTOR_LENGTH + " characters long");
                    Console.Write(exc.Message);
                    throw exc;
                }

                _initialisationVector = value;
            }
        }

        /// <summary>
        /// Gets or sets the value of the key, this is used in the Triple DES encryption
        /// method.
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the key is not the required 16 characters long.
        /// </exception>
        public string Key
        {
            get
            {
                if (string.IsNullOrEmpty(_key))
                {
                    ArgumentException exc = new ArgumentException("The encryption key has not been set");
                    Console.Write(exc.Message);
                    throw exc;
                }

                // Ensure that the key is 16 characters, as required
                if (_key.Length != ENCRYPTION_KEY_LENGTH)
                {
                    ArgumentException exc = new ArgumentException("The encryption key must be " + ENCRYPTION_KEY_LENGTH + " characters long");
                    Console.Write(exc.Message);
                    throw exc;
                }

                return _key;
            }
            // As with the vector, a null key raises NullReferenceException here.
            set
            {
                // Ensure that the key is 16 characters, as required
                if (value.Length != ENCRYPTION_KEY_LENGTH)
                {

                    ArgumentException exc = new ArgumentException("The encryption key must be " + ENCRYPTION_KEY_LENGTH + " characters long");
                    Console.Write(exc.Message);
                    throw exc;
                }

                _key = value;
            }
        }

        #endregion
    }
}
