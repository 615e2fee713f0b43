/*
 * Turns elevation command lines into names for display. The COM path takes the identifier after
 * "/AdminProxy:", asks the Windows shell for that item's display name and frees the native string.
 * The MSI paths read a package name from "/i ... .msi", from a GUID-shaped token looked up under
 * the Uninstall registry key, or from the "/ProductName:", "/PackageSource: " and "/PackagePath: "
 * switches. The two public methods catch their failures, write them to an application event log
 * through InternalWriteMessage, and return null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    class FriendlyNamesHelper
    {
        #region Native Code Elevation

        /// <summary>
        /// P/Invoke into the shell that builds an IShellItem for a parsing name and returns an
        /// HRESULT, zero on success, instead of throwing.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true,
                   CharSet = CharSet.Unicode)]
        internal static extern int SHCreateItemFromParsingName(
                [MarshalAs(UnmanagedType.LPWStr)] string path,
                IntPtr pbc,
                ref Guid riid,
                [MarshalAs(UnmanagedType.Interface)] out IShellItem shellItem);

        internal enum SIGDN : uint
        {
            NORMALDISPLAY = 0,
            PARENTRELATIVEPARSING = 0x80018001,
            PARENTRELATIVEFORADDRESSBAR = 0x8001c001,
            DESKTOPABSOLUTEPARSING = 0x80028000,
            PARENTRELATIVEEDITING = 0x80031001,
            DESKTOPABSOLUTEEDITING = 0x8004c000,
            FILESYSPATH = 0x80058000,
            URL = 0x80068000
        }

        internal enum HResult : int
        {
            Ok = 0x0000,
            False = 0x0001,
            InvalidArguments = unchecked((int)0x80070057),
            OutOfMemory = unchecked((int)0x8007000E),
            NoInterface = unchecked((int)0x80004002),
            Fail = unchecked((int)0x80004005),
            ElementNotFound = unchecked((int)0x80070490),
            TypeElementNotFound = unchecked((int)0x8002802B),
            NoObject = unchecked((int)0x800401E5),
            Win32ErrorCanceled = 1223,
            Canceled = unchecked((int)0x800704C7),
            ResourceInUse = unchecked((int)0x800700AA),
            AccessDenied = unchecked((int)0x80030005)
        }

        /// <summary>
        /// A COM interface is called by vtable slot, so the methods must stay in this order even
        /// though only GetDisplayName is called here.
        /// </summary>
        [ComImportAttribute()]
        [GuidAttribute("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellItem
        {
            void BindToHandler(IntPtr pbc,
                [MarshalAs(UnmanagedType.LPStruct)] Guid bhid,
                [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            HResult GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// The interface id read from IShellItem's GuidAttribute, passed by reference to
        /// SHCreateItemFromParsingName.
        /// </summary>
        static Guid _shellItemGuid = typeof(IShellItem).GUID;

        public static String GetDisplayNameForComID(String commandline)
        {
            try
            {
                // A command line without the marker throws here; the catch turns that into a null
                // result.
                int indexOfComStart = commandline.IndexOf("/AdminProxy:");
                if (indexOfComStart == -1)
                {
                    throw new Exception("Missing expected AdminProxy for COM Elevate");
                }

                // The 12 skipped characters are the marker itself, and the fixed 38 characters
                // after it form the identifier. A command line too short for that makes Substring
                // throw, which also ends in null.
                string comid = commandline.Substring(indexOfComStart + 12, 38);
                IShellItem friendlyNameItem;

                // The identifier is wrapped in a "shell:::" parsing name. A non-zero result is
                // rethrown as the .NET exception matching that HRESULT.
                int hRet = SHCreateItemFromParsingName(string.Format("shell:::{0}", comid), IntPtr.Zero, ref _shellItemGuid, out friendlyNameItem);
                if (hRet != 0)
                {
                    throw Marshal.GetExceptionForHR(hRet);
                }

                IntPtr pszString;
                HResult hr = friendlyNameItem.GetDisplayName(SIGDN.NORMALDISPLAY, out pszString);
                if (hr == HResult.Ok)
                {
                    // The shell allocates the name; it is freed once copied.
                    string displayName = Marshal.PtrToStringAuto(pszString);
                    Marshal.FreeCoTaskMem(pszString);
                    return displayName;
                }
                else
                {
                    throw new Exception(String.Format("unexpected hr: {0}", hr));
                }
            }
            catch (Exception e)
            {
                InternalWriteMessage("Unable to get COM name for: " + commandline + " : " + e.Message + " : " + e.StackTrace);
            }

            return null;
        }

        public static String GetDisplayNameForMSI(String commandline)
        {
            try
            {
                // The direct path needs both markers; if either one is absent, the method searches
                // for a product code instead.
                int indexOfMsiStart = commandline.IndexOf("/i");
                int indexOfMsiEnd = commandline.IndexOf(".msi");

                if ((indexOfMsiStart == -1) || (indexOfMsiEnd == -1))
                {
                    // Matches 32 hex digits laid out like a GUID, with optional dashes and an
                    // optional opening and closing brace or parenthesis, e.g.
                    // "{12345678-ABCD-ABCD-ABCD-123456789ABC}". Only the first match in the line
                    // is used.
                    var regex = new Regex(@"[({]?[a-fA-F0-9]{8}[-]?([a-fA-F0-9]{4}[-]?){3}[a-fA-F0-9]{12}[})]?");

                    var regexMatch = regex.Match(commandline);
                    if (regexMatch.Success)
                    {
                        var regKeyPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{regexMatch.Value}";

                        try
                        {
                            // The default registry view is tried first and the 32-bit view second,
                            // so a key in either view is found. A key without a DisplayName value
                            // yields an empty string, not null.
                            using (var regKey = Registry.LocalMachine.OpenSubKey(regKeyPath, false))
                            {
                                if (regKey != null)
                                    return (string)regKey.GetValue("DisplayName", "");
                            }

                            using (var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(regKeyPath, false))
                            {
                                if (regKey != null)
                                    return (string)regKey.GetValue("DisplayName", "");
                            }
                        }
                        catch (Exception e)
                        {
                            InternalWriteMessage("Unable to get open installer registry key: " + regKeyPath + " : " + e.Message + " : " + e.StackTrace);
                        }

                        // Reached when neither view has the key or opening it failed; the raw
                        // matched token is returned as the name.
                        InternalWriteMessage("Unable to find registry sub key for system component: " + regexMatch.Value);
                        return regexMatch.Value;
                    }

                    // With neither "/i ... .msi" nor a product code present, the catch logs this
                    // and the method returns null.
                    throw new Exception("Missing expected MSI to have '/i file.msi' in commandline");
                }

                // Otherwise the result is a slice of the command line that starts just after "/i".
                return commandline.Substring(indexOfMsiStart + 2, indexOfMsiEnd - indexOfMsiStart + 2);
            }
            catch (Exception e)
            {
                InternalWriteMessage("Unable to get MSI name for: " + commandline + " : " + e.Message + " : " + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// The product name runs from just after "/ProductName:" up to the next " /" or the end of
        /// the line, e.g. "/ProductName:Foo Tool /quiet" gives "Foo Tool". Names of three
        /// characters or fewer are passed over in favour of the package path's file name. If there
        /// is no package path either, Path.GetFileName(null) gives null.
        /// </summary>
        internal static string GetDisplayNameForMsiHelper(string cmdline)
        {
            int sidx = cmdline.IndexOf("/ProductName:");
            if (sidx >= 0)
            {
                sidx += (("/ProductName:").Length);
                int endidx = cmdline.IndexOf(" /", sidx);
                if (endidx < 0)
                    endidx = cmdline.Length;

                string productName = cmdline.Substring(sidx, endidx - sidx);
                if (productName.Length > 3)
                    return productName;
            }

            return Path.GetFileName(GetMsiPathForMsiHelper(cmdline));
        }

        /// <summary>
        /// Tries "/PackageSource: " before "/PackagePath: ", and the trailing space in each marker
        /// is not part of the value. A value runs to the next " /" or the end of the line. A value
        /// must exceed three characters; otherwise the next switch is tried, and in the end null is
        /// returned.
        /// </summary>
        internal static string GetMsiPathForMsiHelper(string cmdline)
        {
            int sidx = cmdline.IndexOf("/PackageSource: ");
            if (sidx >= 0)
            {
                sidx += (("/PackageSource: ").Length);
                int endidx = cmdline.IndexOf(" /", sidx);
                if (endidx < 0)
                    endidx = cmdline.Length;

                string productName = cmdline.Substring(sidx, endidx - sidx);
                if (productName.Length > 3)
                    return productName;
            }

            sidx = cmdline.IndexOf("/PackagePath: ");
            if (sidx >= 0)
            {
                sidx += ("/PackagePath: ").Length;
                int endidx = cmdline.IndexOf(" /", sidx);
                if (endidx < 0)
                    endidx = cmdline.Length;

                string productName = cmdline.Substring(sidx, endidx - sidx);
                if (productName.Length > 3)
                    return productName;
            }

            return null;
        }

        /// <summary>
        /// Writes an Error entry only if the named event log already exists; otherwise the message
        /// is dropped. A failing WriteEntry is swallowed.
        /// </summary>
        internal static void InternalWriteMessage(string message)
        {
            const string eventLogName = "Elderen";

            if (EventLog.Exists(eventLogName))
            {
                using EventLog eventLog = new EventLog(eventLogName) { Source = "Elderen Agent" };
                try
                {
                    eventLog.WriteEntry("DisplayXamlAction: " + message, EventLogEntryType.Error);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }

}
