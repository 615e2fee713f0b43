/*
 * Confirms the signed-in Windows user by showing the native Windows credential dialog, filled in
 * with the current account name, and then trying a Windows logon with the password typed.
 * DoChallengeAsync needs CurrentFocusedWindowHandle to be set first. It loops up to
 * MaximumAuthenticationAttempts times; each round calls PromptAndAuthenticate, which uses the
 * nested WindowsCredentialUI to pack the name, show the dialog and unpack the answer into
 * SecureStrings, and then LoginUserOnWindows tries the logon. The result has three states: true on
 * success, false when the attempts run out, and null when the user cancels. Every native buffer is
 * zeroed and freed in finally blocks.
 */
using Elderen.ApplicationControl.RalleMex.Extensions;
using Elderen.ApplicationControl.RalleMex.Resources;
using Elderen.ApplicationControl.RalleMex.Utils;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.Windows
{
    internal sealed class WindowsLocalUserAuthenticator : IAuthenticator, IAuthenticatorWithModelWindow
    {
        public const uint MaxMessageLength = 32767;
        private static readonly string LogMessagePrefix = $"{nameof(RalleMex)} - {nameof(WindowsLocalUserAuthenticator)}";

        /// <summary>
        /// Used as the parent window of the credential dialog. It stays 0 until a caller sets it,
        /// and while it is 0 the public DoChallengeAsync throws.
        /// </summary>
        public nint CurrentFocusedWindowHandle { get; set; } = 0;

        // ReSharper disable once InconsistentNaming
        public WindowsLocalUserOptions Options { get; } = new WindowsLocalUserOptions();

        public WindowsLocalUserAuthenticator()
        {
        }

        /// <summary>
        /// Replaces the default options. The caption and message in these options must be
        /// non-empty, or building the dialog options throws.
        /// </summary>
        public WindowsLocalUserAuthenticator(WindowsLocalUserOptions option)
        {
            this.Options = option;
        }

        // It's always available.
        public Task<(bool, string)> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult((true, string.Empty));

        // It always logon interactively
        public Task<bool> CheckIfUserShouldLogonInteractively(CancellationToken cancellationToken = default) => Task.FromResult(true);

        /// <summary>
        /// The caller must set CurrentFocusedWindowHandle before this call. The nullable result
        /// separates cancel (null) from a failed logon (false).
        /// </summary>
        public async Task<bool?> DoChallengeAsync(CancellationToken cancellationToken = default)
        {
            if (this.CurrentFocusedWindowHandle == 0) throw new InvalidOperationException();

            return await this.DoChallengeAsync(this.CurrentFocusedWindowHandle, cancellationToken);
        }


        private async Task<bool?> DoChallengeAsync(nint currentFocusedWindowHandle, CancellationToken cancellationToken = default)
        {
            var windowsIdentity = WindowsIdentity.GetCurrent() ?? throw new InvalidOperationException(StringResources.CustomXamlViewModel_ErrorGettingTheCurrentUserIdentity);
            var userNameWithDomain = windowsIdentity.Name;

            // Counted per challenge, so the options keep their limit for the next one.
            var attemptsLeft = Options.MaximumAuthenticationAttempts;
            // With the default of 3, the postfix decrement runs prompts with attemptsLeft at 2, 1
            // and 0 after the test. So there is a delay after the first and second failures but
            // none after the third. A limit of 0 or less skips the loop and returns false without
            // prompting. If the token is cancelled during the delay, Task.Delay throws instead of
            // returning.
            while (attemptsLeft-- > 0)
            {
                var loginSucceedOrFailOrNull = this.PromptAndAuthenticate(currentFocusedWindowHandle, userNameWithDomain);

                if (loginSucceedOrFailOrNull is null) return null; // User cancel this login operation

                if (loginSucceedOrFailOrNull == true) return true; // User provide valid credential and login successfully

                // After the number of attempts, it will not wait or display any messages, proceeding directly to the following code to execute the failure logic..
                if (attemptsLeft > 0) await Task.Delay(Options.WaitTimeBetweenAuthenticationAttempts, cancellationToken);
            }

            // Also reached with no prompt at all when the limit is 0 or negative.
            return false; // User do not login after MaximumAuthenticationAttempts
        }

        /// <summary>
        /// Returns null when the dialog is cancelled and false for an empty name or password.
        /// Otherwise it returns the logon result. Win32 errors from the dialog pass up to the
        /// caller.
        /// </summary>
        private bool? PromptAndAuthenticate(nint currentFocusedWindowHandle, string userNameWithDomain)
        {
            var promptCredentialsResult = WindowsCredentialUI.PromptForWindowsCredentials(currentFocusedWindowHandle, Options.CredentialUICaption, Options.CredentialUIMessage, userNameWithDomain.ToSecureString());
            if (promptCredentialsResult is null) return null; // User cancel this login dialog
            // An empty entry counts as a failed attempt, not as a cancel, so the loop in
            // DoChallengeAsync goes on to the next attempt.
            if (promptCredentialsResult.UserName.Length == 0 || promptCredentialsResult.Password.Length == 0) return false;      // Do not get valid userName or password, User cancel without plan to input anything.

            // Only the password from the dialog is used; the account is always the current
            // identity's name.
            return LoginUserOnWindows(userNameWithDomain, promptCredentialsResult.Password);
        }

        private static bool LoginUserOnWindows(string userNameWithDomain, SecureString password)
        {
            try
            {
                // Success means only that LogonUser did not throw. The handle it returns is
                // disposed at once, and the logon type comes from
                // AuthenticationExtensions.GetLogonType, cast to the library's enum.
                using (new SimpleImpersonation.UserCredentials(userNameWithDomain, password).LogonUser((SimpleImpersonation.LogonType)AuthenticationExtensions.GetLogonType(), SimpleImpersonation.LogonProvider.Default))
                {
                    // Login succeed.
                    return true;
                }
            }
            catch (SimpleImpersonation.ImpersonationException)
            {
                // User cannot login windows with this given credential
                return false;
            }
        }

        /// <summary>
        /// Relies on WindowsLocalUserOptions.ToString for the option details.
        /// </summary>
        public string ToLogString() => $"{nameof(WindowsLocalUserAuthenticator)} with Options: {this.Options}";


        /// <summary>
        /// Wraps CredUIPromptForWindowsCredentials. It packs the given name into an input buffer,
        /// shows the dialog, and unpacks the output buffer into a PromptCredentialsResult made of
        /// SecureStrings.
        /// </summary>
        private static class WindowsCredentialUI
        {
            #region Native API to show Windows credential dialog

            /// <summary>
            /// Passes the user name and no password, so only the name is packed. Per the Windows
            /// API, CREDUIWIN_IN_CRED_ONLY makes the dialog list only the credential passed in.
            /// </summary>
            public static PromptCredentialsResult? PromptForWindowsCredentials(nint currentFocusedWindowHandle, string caption, string message, SecureString userName)
            {
                return PromptForWindowsCredentialsInternal(new Options(caption, message)
                {
                    Flags = PromptForWindowsCredentialsFlag.CREDUIWIN_GENERIC | PromptForWindowsCredentialsFlag.CREDUIWIN_IN_CRED_ONLY,
                    HwndParent = currentFocusedWindowHandle,
                    BlockUserNameInput = true
                }, userName, null);
            }

            /// <summary>
            /// Returns null only on ERROR_CANCELLED; any other failure throws Win32Exception. The
            /// order is pack, prompt, then unpack, and the finally block zeroes and frees every
            /// buffer on each exit path, including the null return and exceptions.
            /// </summary>
            private static PromptCredentialsResult? PromptForWindowsCredentialsInternal(Options options, SecureString userName, SecureString password)
            {
                var creduiInfo = new WindowsNativeMethods.CREDUI_INFO
                {
                    pszCaptionText = options.Caption,
                    pszMessageText = options.Message,
                    hwndParent = options.HwndParent,
                    hbmBanner = options.HbmBanner
                };

                var flags = options.Flags;

                // Packed user input into authentication buffer even we don't allow user input it, this will help to setup default userName.
                nint userNameBuf = IntPtr.Zero;
                nint passwordBuf = IntPtr.Zero;
                // Passed by ref to the prompt; its value after the call is not read.
                var authPackageIn = 0;

                // Gate out window's credential result buffer and size.
                nint authBufferOut = IntPtr.Zero;
                int authBufferSizeOut = 0;

                // Initial authentication buffer if we pack any userName or password into it.
                nint authBufferIn = IntPtr.Zero;
                int dwInAuthBufferSize = 0;

                // Save checkbox input
                var saveCheckBoxResult = options.IsSaveChecked;

                try
                {
                    // When either string is given, the missing one becomes an empty SecureString,
                    // so CredPackAuthenticationBuffer always gets two valid string pointers. Here
                    // the password becomes empty.
                    if (userName != null || password != null)
                    {
                        userName = (userName ?? new SecureString());
                        password = (password ?? new SecureString());

                        userNameBuf = Marshal.SecureStringToCoTaskMemUnicode(userName);
                        passwordBuf = Marshal.SecureStringToCoTaskMemUnicode(password);
                    }

                    // True only when the branch above converted at least one string.
                    if (userNameBuf != IntPtr.Zero || passwordBuf != IntPtr.Zero)
                    {
                        // Result buffer will be multiple with 512.
                        dwInAuthBufferSize = 1024;
                        // Allocated from the CoTaskMem heap, so the ReAlloc and free calls below
                        // must use the same heap.
                        authBufferIn = Marshal.AllocCoTaskMem(dwInAuthBufferSize);
                        // On failure, CredPackAuthenticationBuffer writes the needed size back
                        // into dwInAuthBufferSize through ref. The retry grows the buffer to that
                        // size and tries once more; any second failure throws.
                        if (!WindowsNativeMethods.CredPackAuthenticationBuffer(0, userNameBuf, passwordBuf, authBufferIn, ref dwInAuthBufferSize))
                        {
                            var lastError = Marshal.GetLastWin32Error();
                            if (lastError == 122)
                            {
                                // The allocated size is insufficient. Call CredPackAuthenticationBuffer again.
                                authBufferIn = Marshal.ReAllocCoTaskMem(authBufferIn, dwInAuthBufferSize);
                                if (!WindowsNativeMethods.CredPackAuthenticationBuffer(0, userNameBuf, passwordBuf, authBufferIn, ref dwInAuthBufferSize))
                                {
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                                }
                            }
                            else
                            {
                                throw new Win32Exception(lastError);
                            }
                        }
                    }


                    // The system allocates authBufferOut and sets authBufferSizeOut. When nothing
                    // was packed, a zero pointer and size 0 are passed.
                    var returnCode = WindowsNativeMethods.CredUIPromptForWindowsCredentials(creduiInfo, options.AuthErrorCode, ref authPackageIn, authBufferIn, dwInAuthBufferSize, out authBufferOut, out authBufferSizeOut, ref saveCheckBoxResult, flags);

                    if (returnCode != WindowsNativeMethods.CredUIPromptReturnCode.Success)
                    {
                        // This null is what DoChallengeAsync returns to its caller as a cancel.
                        if (returnCode == WindowsNativeMethods.CredUIPromptReturnCode.Cancelled) return null; //User input nothing, they cancel this login operation

                        // The return code itself is the Win32 error here, because this import does
                        // not set SetLastError.
                        throw new Win32Exception((int)returnCode);
                    }

                    // Input value ignored when the user selects a different account.
                    //      saveCheckBoxResult
                    // Get credential from authBufferOut, copy from: http://msdn.microsoft.com/en-us/library/system.security.principal.windows.impersonate(v=vs.110).aspx
                    return WindowsNativeMethods.CredUnPackAuthenticationBufferWrapSecureString(authBufferOut, authBufferSizeOut);
                }
                finally
                {
                    // Each buffer is zeroed before it is freed so credential bytes do not remain
                    // in freed memory. The zero checks skip buffers that were never allocated, for
                    // example on a cancel before any output.
                    if (authBufferIn != IntPtr.Zero)
                    {
                        Marshal.ZeroFreeCoTaskMemUnicode(authBufferIn);
                    }

                    if (authBufferOut != IntPtr.Zero)
                    {
                        Marshal.ZeroFreeCoTaskMemUnicode(authBufferOut);
                    }

                    if (userNameBuf != IntPtr.Zero)
                    {
                        Marshal.ZeroFreeCoTaskMemUnicode(userNameBuf);
                    }

                    if (passwordBuf != IntPtr.Zero)
                    {
                        Marshal.ZeroFreeCoTaskMemUnicode(passwordBuf);
                    }
                }
            }

            /// <summary>
            /// Filled only by CredUnPackAuthenticationBufferWrapSecureString, whose SecureStrings
            /// are made read-only.
            /// </summary>
            public class PromptCredentialsResult
            {
                public SecureString? UserName { get; internal set; }

                public SecureString? DomainName { get; internal set; }

                public SecureString? Password { get; internal set; }
            }

            /// <summary>
            /// Input to PromptForWindowsCredentialsInternal. The constructor checks the caption and
            /// message; the other properties are set by object initializers.
            /// </summary>
            public class Options
            {
                // Those two value copy from Credential UI API document.
                public const uint CREDUI_MAX_CAPTION_LENGTH = 128;
                public const uint CREDUI_MAX_MESSAGE_LENGTH = 32767;

                public string Caption { get; }

                public string Message { get; }

                public nint HwndParent { get; set; }

                public nint HbmBanner { get; set; }

                public bool IsSaveChecked { get; set; }

                public bool BlockUserNameInput { get; set; }

                public PromptForWindowsCredentialsFlag Flags { get; set; }

                public int AuthErrorCode { get; set; }

                public Options(string caption, string message)
                {
                    // An empty string is also reported as ArgumentNullException. A 129-character
                    // caption throws ArgumentOutOfRangeException.
                    if (string.IsNullOrEmpty(caption)) throw new ArgumentNullException(nameof(caption));
                    if (caption.Length > CREDUI_MAX_CAPTION_LENGTH) throw new ArgumentOutOfRangeException(nameof(caption), caption);

                    if (string.IsNullOrEmpty(message)) throw new ArgumentNullException(nameof(message));
                    if (message.Length > CREDUI_MAX_MESSAGE_LENGTH) throw new ArgumentOutOfRangeException(nameof(message), message);

                    Caption = caption;
                    Message = message;
                    // Only a default. An object initializer such as the one in
                    // PromptForWindowsCredentials runs after the constructor and overwrites it.
                    this.Flags = PromptForWindowsCredentialsFlag.CREDUIWIN_GENERIC;

                }
            }

            private static class WindowsNativeMethods
            {
                /// <summary>
                /// Loaded only from System32. The return code is the error value, so
                /// Marshal.GetLastWin32Error is not used after this call.
                /// </summary>
                [DllImport("credui.dll", EntryPoint = "CredUIPromptForWindowsCredentialsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
                [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
                public static extern CredUIPromptReturnCode CredUIPromptForWindowsCredentials([In] CREDUI_INFO pUiInfo, int dwAuthError, ref int pulAuthPackage, nint pvInAuthBuffer, int ulInAuthBufferSize, out nint ppvOutAuthBuffer, out int pulOutAuthBufferSize, ref bool pfSave, PromptForWindowsCredentialsFlag dwFlags);

                /// <summary>
                /// The size is in and out in bytes. When the buffer is too small, the call fails
                /// and writes the needed size back.
                /// </summary>
                [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBufferW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
                public static extern bool CredPackAuthenticationBuffer(
                    uint dwFlags,
                    nint pszUserName,
                    nint pszPassword,
                    nint pPackedCredentials,            //returns packed credentials buffer
                    ref int pcbPackedCredentials        //returns buffer size                
                );

                /// <summary>
                /// Each max count is in and out in characters. After success it holds the length
                /// written, and after an insufficient-buffer failure it holds the needed length.
                /// </summary>
                [DllImport("credui.dll", EntryPoint = "CredUnPackAuthenticationBufferW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
                public static extern bool CredUnPackAuthenticationBuffer(
                    uint dwFlags,
                    nint pAuthBuffer,
                    int cbAuthBuffer,
                    nint pszUserName,
                    ref int pcchMaxUserName,
                    nint pszDomainName,
                    ref int pcchMaxDomainame,
                    nint pszPassword,
                    ref int pcchMaxPassword
                );

                /// <summary>
                /// Starts with 255 characters (510 bytes) for each field. If the unpack call
                /// reports error 122, the ref counts now hold the needed sizes, so each buffer is
                /// reallocated to count * 2 bytes and the call is tried once more. Other failures
                /// throw.
                /// </summary>
                public static PromptCredentialsResult CredUnPackAuthenticationBufferWrapSecureString(nint authBufferPtr, int authBufferSize)
                {
                    int maxUserName = 255;
                    int maxDomain = 255;
                    int maxPassword = 255;
                    nint userNamePtr = IntPtr.Zero;
                    nint domainPtr = IntPtr.Zero;
                    nint passwordPtr = IntPtr.Zero;

                    try
                    {
                        // Initialize with initial known length, in characters of two bytes each.
                        userNamePtr = Marshal.AllocCoTaskMem(maxUserName * 2);
                        domainPtr = Marshal.AllocCoTaskMem(maxDomain * 2);
                        passwordPtr = Marshal.AllocCoTaskMem(maxPassword * 2);

                        if (!CredUnPackAuthenticationBuffer(/*CRED_PACK.PROTECTED_CREDENTIALS*/ 1U, authBufferPtr, authBufferSize, userNamePtr, ref maxUserName, domainPtr, ref maxDomain, passwordPtr, ref maxPassword))
                        {
                            var lastWin32Error = Marshal.GetLastWin32Error();
                            if (lastWin32Error == 122) //The data area passed to a system call is too small.
                            {
                                userNamePtr = Marshal.ReAllocCoTaskMem(userNamePtr, maxUserName * 2);
                                passwordPtr = Marshal.ReAllocCoTaskMem(passwordPtr, maxPassword * 2);
                                domainPtr = Marshal.ReAllocCoTaskMem(domainPtr, maxDomain * 2);

                                if (!CredUnPackAuthenticationBuffer(1, authBufferPtr, authBufferSize, userNamePtr, ref maxUserName, domainPtr, ref maxDomain, passwordPtr, ref maxPassword))
                                {
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                                }
                            }
                            else
                            {
                                throw new Win32Exception(lastWin32Error);
                            }
                        }

                        // The unmanaged text is copied into SecureStrings here, before the finally
                        // block below wipes the buffers.
                        return new PromptCredentialsResult
                        {
                            UserName = PtrToSecureString(userNamePtr, maxUserName),
                            DomainName = PtrToSecureString(domainPtr, maxDomain),
                            Password = PtrToSecureString(passwordPtr, maxPassword),
                        };
                    }
                    finally
                    {
                        // Runs after the copy or on an exception, so every unpacked string is
                        // zeroed before it is freed.
                        if (userNamePtr != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(userNamePtr);
                        if (domainPtr != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(domainPtr);
                        if (passwordPtr != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(passwordPtr);
                    }
                }

                /// <summary>
                /// Reads UTF-16 units two bytes at a time and stops at the first zero or at length,
                /// whichever comes first. For example, with length 6 and "alice" plus a null, five
                /// characters are appended. The result is made read-only.
                /// </summary>
                private static SecureString PtrToSecureString(nint p, int length)
                {
                    SecureString sstr = new SecureString();
                    // The unpacked lengths count the terminating null, which is left out.
                    for (int i = 0; i < length && Marshal.ReadInt16(p, i * 2) != 0; i++)
                    {
                        sstr.AppendChar((char)Marshal.ReadInt16(p, i * 2));
                    }
                    sstr.MakeReadOnly();
                    return sstr;
                }

                /// <summary>
                /// Sequential layout makes the field order the native struct layout, so the fields
                /// must not be reordered.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public class CREDUI_INFO
                {
                    public int cbSize;
                    public nint hwndParent;
                    [MarshalAs(UnmanagedType.LPWStr)]
                    public string pszMessageText;
                    [MarshalAs(UnmanagedType.LPWStr)]
                    public string pszCaptionText;
                    public nint hbmBanner;

                    /// <summary>
                    /// The native API reads cbSize as the struct's byte size, so it is set in every
                    /// instance.
                    /// </summary>
                    public CREDUI_INFO() => cbSize = Marshal.SizeOf(typeof(CREDUI_INFO));
                }

                /// <summary>
                /// The codes that are named and compared after the prompt: Success and Cancelled
                /// have their own outcomes, and any other code is thrown as Win32Exception.
                /// </summary>
                public enum CredUIPromptReturnCode
                {
                    Success = 0,
                    Cancelled = 1223,  //ERROR_CANCELLED
                    InvalidParameter = 87, //ERROR_INVALID_PARAMETER
                    InvalidFlags = 1004,
                }
            }

            /// <summary>
            /// Single-bit values meant to be combined with |. The [Flags] attribute lets ToString
            /// show combinations by name.
            /// </summary>
            [Flags]
            public enum PromptForCredentialsFlag : uint
            {
                CREDUI_FLAGS_INCORRECT_PASSWORD = 0x00001,

                /// <summary>
                /// Do not persist. if not specified then the 'Save password' check box is displayed to the user
                /// </summary>
                CREDUI_FLAGS_DO_NOT_PERSIST = 0x00002,

                /// <summary>
                /// Populate the user name field with the administrator name
                /// </summary>
                CREDUI_FLAGS_REQUEST_ADMINISTRATOR = 0x00004,

                /// <summary>
                /// Do not show certificates for authentication.
                /// </summary>
                CREDUI_FLAGS_EXCLUDE_CERTIFICATES = 0x00008,

                /// <summary>
                /// Requires a certificate credential. Prevents typed credentials.
                /// </summary>
                CREDUI_FLAGS_REQUIRE_CERTIFICATE = 0x00010,

                /// <summary>
                /// Show a 'Save password' check box, but do not guarantee the credential will be saved.
                /// </summary>
                CREDUI_FLAGS_SHOW_SAVE_CHECK_BOX = 0x00040,

                CREDUI_FLAGS_ALWAYS_SHOW_UI = 0x00080,

                /// <summary>
                /// Require that the credentials be stored in a smart card.
                /// </summary>
                CREDUI_FLAGS_REQUIRE_SMARTCARD = 0x00100,

                CREDUI_FLAGS_PASSWORD_ONLY_OK = 0x00200,

                CREDUI_FLAGS_VALIDATE_USERNAME = 0x00400,

                CREDUI_FLAGS_COMPLETE_USERNAME = 0x00800,

                CREDUI_FLAGS_PERSIST = 0x01000,

                CREDUI_FLAGS_SERVER_CREDENTIAL = 0x04000,

                CREDUI_FLAGS_EXPECT_CONFIRMATION = 0x20000,

                /// <summary>
                /// Indicate that this invocation is asking for generic credentials.
                /// </summary>
                CREDUI_FLAGS_GENERIC_CREDENTIALS = 0x40000,

                /// <summary>
                /// The username parameter is the target in a username target credential.
                /// </summary>
                CREDUI_FLAGS_USERNAME_TARGET_CREDENTIALS = 0x80000,

                CREDUI_FLAGS_KEEP_USERNAME = 0x100000
            }

            /// <summary>
            /// Bit values passed as dwFlags to CredUIPromptForWindowsCredentials, combined with |.
            /// PromptForWindowsCredentials uses CREDUIWIN_GENERIC together with
            /// CREDUIWIN_IN_CRED_ONLY.
            /// </summary>
            [Flags]
            public enum PromptForWindowsCredentialsFlag : uint
            {
                CREDUIWIN_GENERIC = 0x1,
                CREDUIWIN_CHECKBOX = 0x2,                   // Show a checkbox that asks to save the signin information.
                CREDUIWIN_AUTHPACKAGE_ONLY = 0x10,
                CREDUIWIN_IN_CRED_ONLY = 0x20,
                CREDUIWIN_ENUMERATE_ADMINS = 0x100,         // Enumerate administrators only.
                CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200,
                CREDUIWIN_SECURE_PROMPT = 0x1000,
                CREDUIWIN_PACK_32_WOW = 0x10000000,         // Tells the API that the caller wants the packed buffer to be usable by 32-bit callers on a 64-bit machine (used by logon)
            }

            #endregion
        }
    }
}
