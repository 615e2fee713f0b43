using System;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// A helper method to easily determine if an exception or its inner exceptions are of a specific type.
        /// </summary>
        public static bool IsExceptionOrInnerOfType<T>(this Exception ex, out T ext) where T : Exception
        {
            // ext is assigned on every path and is null whenever false is returned.
            ext = ex as T;

            if (ext != null)
                return true;

            // Follows only the InnerException chain; the other inner exceptions of an
            // AggregateException are not searched.
            if (ex.InnerException != null)
                return IsExceptionOrInnerOfType<T>(ex.InnerException, out ext);

            return false;
        }

    }
}
