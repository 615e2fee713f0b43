// Stand-in for SimpleImpersonation (not served here): credentials of a Windows account that log the
// account on through Windows' LogonUser, with the logon type and provider enums. Off Windows the
// logon fails, as it does for bad credentials.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9,
    }

    public enum LogonProvider
    {
        Default = 0,
        WinNT35 = 1,
        WinNT40 = 2,
        WinNT50 = 3,
    }

    public class ImpersonationException : Exception
    {
        public ImpersonationException(Exception innerException) : base(innerException.Message, innerException) { }
    }

    public class UserCredentials
    {
        private readonly string _domain;
        private readonly string _username;
        private readonly SecureString _password;

        /// <summary>
        /// "DOMAIN\user" is split into domain and user; "user@domain" is passed whole, as
        /// LogonUser takes the UPN form with no domain.
        /// </summary>
        public UserCredentials(string username, SecureString password)
        {
            int slash = username.IndexOf('\\');
            if (slash >= 0)
            {
                _domain = username.Substring(0, slash);
                _username = username.Substring(slash + 1);
            }
            else
            {
                _username = username;
            }
            _password = password;
        }

        public SafeAccessTokenHandle LogonUser(LogonType logonType, LogonProvider logonProvider = LogonProvider.Default)
        {
            IntPtr password = Marshal.SecureStringToGlobalAllocUnicode(_password);
            try
            {
                if (!NativeMethods.LogonUser(_username, _domain, password, (int)logonType, (int)logonProvider, out var token))
                {
                    throw new ImpersonationException(new Win32Exception(Marshal.GetLastWin32Error()));
                }
                return token;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                throw new ImpersonationException(e);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(password);
            }
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool LogonUser(string username, string domain, IntPtr password, int logonType, int logonProvider, out SafeAccessTokenHandle token);
        }
    }
}
