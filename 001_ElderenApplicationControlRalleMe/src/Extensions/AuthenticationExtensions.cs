/*
 * Logs a Windows user on from a typed user name and a password box, and checks group membership
 * against a Windows token. LogonUser parses the name into an account, a domain and an optional
 * secondary domain. It then calls the SimpleImpersonation logon with the type from GetLogonType,
 * and on failure it may retry once with the secondary domain. IsUserInGroup reads the enabled
 * group SIDs of a token through GetGroups and matches them as strings.
 */
using Elderen.ApplicationControl.RalleMex.Resources;
using Elderen.Diagnostics;
using Elderen.Security.Principal;
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public class AuthenticationExtensions
    {
        /// <summary>
        /// Returns the SID strings of the token's groups that carry SE_GROUP_ENABLED, read from the
        /// TokenGroups buffer handed to the callback.
        /// </summary>
        private static IEnumerable<string> GetGroups(IntPtr token)
        {
            var retVal = new List<string>();
            AdvApi.GetTokenInformation(token, AdvApi.TOKEN_INFORMATION_CLASS.TokenGroups, tokenGroups =>
            {
                var offset = 0;
                // The buffer starts with the group count, followed by the SID_AND_ATTRIBUTES
                // array. The array starts IntPtr.Size bytes in, so its first entry is at offset 8
                // in a 64-bit process and at offset 4 in a 32-bit one.
                var groupCount = BitConverter.ToInt32(tokenGroups, 0);
                offset += IntPtr.Size;
                var size = Marshal.SizeOf(typeof(AdvApi.SID_AND_ATTRIBUTES));
                var groupEntry = new byte[size];
                for (var n = 0; n < groupCount; n++)
                {
                    // Each entry is copied out at its running offset, and the offset advances by
                    // the marshalled struct size for each group.
                    Array.Copy(tokenGroups, offset, groupEntry, 0, size);
                    offset += size;
                    // Each entry holds the SID pointer in its first IntPtr.Size bytes and the
                    // attribute flags right after it.
                    var group = IntPtr.Size == 8 ? new IntPtr(BitConverter.ToInt64(groupEntry, 0)) : new IntPtr(BitConverter.ToInt32(groupEntry, 0));
                    // A group that is present but not enabled is skipped.
                    if ((BitConverter.ToUInt32(groupEntry, IntPtr.Size) & AdvApi.SE_GROUP_ENABLED) != 0)
                    {
                        string sidString = AdvApi.ConvertSidToStringSid(group);
                        retVal.Add(sidString);
                    }
                }
            });
            return retVal;
        }

        public static bool IsUserInGroup(WindowsIdentity identity, string groupSid)
        {
            try
            {
                // groupSid must be a SID string, because it is compared, ordinally and ignoring
                // case, with the converted SIDs and not with group names.
                return GetGroups(identity.Token).Any(g => StringComparer.OrdinalIgnoreCase.Equals(g, groupSid));
            }
            catch (Exception e)
            {
                // Any failure, including a failed token query, is logged and treated as not a
                // member.
                Logger.Exception(e, $"Error checking if user \"{identity.Name}\" is part of group \"{groupSid}\".");
                return false;
            }
        }

        /// <summary>
        /// Returns the identity of a successful logon or throws. A malformed name throws with the
        /// invalid user name message; otherwise the exception of the first logon attempt is thrown.
        /// </summary>
        public static WindowsIdentity LogonUser(string userName, PasswordBox passwordBox)
        {
            if (passwordBox == null) throw new ArgumentNullException(nameof(passwordBox));

            WindowsIdentity retVal = null;
            Exception diagEx = null;

            var accountName = string.Empty;
            var username = string.Empty;
            var machineDomain = string.Empty;
            var userDomain = string.Empty;
            var secondaryUserName = string.Empty;
            var hasDomainSlashMachine = false;

            // Parse userName
            //
            //  "account|secondary" supplies a secondary user name; "account|account" is the same as "account".
            //
            if (userName.Contains("|"))
            {
                var nameTokens = userName.Split('|');
                // With more than two tokens only the first is kept, so "a|b|c" logs on as "a".
                // Both "a|" and "|b" split into two tokens with one empty, and both are rejected.
                if (nameTokens.Length == 2)
                {
                    if (string.IsNullOrEmpty(nameTokens[0]))
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    if (string.IsNullOrEmpty(nameTokens[1]))
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    // Identical halves carry no secondary name, which leaves secondaryUserName
                    // empty and rules out the retry.
                    if (nameTokens[0] == nameTokens[1])
                    {
                        accountName = nameTokens[0];
                    }
                    else
                    {
                        accountName = nameTokens[0];
                        secondaryUserName = nameTokens[1];
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(nameTokens[0]))
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    accountName = nameTokens[0];
                }
            }
            else
            {
                accountName = userName;
            }

            // Extract the username and the domain or machine name
            //
            //  If the format is username@domain the whole name is passed to 'LogonUser', which handles the UPN format natively.
            //  If the format is domain\username the username and the domain are split.
            //  If the username is not prefixed with a domain or machine name, 'machineDomain' is set to '.'.
            //
            if (accountName.Contains("@"))
            {
                // Exactly one @ with text on both sides is accepted; "a@b@c" splits into three
                // tokens and is rejected.
                var loginTokens = accountName.Split('@');
                if (loginTokens.Length != 2)
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                if (string.IsNullOrEmpty(loginTokens[0]))
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                if (string.IsNullOrEmpty(loginTokens[1]))
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                // LogonUser handles format natively.
                username = accountName;
                // A null domain lets the logon call take the whole UPN as the user name.
                machineDomain = null;
                userDomain = null;
            }
            else if (accountName.Contains("\\"))
            {
                var loginTokens = accountName.Split('\\');
                if (loginTokens.Length != 2)
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                if (string.IsNullOrEmpty(loginTokens[0]))
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                if (string.IsNullOrEmpty(loginTokens[1]))
                    throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                username = loginTokens[1];
                machineDomain = loginTokens[0];
                // This flag is set only on the domain\username path, so only that form gets the
                // second logon attempt below, with the secondary name's domain.
                hasDomainSlashMachine = true;
            }
            else
            {
                username = accountName;
                // "." names the local machine's account database, so a bare name such as "alice"
                // is treated as a local account.
                machineDomain = ".";
            }

            // Check the secondary username and domain
            if (!string.IsNullOrEmpty(secondaryUserName))
            {
                // Only the domain of the secondary name is used, and its user part is checked but
                // ignored. A secondary name without a backslash sets no domain, so no retry
                // follows.
                if (secondaryUserName.Contains("\\"))
                {
                    var loginTokens = secondaryUserName.Split('\\');
                    if (loginTokens.Length != 2)
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    if (string.IsNullOrEmpty(loginTokens[0]))
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    if (string.IsNullOrEmpty(loginTokens[1]))
                        throw new Exception(StringResources.AuthenticationExtensions_InvalidUserNameMessage);

                    userDomain = loginTokens[0];
                }
            }

            try
            {
                // The password is read from the box at the moment of the call, and the logon type
                // is read from the registry on each attempt.
                retVal = Logon.LogonUser(username, machineDomain, passwordBox.Password, (LogonType)GetLogonType(), LogonProvider.Default);
            }
            catch (Win32Exception wex)
            {
                // Capture exception and try secondary credential
                diagEx = wex;
            }
            catch (Exception ex)
            {
                // Capture exception and try secondary credential
                diagEx = ex;
            }
            // For example, "CORP\alice|OTHER\bob" first tries alice on CORP and, if that fails,
            // tries alice on OTHER. "alice@corp|OTHER\bob" gets no second try, because the @ path
            // leaves hasDomainSlashMachine false.
            if (diagEx != null)
            {
                // Only a domain\username account name with a secondary domain gets a second attempt.
                if (!hasDomainSlashMachine || string.IsNullOrEmpty(userDomain))
                {
                    throw diagEx;
                }
                else
                {
                    try
                    {
                        // This is the same user name, now with the secondary name's domain.
                        retVal = Logon.LogonUser(username, userDomain, passwordBox.Password, (LogonType)GetLogonType(), LogonProvider.Default);
                    }
                    catch
                    {
                        // If the retry also fails, its exception is dropped and the first
                        // attempt's exception is rethrown.
                        throw diagEx;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads LogonType from the machine-wide RalleMex registry key and returns it only when it
        /// is 2, 3 or 4, the interactive, network and batch logon types. A missing key or value, or
        /// an out-of-range value, gives 3.
        /// </summary>
        public static int GetLogonType()
        {
            // Determine the appropriate logon type from the registry.  Default to network (3).
            int retVal = 3;

            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Elderen\Agent\ApplicationControl\RalleMex"))
                {
                    if (key != null)
                    {
                        // A value stored as a non-integer type makes the cast throw, and the catch
                        // below turns that into the default 3 with a warning.
                        var logonType = (int)key.GetValue("LogonType", 3);
                        if (logonType >= 2 && logonType <= 4)
                        {
                            retVal = logonType;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"GetLogonType() - Failed to read logon type from the registry; defaulting to network logon.  HRESULT = 0x:{ex.HResult:x8}, Message = \"{ex.Message}\".");
            }

            return retVal;
        }
    }
}
