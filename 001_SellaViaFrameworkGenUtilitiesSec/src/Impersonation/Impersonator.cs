using System;
using System.Configuration;
using System.Security.Principal;
using SellaVia.FrameworkGen.Utilities.Security.Cyptography;

namespace SellaVia.FrameworkGen.Utilities.Security.Impersonation
{
    /// <summary>
    /// Runs code as the Windows account named in application settings or passed in.
    /// UndoImpersonateUser reverts the identity, disposes it and closes the token handles.
    /// </summary>
    public class Impersonator
    {
        #region Constants and Variables

        /// <summary>
        /// Every setting name except the CredentialsEncrypted one is read with AppSettingsKeyPrefix
        /// in front, e.g. prefix "ClientA." reads "ClientA.Entities_Impersonation.Enabled".
        /// </summary>
        private const string ENCRYPTION_KEY_KEY_NAME = "Entities_EncryptionKey";
        /// <summary>
        /// Read without the prefix, so one value applies to every prefix.
        /// </summary>
        private const string IMPERSONATION_CREDENTITALS_ENCRYPTED_KEY_NAME = "Entities_Impersonation.CredentialsEncrypted";
        private const string IMPERSONATION_ENABLED_KEY_NAME = "Entities_Impersonation.Enabled";
        private const string IMPERSONATION_DOMAIN_KEY_NAME = "Entities_Impersonation.Domain";
        private const string IMPERSONATION_USER_NAME_KEY_NAME = "Entities_Impersonation.UserName";
        private const string IMPERSONATION_PASSWORD_KEY_NAME = "Entities_Impersonation.Password";

        /// <summary>
        /// LogonUser and DuplicateToken write these fields through ref, bypassing the properties.
        /// </summary>
        private IntPtr _tokenHandle;
        private IntPtr _dupeTokenHandle;
        private WindowsImpersonationContext _impersonatedUser;
        private string _error;
        private bool _isImpersonating;
        private string _initialisationVector = string.Empty;
        private string _appSettingsKeyPrefix = string.Empty;

        #endregion

        #region Constructors, Destructor, and Overloaded Operators

        public Impersonator()
        {
        }

        /// <summary>
        /// Creates a new Impersonator
        /// </summary>
        /// <param name="appSettingsKeyPrefix">Prefix for the settings e.g. a client name ( " ClientName.")</param>
        public Impersonator(string appSettingsKeyPrefix)
        {
            // The prefix is concatenated as it is, so it must carry its own separator, such as a
            // trailing dot.
            AppSettingsKeyPrefix = appSettingsKeyPrefix;
        }
        #endregion

        #region Methods

        /// <summary>
        /// This method  will impersonate the user account specified in
        /// the configuration settings for the cuurent application.
        /// </summary>
        /// <exception cref="SellaVia.FrameworkGen.Utilities.Security.Impersonation.ImpersonatorException">
        /// Thrown when impersonation does not succeed.
        /// </exception>
        /// <returns>True is the impersonation is succesful</returns>
        public bool ImpersonateUser()
        {
            // An empty vector only works with plain credentials. When credentials are encrypted,
            // the Encryption setter rejects it for not being 8 characters and this call throws
            // ImpersonatorException.
            return ImpersonateUser(string.Empty);
        }

        /// <summary>
        /// This method  will impersonate the user account specified in
        /// the configuration settings for the cuurent application.
        /// With encrypted credentials config settings this method
        /// will decrypt the username and password to be impersonated with
        /// a key specified in the configs and the initialisationVector param,
        /// and the same initialisation vector must have also been
        /// used to encrypt the credentials in the configuration settings.
        /// </summary>
        /// <param name="initialisationVector">Initialisation vector to decrypt the credentials</param>
        /// <exception cref="SellaVia.FrameworkGen.Utilities.Security.Impersonation.ImpersonatorException">
        /// Thrown when impersonation does not succeed.
        /// </exception>
        /// <returns>True is the impersonation is succesful</returns>
        public bool ImpersonateUser(string initialisationVector)
        {
            bool isImpersonated = false;

            // Read outside the try: a missing or non-boolean Enabled setting escapes as
            // ConfigurationErrorsException, not ImpersonatorException.
            if (ImpersonationEnabled)
            {
                try
                {
                    // Must be stored before Domain, UserName and Password are read, because their
                    // decryption takes the vector from this field.
                    InitalisationVector = initialisationVector;
                    // Each of the three settings checks CredentialsEncrypted and decrypts on its
                    // own. An ImpersonatorException from CallImpersonation is wrapped again by the
                    // catch below.
                    isImpersonated = CallImpersonation(Domain, UserName, Password);
                }
                catch (Exception exc)
                {
                    throw new ImpersonatorException("Unable to perform impersonation as unable to get details of the account to impersonate from configured settings.", exc);
                }
            }

            // False when impersonation is disabled; no logon is attempted.
            return isImpersonated;
        }

        /// <summary>
        /// This method  will impersonate the user account specified in the
        /// parameters supplied to the method. User impersonation will only
        /// take place if it is enabled.
        /// </summary>
        /// <exception cref="SellaVia.FrameworkGen.Utilities.Security.Impersonation.ImpersonatorException">
        /// Thrown when impersonation does not succeed.
        /// </exception>
        /// <returns>True is the impersonation is succesful</returns>
        public bool ImpersonateUser(string domain, string userName, string password)
        {
            bool isImpersonated = false;

            if (ImpersonationEnabled)
            {
                try
                {
                    // These values are used as given and never decrypted, whatever
                    // CredentialsEncrypted says.
                    isImpersonated = CallImpersonation(domain, userName, password);
                }
                catch (Exception exc)
                {
                    throw new ImpersonatorException("Unable to perform impersonation, check the credentials are correct.", exc);
                }
            }
            return isImpersonated;
        }

        /// <summary>
        /// This function will impersonate and of the account details passed in
        /// </summary>
        private bool CallImpersonation(string domain, string userName, string password)
        {
            try
            {
                // DoImpersonation catches everything raised inside its try, so what reaches these
                // catches comes from reading the Enabled setting.
                return DoImpersonation(domain, userName, password);
            }
            catch (ConfigurationErrorsException exc)
            {
                throw new ImpersonatorException("Unable to perform impersonation due to badly configured settings", exc);
            }
            catch (Exception exc)
            {
                throw new ImpersonatorException("Unable to perform impersonation - see inner exception for details", exc);
            }
        }

        /// <summary>
        /// Do impersonation of user
        /// </summary>
        /// <param name="domain">domain</param>
        /// <param name="userName">username</param>
        /// <param name="password">password</param>
        /// <returns></returns>
        private bool DoImpersonation(string domain, string userName, string password)
        {
            // When the setting is disabled this stays true, so the method returns true and sets
            // IsImpersonating.
            bool success = true;

            if (ImpersonationEnabled)
            {
                // Cleared on every attempt, so Error only describes the latest one.
                Error = string.Empty;
                string starting, ending;
                starting = string.Empty;
                ending = string.Empty;
                TokenHandle = new IntPtr(0);
                DupeTokenHandle = new IntPtr(0);

                try
                {
                    // Zeroed so that UndoImpersonateUser's zero checks only close handles from
                    // this attempt.
                    TokenHandle = IntPtr.Zero;
                    DupeTokenHandle = IntPtr.Zero;

                    bool returnValue = ImpersonateWindowsIdentity.LogonUser(userName, domain, password, 2, 0, ref _tokenHandle);
                    if (false == returnValue)
                    {
                        // Read straight after LogonUser, before another platform call can
                        // overwrite the last error. This relies on SetLastError on the import.
                        int ret = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                        // Error is the only place the failure reason survives, because the throw
                        // below is caught in this method and becomes a false result. If
                        // GetErrorMessage throws, Error stays empty.
                        Error = String.Format("LogonUser failed with error code : {0}", ret) + String.Format("\nError: [{0}] {1}\n", ret, ImpersonateWindowsIdentity.GetErrorMessage(ret));

                        const int errorAccessDenied = 5;
                        throw new System.ComponentModel.Win32Exception(errorAccessDenied);
                    }

                    // The current name is captured before impersonating so the switch can be
                    // checked afterwards.
                    starting = WindowsIdentity.GetCurrent().Name;
                    bool retVal = ImpersonateWindowsIdentity.DuplicateToken(TokenHandle, 2, ref _dupeTokenHandle);

                    if (false == retVal)
                    {
                        ImpersonateWindowsIdentity.CloseHandle(TokenHandle);
                        success = false;
                    }

                    NewId = new WindowsIdentity(DupeTokenHandle);
                    ImpersonatedUser = NewId.Impersonate();
                    ending = WindowsIdentity.GetCurrent().Name;

                    // An unchanged name counts as failure, so impersonating the account the
                    // process already runs as returns false and leaves IsImpersonating false.
                    // The context is active all the same, so it is released through
                    // UndoImpersonateUser, which acts only while IsImpersonating is true.
                    if (starting == ending)
                    {
                        IsImpersonating = true;
                        UndoImpersonateUser();
                        success = false;
                    }
                }
                catch
                {
                    success = false;
                }
            }
            // UndoImpersonateUser does nothing unless this is true.
            IsImpersonating = success;
            return success;
        }

        /// <summary>
        /// Returns current user to original.
        /// </summary>
        /// <returns>True if unimpersonation is successful</returns>
        public bool UndoImpersonateUser()
        {
            bool success = true;

            // Returns true without doing anything when disabled or not impersonating. Enabled is
            // read from the settings again on each call.
            if(ImpersonationEnabled && IsImpersonating)
            { 
                try
                {
                    string usr;

                    usr = WindowsIdentity.GetCurrent().Name;
                    // Restores the identity held before Impersonate. An unchanged name afterwards
                    // gives false, but the context and identity are still disposed, the handles
                    // closed and the flag cleared.
                    ImpersonatedUser.Undo();
                    string actual = WindowsIdentity.GetCurrent().Name;

                    if (actual == usr)
                    {
                        success = false;
                    }

                    if (TokenHandle != IntPtr.Zero)
                    {
                        ImpersonateWindowsIdentity.CloseHandle(TokenHandle);
                    }

                    if (DupeTokenHandle != IntPtr.Zero)
                    {
                        ImpersonateWindowsIdentity.CloseHandle(DupeTokenHandle);
                    }
                    ImpersonatedUser.Dispose();
                    NewId.Dispose();
                    IsImpersonating = false;
                }
                catch (Exception exc)
                {
                    throw exc;
                }
            }

            return success;
        }

        /// <summary>
        /// This method decrypts the username and password to be impersonated.
        /// </summary>
        /// <param name="stringToDecrypt">String to be decrypted</param>
        /// <returns>Decrypted string</returns>
        private string DecryptString(string stringToDecrypt)
        {
            string decryptedString = string.Empty;

            // A fresh Encryption is made for each value. The vector and key are set outside the
            // try, so a wrong length surfaces as ArgumentException rather than the message below.
            // The key setting must be 16 characters and the vector 8.
            Encryption crypto = new Encryption();
            crypto.InitialisationVector = InitalisationVector;
            crypto.Key = EncryptionKey;

            try
            {
                decryptedString = crypto.Decrypt(stringToDecrypt);
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to decrypt the credentials of the user to be impersonated retrieved from the config file. Check they are encrypted, and that the correct encryption key has been used.", exc);
            }

            return decryptedString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the app setting key prefix used when getting the settings
        /// </summary>
        public string AppSettingsKeyPrefix
        {
            get { return _appSettingsKeyPrefix; }
            set { _appSettingsKeyPrefix = value; }
        }

        /// <summary>
        /// Gets or sets token handle for impersonation
        /// </summary>
        public IntPtr TokenHandle
        {
            get { return _tokenHandle; }
            set
            {
                _tokenHandle = value;
            }
        }

        /// <summary>
        /// Gets or sets duplicate token handle used for impersonation
        /// </summary>
        public IntPtr DupeTokenHandle
        {
            get { return _dupeTokenHandle; }
            set
            {
                _dupeTokenHandle = value;
            }
        }

        /// <summary>
        /// Gets or sets WindowsIdentity used for impersonation
        /// </summary>
        public WindowsIdentity NewId { get; set; }

        /// <summary>
        /// Gets or sets impersonated user that is being impersonated
        /// </summary>
        public WindowsImpersonationContext ImpersonatedUser
        {
            get { return _impersonatedUser; }
            set { _impersonatedUser = value; }
        }

        /// <summary>
        /// Gets or sets exception error message
        /// </summary>
        public string Error
        {
            get { return _error; }
            set
            {
                _error = value;
            }
        }

        /// <summary>
        /// Gets value for whether impersonation is enabled or no
        /// </summary>
        private bool ImpersonationEnabled
        {
            get
            {
                bool success = false;
                if (ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_ENABLED_KEY_NAME] != null)
                {
                    // Boolean.TryParse ignores case and surrounding white space: "True" and "
                    // false " pass, while "1" or "yes" throw.
                    if (!Boolean.TryParse(ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_ENABLED_KEY_NAME], out success))
                    {
                        success = false;
                        throw new ConfigurationErrorsException("The configuration key '" + AppSettingsKeyPrefix + IMPERSONATION_ENABLED_KEY_NAME + "' should have a boolean value.");
                    }
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration key '" + AppSettingsKeyPrefix + IMPERSONATION_ENABLED_KEY_NAME + "' could not be found.");
                }
                return success;
            }
        }

        /// <summary>
        /// Gets the boolean value for whether impersonation credentials are encrypted.
        /// </summary>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">
        /// Thrown when the settings cannot be retrieved, or contain invalid values
        /// </exception>
        private bool CredentialsEncrypted
        {
            get
            {
                bool success = false;
                if (ConfigurationManager.AppSettings[IMPERSONATION_CREDENTITALS_ENCRYPTED_KEY_NAME] != null)
                {
                    if (!Boolean.TryParse(ConfigurationManager.AppSettings[IMPERSONATION_CREDENTITALS_ENCRYPTED_KEY_NAME], out success))
                    {
                        success = false;
                        throw new ConfigurationErrorsException("The configuration key '" + IMPERSONATION_CREDENTITALS_ENCRYPTED_KEY_NAME + "' should have a boolean value.");
                    }
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration key '" + IMPERSONATION_CREDENTITALS_ENCRYPTED_KEY_NAME + "' could not be found.");
                }
                return success;
            }
        }

        /// <summary>
        /// Gets value for whether the impersonator is impersonating or not.
        /// </summary>
        private bool IsImpersonating
        {
            get
            {
                 return _isImpersonating;
            }
            set
            {
                _isImpersonating = value;
            }
        }

        /// <summary>
        /// Gets value for domain name of the account to be impersonated.
        /// The credentials are decrypted if they are encrypted
        /// </summary>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">
        /// Thrown when the settings cannot be retrieved
        /// </exception>
        private string Domain
        {
            get
            {
                string domain = string.Empty;

                // A present but empty value passes; only a missing key throws. An empty encrypted
                // value decrypts to an empty string.
                if (ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_DOMAIN_KEY_NAME] != null)
                {
                    domain = ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_DOMAIN_KEY_NAME];
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration setting '" + AppSettingsKeyPrefix + IMPERSONATION_DOMAIN_KEY_NAME + "' does not exit.");
                }

                // CredentialsEncrypted is read even for plain credentials, so its setting must
                // exist whenever configured credentials are used.
                if (CredentialsEncrypted)
                {
                    domain = DecryptString(domain);
                }
                return domain;
            }
        }

        /// <summary>
        /// Gets value for account user name of the account to be impersonated.
        /// The credentials are decrypted if they are encrypted.
        /// </summary>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">
        /// Thrown when the settings cannot be retrieved
        /// </exception>
        private string UserName
        {
            get
            {
                string userName = string.Empty;

                if (ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_USER_NAME_KEY_NAME] != null)
                {
                    userName = ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_USER_NAME_KEY_NAME];
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration setting '" + AppSettingsKeyPrefix + IMPERSONATION_USER_NAME_KEY_NAME + "' does not exit.");
                }

                if (CredentialsEncrypted)
                {
                    userName = DecryptString(userName);
                }
                return userName;
            }
        }

        /// <summary>
        /// Gets value for account password of account to be impersonated.
        /// The credentials are decrypted if they are encrypted.
        /// </summary>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">
        /// Thrown when the settings cannot be retrieved
        /// </exception>
        private string Password
        {
            get
            {
                string password = string.Empty;

                if (ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_PASSWORD_KEY_NAME] != null)
                {
                    password = ConfigurationManager.AppSettings[AppSettingsKeyPrefix + IMPERSONATION_PASSWORD_KEY_NAME];
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration setting '" + AppSettingsKeyPrefix + IMPERSONATION_PASSWORD_KEY_NAME + "' does not exit.");
                }

                if (CredentialsEncrypted)
                {
                    password = DecryptString(password);
                }
                return password;
            }
        }

        /// <summary>
        /// Gets the value of decryption key to be used when deecrupting impersonation
        /// credentials.
        /// </summary>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">
        /// Thrown when the settings cannot be retrieved
        /// </exception>
        private string EncryptionKey
        {
            get
            {
                string encryptionKey = string.Empty;

                if (ConfigurationManager.AppSettings[AppSettingsKeyPrefix + ENCRYPTION_KEY_KEY_NAME] != null)
                {
                    encryptionKey = ConfigurationManager.AppSettings[AppSettingsKeyPrefix + ENCRYPTION_KEY_KEY_NAME];
                }
                else
                {
                    throw new ConfigurationErrorsException("The configuration setting '" + AppSettingsKeyPrefix + ENCRYPTION_KEY_KEY_NAME + "' does not exit.");
                }

                return encryptionKey;
            }
        }

        /// <summary>
        /// Gets or sets the IV to be used in the encryption algorithm
        /// when decrypting the credentials.
        /// </summary>
        private string InitalisationVector
        {
            // Only ImpersonateUser(string) sets this; it is empty until then.
            get { return _initialisationVector; }
            set { _initialisationVector = value; }
        }

        #endregion
    }
}
