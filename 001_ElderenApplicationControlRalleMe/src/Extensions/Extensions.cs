/*
 * Reads Windows access-token data through Win32 security calls. GetTokenInformation is called
 * twice, once to learn the buffer size and once to fill it, and the result reaches a callback as a
 * managed byte copy. ConvertSidToStringSid turns a SID pointer into text. GCHandleEx ties a
 * GCHandle's lifetime to a using block, and the nested enum and structs mirror the native layouts
 * these calls use.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public sealed class GCHandleEx : IDisposable
    {
        private readonly GCHandle _inner;
        /// <summary>
        /// Valid only for a handle allocated with GCHandleType.Pinned; for any other handle type
        /// AddrOfPinnedObject throws InvalidOperationException.
        /// </summary>
        public nint Pinned => _inner.AddrOfPinnedObject();

        public GCHandleEx(object value, GCHandleType type)
        {
            _inner = GCHandle.Alloc(value, type);
        }

        public void Dispose()
        {
            _inner.Free();
        }
    }

    public static class AdvApi
    {
        public const uint SE_GROUP_MANDATORY = 1u;
        public const uint SE_GROUP_ENABLED_BY_DEFAULT = 2u;
        public const uint SE_GROUP_ENABLED = 4u;
        public const uint SE_GROUP_OWNER = 8u;
        public const uint SE_GROUP_USE_FOR_DENY_ONLY = 16u;
        public const uint SE_GROUP_INTEGRITY = 32u;
        public const uint SE_GROUP_INTEGRITY_ENABLED = 64u;
        public const uint SE_GROUP_LOGON_ID = 3221225472u;
        public const uint SE_GROUP_RESOURCE = 536870912u;
        public const uint SE_GROUP_VALID_ATTRIBUTES = 3758096511u;

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ConvertSidToStringSid(nint pSID, out nint ptrSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(
            nint TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            nint TokenInformation,
            int TokenInformationLength,
            out int ReturnLength);

        /// <summary>
        /// Throws Win32Exception carrying the last Win32 error when the native call fails.
        /// Otherwise it reads the string with the same Auto character-set rule the import uses, and
        /// the finally block releases the native buffer with LocalFree even if reading throws.
        /// </summary>
        public static string? ConvertSidToStringSid(nint pSid)
        {
            string? sidStr;
            var sidPtr = IntPtr.Zero;
            try
            {
                if (!ConvertSidToStringSid(pSid, out sidPtr))
                {
                    var error = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(error, $"Error {error} calling ConvertSidToStringSid for {pSid}");
                }
                sidStr = Marshal.PtrToStringAuto(sidPtr);
            }
            finally
            {
                if (sidPtr != IntPtr.Zero)
                {
                    Kernel.LocalFree(sidPtr);
                }
            }

            return sidStr;
        }

        /// <summary>
        /// The first call passes a zero pointer and length 0 only to learn the needed size, so its
        /// false return is expected and only the size is checked. For a reported size of 40, 40
        /// bytes are allocated, filled by the second call, copied into a 40-byte array and passed
        /// to processData. Pointers inside that copy, such as TOKEN_GROUPS Sid fields, point into
        /// the unmanaged buffer, which is freed once processData returns, so they must be used
        /// inside the callback.
        /// </summary>
        public static void GetTokenInformation(IntPtr token, TOKEN_INFORMATION_CLASS infoClass, Action<byte[]> processData)
        {
            GetTokenInformation(token, infoClass, IntPtr.Zero, 0, out var tokenGroupSize);
            if (tokenGroupSize <= 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "GetTokenInformation failed, unable to discover result length");

            var tokenGroupsPtr = Marshal.AllocHGlobal(tokenGroupSize);
            try
            {
                if (!GetTokenInformation(token, infoClass, tokenGroupsPtr, tokenGroupSize, out tokenGroupSize))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "GetTokenInformation failed, unable to get data");
                var managedGroups = new byte[tokenGroupSize];
                Marshal.Copy(tokenGroupsPtr, managedGroups, 0, tokenGroupSize);

                processData(managedGroups);
            }
            finally
            {
                if (tokenGroupsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenGroupsPtr);
                }
            }
        }

        #region InnerTypes

        /// <summary>
        /// Values start at 1 and rise by one, so member order fixes each native value; inserting or
        /// reordering members shifts every later value passed to GetTokenInformation.
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin
        }

        public struct SID_AND_ATTRIBUTES
        {
            public nint Sid;
            public uint Attributes;
        }

        public struct TOKEN_GROUPS
        {
            public uint GroupCount;

            /// <summary>
            /// SizeConst 1 marshals only the first entry; GroupCount tells how many entries follow
            /// in the native buffer, each the size of one SID_AND_ATTRIBUTES.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public SID_AND_ATTRIBUTES[] Groups;
        }

        #endregion
    }
}
