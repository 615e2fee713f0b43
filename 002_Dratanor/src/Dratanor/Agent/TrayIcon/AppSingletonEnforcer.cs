using Dratanor.Agent.TrayIcon.Utils;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Dratanor.Agent.TrayIcon
{
    /// <summary>
    /// An <see cref="IDisposable"/> class to confirm the app won't run more than one instance simultaneously.
    /// <para>
    /// example: <c>using var s = new AppSingletonEnforcer();</c>
    /// </para>
    /// </summary>
    internal class AppSingletonEnforcer : IDisposable
    {
        private readonly Mutex mutex;
        private readonly bool CouldCreateTheMutex;

        //If we could not create the mutex, then there is already another instance of our app
        public bool IsAnotherInstanceRunning => !CouldCreateTheMutex;

        /// <summary>
        /// The mutex is owned only if this call created it. A false result means a process of the
        /// same user already holds the name.
        /// </summary>
        public AppSingletonEnforcer()
        {
            // The ACL applies only when this call creates the mutex, and lets any account open the
            // name.
            var mutexAccessRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow
            );

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            mutex = new Mutex(true, MyAppId.AppMutexPerUserName, out CouldCreateTheMutex, mutexSecurity);

            //Main may call Dispose at any point, even if it didn't created the mutex
        }

        /// <summary>
        /// Closing the handle frees the name once every handle to it is closed.
        /// </summary>
        public void Dispose() => mutex?.Dispose();
    }
}
