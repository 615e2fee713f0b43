/*
 * Reads an instance field by name through reflection, bypassing access modifiers.
 */
using System.Reflection;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public static class ReflectionExtensions
    {
        public static T GetPrivateFieldValue<T>(object target, string fieldName)
        {
            var field = target.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
                return (T)field.GetValue(target);
            // A name not found on the runtime type gives default(T) instead of throwing.
            return default(T);
        }
    }
}
