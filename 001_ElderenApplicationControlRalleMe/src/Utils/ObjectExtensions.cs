using System;
using System.Globalization;

namespace Elderen.ApplicationControl.RalleMex.Utils
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value itself when it is a TimeSpan, else its text parsed with the invariant culture
        /// ("00:05:00"), else null.
        /// </summary>
        public static TimeSpan? TryConvertToTimeSpan(this object value)
        {
            if (value is TimeSpan timeSpan)
            {
                return timeSpan;
            }
            return TimeSpan.TryParse(value?.ToString(), CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// The value itself when it is a bool, else its text parsed ("True", "false"), else null.
        /// </summary>
        public static bool? TryConvertToBool(this object value)
        {
            if (value is bool boolean)
            {
                return boolean;
            }
            return bool.TryParse(value?.ToString(), out var parsed) ? parsed : null;
        }
    }
}
