using System;
using System.Configuration;
using System.IO;
using System.Security.Principal;
using SellaVia.FrameworkGen.Utilities.Security.Impersonation;
using Xunit;

// The effective account belongs to the whole process, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SellaVia.FrameworkGen.Utilities.Security.Tests
{
    /// <summary>
    /// Runs against the logon stand-in in stubs/ and the account that stubs/setup creates.
    /// </summary>
    public class ImpersonatorTests
    {
        private const string USER_NAME = "sectest";
        private const string PASSWORD = "Imp3rsonate!";
        private const string VECTOR = "Vector08";

        private static string CurrentName
        {
            get { return WindowsIdentity.GetCurrent().Name; }
        }

        /// <summary>
        /// Impersonates through the call given, checks that the test account is current, and
        /// undoes it in any case.
        /// </summary>
        private static void AssertImpersonatesTestAccount(Impersonator impersonator, Func<bool> impersonate)
        {
            string original = CurrentName;
            try
            {
                Assert.True(impersonate());
                Assert.Equal(USER_NAME, CurrentName);
            }
            finally
            {
                Assert.True(impersonator.UndoImpersonateUser());
            }
            Assert.Equal(original, CurrentName);
        }

        [Fact]
        public void ConfiguredPlainAccountIsImpersonatedAndUndone()
        {
            Impersonator impersonator = new Impersonator("Plain.");

            AssertImpersonatesTestAccount(impersonator, () => impersonator.ImpersonateUser());
        }

        /// <summary>
        /// CredentialsEncrypted is read without the prefix, and Mono does not read the settings
        /// file again once loaded, so this runs in an application domain of its own with the
        /// setting switched to true in a copy of the file.
        /// </summary>
        [Fact]
        public void ConfiguredEncryptedAccountNeedsTheVector()
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            string configurationFile = Path.GetTempFileName();
            File.WriteAllText(configurationFile, File.ReadAllText(setup.ConfigurationFile).Replace(
                "\"Entities_Impersonation.CredentialsEncrypted\" value=\"false\"",
                "\"Entities_Impersonation.CredentialsEncrypted\" value=\"true\""));
            setup.ConfigurationFile = configurationFile;
            AppDomain domain = AppDomain.CreateDomain("Encrypted credentials", null, setup);
            try
            {
                domain.DoCallBack(ImpersonateEncryptedAccount);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(configurationFile);
            }
        }

        private static void ImpersonateEncryptedAccount()
        {
            Impersonator impersonator = new Impersonator("Encrypted.");

            AssertImpersonatesTestAccount(impersonator, () => impersonator.ImpersonateUser(VECTOR));
            Assert.Throws<ImpersonatorException>(() => impersonator.ImpersonateUser());
        }

        [Fact]
        public void GivenCredentialsLogOnOnlyWithTheRightPassword()
        {
            Impersonator impersonator = new Impersonator("Plain.");

            AssertImpersonatesTestAccount(impersonator, () => impersonator.ImpersonateUser(".", USER_NAME, PASSWORD));

            string original = CurrentName;
            Assert.False(impersonator.ImpersonateUser(".", USER_NAME, "wrong"));
            Assert.Equal(original, CurrentName);
            Assert.Contains("1326", impersonator.Error);
            Assert.Contains("The user name or password is incorrect.", impersonator.Error);
        }

        [Fact]
        public void EnabledSettingDecidesWhetherToLogOn()
        {
            string original = CurrentName;
            Impersonator disabled = new Impersonator("Disabled.");

            Assert.False(disabled.ImpersonateUser(".", USER_NAME, PASSWORD));
            Assert.Null(disabled.Error);
            Assert.Equal(original, CurrentName);
            Assert.Throws<ConfigurationErrorsException>(() => new Impersonator("Missing.").ImpersonateUser());
            Assert.Throws<ConfigurationErrorsException>(() => new Impersonator("NotBoolean.").ImpersonateUser());
        }
    }
}
