using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Elderen.ApplicationControl.RalleMex.Utils;

/// <summary>
/// Core logic for querying Active Directory information of the currently logged-in user.
/// </summary>
public static class LoggedUserHelper
{
    /// <summary>
    /// Returns the User Principal Name for the logged-in user,
    /// or <see langword="null"/> if unavailable.
    /// </summary>
    public static string? GetUserPrincipalName()
    {
        // Only the two "no usable domain" errors map to null; any other Win32 failure still
        // propagates to the caller.
        try
        {
            return GetUserPrincipalNameInternal();
        }
        catch (Win32Exception e) when (e.NativeErrorCode == WindowsNativeMethods.ErrorCodeTrustRelationshipFailure)
        {
            // Machine is listed in a domain but has no trust relationship, so no principal name
            // exists.
            return null;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == WindowsNativeMethods.ErrorServerNotFound)
        {
            // No domain controller lists the machine, which is treated the same as no domain.
            return null;
        }
    }

    /// <summary>
    /// Returns the User Principal Name for the logged-in user.
    /// </summary>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// When some internal Windows API failed.
    /// The underlying <see cref="System.ComponentModel.Win32Exception.NativeErrorCode" />
    /// may be <see cref="WindowsNativeMethods.ErrorCodeTrustRelationshipFailure"/> or
    /// <see cref="WindowsNativeMethods.ErrorServerNotFound"/>.
    /// </exception>
    private static string GetUserPrincipalNameInternal()
    {
        uint bufferSize = 0;

        // The first call passes no buffer only to learn the required size, so its result is
        // ignored.
        _ = WindowsNativeMethods.GetUserNameEx(WindowsNativeMethods.ExtendedNameFormat.NameUserPrincipal, null, ref bufferSize);

        // A size still zero means the size query itself failed; the error code comes from this
        // call because SetLastError is set.
        if (bufferSize == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The capacity comes straight from the size the first call reported.
        var userPrincipalName = new StringBuilder((int)bufferSize);

        // A false result here means the name could not be written even with the reported size.
        if (!WindowsNativeMethods.GetUserNameEx(WindowsNativeMethods.ExtendedNameFormat.NameUserPrincipal, userPrincipalName, ref bufferSize))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return userPrincipalName.ToString();
    }

    private static class WindowsNativeMethods
    {
        /// <summary>
        /// Value of <see cref="Win32Exception.NativeErrorCode"/>, possibly getting thrown from
        /// <see cref="GetUserNameEx"/> when querying a PC that is listed in a domain controller
        /// with no trust relationship set up.
        /// </summary>
        public const int ErrorCodeTrustRelationshipFailure = 1332;

        /// <summary>
        /// Value of <see cref="Win32Exception.NativeErrorCode"/>, possibly getting thrown from
        /// <see cref="GetUserNameEx"/> when querying a PC that no domain controller lists at all.
        /// </summary>
        public const int ErrorServerNotFound = 1355;

        /// <summary>
        /// Loaded only from System32, and the bool is marshalled as one byte.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetUserNameEx(ExtendedNameFormat nameFormat, StringBuilder? userName, ref uint userNameSize);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int NetGetJoinInformation(string? server, out nint domain, out NetJoinStatus status);

        // ReSharper disable InconsistentNaming
        public enum ExtendedNameFormat
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12,
            NameGivenName = 13,
            NameSurname = 14
        }

        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined = 1,
            NetSetupWorkgroupName = 2,
            NetSetupDomainName = 3
        }
    }
}
