using System.Threading;

namespace Dratanor.Agent.TrayIcon
{
    /// <summary>
    /// A <see cref="CancellationTokenSource"/> that can cancel running processes in other instances of the current executable.
    /// <para>
    /// <b>Warning:</b> Calling <see cref="CancellationTokenSource.Cancel()"/> or one of its overloads cancel the token in all instances, not just in the 'current' one.
    /// </para>
    /// </summary>
    internal class IpcNamedCancellationTokenSource : CancellationTokenSource
    {
        private EventWaitHandle Handle { get; }

        private RegisteredWaitHandle Registration { get; }

        /// <summary>
        /// Every instance must use the same name. The event is manual-reset, so once set it stays
        /// signalled while any handle is open, and an instance that opens it then is cancelled at
        /// once.
        /// </summary>
        public IpcNamedCancellationTokenSource(string name) : this(new EventWaitHandle(false, EventResetMode.ManualReset, name))
        { }

        /// <summary>
        /// A local Cancel sets the event, and the wait callback then runs too. It skips Cancel when
        /// the token is already cancelled, so the loop ends, and it never touches a source that
        /// was cancelled here and disposed before the callback ran.
        /// </summary>
        protected IpcNamedCancellationTokenSource(EventWaitHandle handle) : base()
        {
            Handle = handle;

            //This registers a ThreadPool work item that will be executed when the named EventWaitHandle is *SET* in ANY instance of the current executable
            Registration = ThreadPool.RegisterWaitForSingleObject(
                handle,                     //the named EventWaitHandle that may be set by other instances running
                (s, to) => { if (!IsCancellationRequested) Cancel(); },        //inside ThreadPool's context, cancel the current instance's CTS
                null,                       //no state required, action already is enough
                -1,                         //no timeout
                true                        //execute callback action only once.
            );

            //[IMPORTANT] When this CTS is cancelled in the current app instance, we need to aswell SET the EventWaitHandle; This ensures the ThreadPool's registered work is executed,
            //so the CTS is cancelled in the other instances (and in the current one).
            //Otherwise, cancelling the CTS only cancels the background operation in the current app instance (the one that called CTS.Cancel()), and not in the other one(s)
            Token.Register(() => handle.Set());
        }

        /// <summary>
        /// The named event is closed only on explicit disposal, after the token source itself and
        /// after the wait is unregistered, so a later signal no longer reaches this source.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
                return;
            Registration.Unregister(null);
            Handle.Dispose();
        }
    }
}
