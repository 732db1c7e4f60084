using System;
using System.Security.Principal;
using SellaVia.FrameworkGen.Utilities.Security.Cyptography;
using SellaVia.FrameworkGen.Utilities.Security.Impersonation;

namespace Example
{
    /// <summary>
    /// Runs the jobs of the Security library from the command line: encrypt and decrypt a text,
    /// and impersonate the account named in App.config or on the command line, then undo it.
    /// </summary>
    internal class Program
    {
        private const string USAGE =
            "Usage: Example encrypt KEY VECTOR TEXT\n" +
            "       Example decrypt KEY VECTOR CIPHERTEXT\n" +
            "       Example impersonate [VECTOR]\n" +
            "       Example impersonate-as DOMAIN USER PASSWORD";

        /// <summary>
        /// Settings in App.config are read under this prefix, except CredentialsEncrypted.
        /// </summary>
        private const string APP_SETTINGS_KEY_PREFIX = "Example.";

        private static int Main(string[] args)
        {
            try
            {
                string command = args.Length > 0 ? args[0] : string.Empty;

                if ((command == "encrypt" || command == "decrypt") && args.Length == 4)
                {
                    Encryption encryption = new Encryption();
                    encryption.Key = args[1];
                    encryption.InitialisationVector = args[2];
                    Console.WriteLine(command == "encrypt" ? encryption.Encrypt(args[3]) : encryption.Decrypt(args[3]));
                    return 0;
                }

                Impersonator impersonator = new Impersonator(APP_SETTINGS_KEY_PREFIX);

                if (command == "impersonate" && args.Length <= 2)
                {
                    bool impersonated = args.Length == 2 ? impersonator.ImpersonateUser(args[1]) : impersonator.ImpersonateUser();
                    return ShowAndUndo(impersonator, impersonated);
                }

                if (command == "impersonate-as" && args.Length == 4)
                {
                    bool impersonated = impersonator.ImpersonateUser(args[1], args[2], args[3]);
                    Console.WriteLine("Error: " + impersonator.Error);
                    return ShowAndUndo(impersonator, impersonated);
                }

                Console.WriteLine(USAGE);
                return 1;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                if (exc.InnerException != null)
                {
                    Console.WriteLine(exc.InnerException.Message);
                }
                return 1;
            }
        }

        /// <summary>
        /// Prints the result of impersonating and the current account, then undoes it and prints
        /// the same again.
        /// </summary>
        private static int ShowAndUndo(Impersonator impersonator, bool impersonated)
        {
            Console.WriteLine("Impersonated: " + impersonated + ", current account: " + WindowsIdentity.GetCurrent().Name);
            bool undone = impersonator.UndoImpersonateUser();
            Console.WriteLine("Undone: " + undone + ", current account: " + WindowsIdentity.GetCurrent().Name);
            return 0;
        }
    }
}
