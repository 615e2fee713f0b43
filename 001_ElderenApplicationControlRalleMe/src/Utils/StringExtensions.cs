/*
 * Small string helpers for taking text to the left or right of a length or character, plus
 * conversions to a read-only SecureString and to null for blank text.
 */
using System;
using System.Security;

namespace Elderen.ApplicationControl.RalleMex.Utils {
    public static class StringExtensions {
        /// <summary>
        /// Negative lengths are clamped to 0, so "abc".Left(-2) gives "", while a length of at
        /// least the string's length returns the string itself.
        /// </summary>
        public static string Left(this string @string, int length) {
            length = Math.Max(length, 0);
            if(@string.Length > length) {
                return @string.Substring(0, length);
            }
            return @string;
        }
        /// <summary>
        /// Splits at the first match: "a=b=c".LeftOf('=') gives "a"; with no match the whole string
        /// comes back.
        /// </summary>
        public static string LeftOf(this string @string, char @char) {
            var indexOf = @string.IndexOf(@char);
            if(indexOf >= 0) {return @string.Substring(0, indexOf);}
            return @string;
        }

        public static string Right(this string @string, int length) {
            length = Math.Max(length, 0);
            if(@string.Length > length) {
                // For "abcdef".Right(2) the start is 6 - 2 = 4, giving "ef".
                return @string.Substring(@string.Length - length, length);
            }
            return @string;
        }
        /// <summary>
        /// "a=b=c".RightOf('=') gives "b=c"; with no match the whole string is returned, not an
        /// empty one.
        /// </summary>
        public static string RightOf(this string @string, char @char) {
            var indexOf = @string.IndexOf(@char);
            if(indexOf == -1) {return @string;}
            return @string.Substring(indexOf + 1);
        }

        public static SecureString? ToSecureString(this string @string) {
            if(@string == null) {return null;}
            var secureString = new SecureString();
            foreach(var c in @string) {
                secureString.AppendChar(c);
            }
            // Once made read-only, callers cannot append to or change the copied characters.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Whitespace-only input such as "  " becomes null, as does null itself.
        /// </summary>
        public static string? ToNullWhenEmptyOrWhiteSpace(this string @string) {
            return string.IsNullOrWhiteSpace(@string)
                ? null
                : @string;
        }
    }
}
