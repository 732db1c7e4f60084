/*
 * Declares the Win32 calls for logging a user on and for duplicating and closing token handles,
 * and turns a Win32 error code into system message text. Impersonator calls LogonUser, then
 * DuplicateToken, and closes the handles with CloseHandle. After a failed LogonUser it passes the
 * last error code to GetErrorMessage.
 */
using System;
using System.Runtime.InteropServices;

namespace SellaVia.FrameworkGen.Utilities.Security.Impersonation
{
    /// <summary>
    /// This class is implementation of Advapi32 LogonUser method.
    /// </summary>
    internal sealed class ImpersonateWindowsIdentity
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
               String lpszUsername,
               String lpszDomain,
               String lpszPassword,
               int dwLogonType,
               int dwLogonProvider,
               ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private unsafe static extern int FormatMessage(int dwFlags, ref IntPtr lpSource,
    int dwMessageId, int dwLanguageId, ref String lpBuffer, int nSize, IntPtr* Arguments);

        // Close the token when it is returned from a call to the LogonUser method.
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle,
            int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);

        public unsafe static string GetErrorMessage(int errorCode)
        {
            int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            int messageSize = 255;

            String lpMsgBuf = "";

            // Asks Windows to allocate the buffer, take the text from the system message table and
            // leave inserts unexpanded, so no argument values are needed.
            int dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;

            IntPtr ptrlpSource = new IntPtr();
            IntPtr prtArguments = new IntPtr();

            int retVal = FormatMessage(dwFlags, ref ptrlpSource, errorCode, 0, ref lpMsgBuf, messageSize, &prtArguments);
            // Zero means no text was produced for the code; the code goes into the exception
            // message.
            if (0 == retVal)
            {
                throw new Exception("Failed to format message for error code " + errorCode + ". ");
            }

            return lpMsgBuf;
        }
    }
}
