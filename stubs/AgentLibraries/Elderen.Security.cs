// Stand-in for the agent's security libraries (Elderen.Security, Elderen.Cryptography): the offline
// challenge failure, a Windows logon through LogonUser (it fails off Windows), and base32.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SimpleImpersonation;

namespace Elderen.Security
{
    [Serializable]
    public class SecureHashChallengeValidationFailedExceptionException : Exception
    {
        public SecureHashChallengeValidationFailedExceptionException(string message) : base(message) { }

        protected SecureHashChallengeValidationFailedExceptionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}

namespace Elderen.Security.Principal
{
    public static class Logon
    {
        /// <summary>Throws Win32Exception when Windows refuses the credentials.</summary>
        public static WindowsIdentity LogonUser(string user, string domain, string password, LogonType logonType, LogonProvider logonProvider)
        {
            if (!NativeMethods.LogonUser(user, domain, password, (int)logonType, (int)logonProvider, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            using (token)
            {
                return new WindowsIdentity(token.DangerousGetHandle());
            }
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);
        }
    }
}

namespace Elderen.Cryptography
{
    public static class Base32Encoder
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>RFC 4648 base32, padded with '='.</summary>
        public static string ToBase32String(byte[] data)
        {
            var result = new StringBuilder((data.Length + 4) / 5 * 8);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    result.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            while (result.Length % 8 != 0)
            {
                result.Append('=');
            }
            return result.ToString();
        }
    }
}
