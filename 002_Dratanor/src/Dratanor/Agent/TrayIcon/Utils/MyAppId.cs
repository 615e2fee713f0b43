using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Dratanor.Agent.TrayIcon.Utils
{
    internal static class MyAppId
    {
        /// <summary>
        /// Needs an assembly GuidAttribute; if it is absent, .Value throws during type
        /// initialization.
        /// </summary>
        private static string AppGuid { get; } = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(GuidAttribute))).Value;

        private static string AppAssemblyName { get; } = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Returns the SID of the current Windows user, or an empty string if it is not available.
        /// </summary>
        private static string CurrentUserName { get; } = GetCurrentUserSid();

        private static string GetCurrentUserSid()
        {
            try
            {
                return WindowsIdentity.GetCurrent(false)?.User.Value ?? string.Empty;
            }
            catch (NotImplementedException)
            {
                // Mono implements neither GetCurrent(bool) nor User.
                return string.Empty;
            }
        }

        /// <inheritdoc cref="AppGuid"/>
        /// <inheritdoc cref="AppAssemblyName"/>
        /// <inheritdoc cref="CurrentUserName"/>
        public static string AppMutexPerUserName => $"{AppGuid}.{AppAssemblyName}.{CurrentUserName}";

        /// <summary>
        /// The suffix is needed because the event cannot reuse the mutex's name. Kernel objects of
        /// different types share one namespace.
        /// </summary>
        public static string AppExitOtherInstaceNamedCancellationTokenName => AppMutexPerUserName + ".CTSEventName";
    }
}
