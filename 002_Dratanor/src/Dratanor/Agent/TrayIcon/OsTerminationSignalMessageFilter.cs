using System;
using System.Windows.Forms;

namespace Dratanor.Agent.TrayIcon
{
    /// <summary>
    /// A <see cref="IMessageFilter"/> that listens for the signals of the O.S. that indicate the current application will be stopped. Ex: <b>Windows</b> is being shut down.
    /// This does not prevent stop the signal from being sent (to other apps), it is just a way for us to listen if this application is being asked to exit/stop.
    /// </summary>
    internal class OsTerminationSignalMessageFilter : IMessageFilter, IDisposable
    {
        /// <summary>
        /// Both PreFilterMessage and the hidden window's WndProc test these same four messages.
        /// </summary>
        private const int WM_CLOSE      = 0x0010;
        private const int WM_QUIT       = 0x0012;
        private const int WM_ENDSESSION = 0x0016;
        private const int WM_DESTROY    = 0x0002;

        /// <summary>
        /// Set by the first signal and never cleared, so OnTerminationSignalDetected runs at most
        /// once per instance.
        /// </summary>
        public bool IsClosing { get; private set; }

        //[Win32]: Create a hidden Native window (to listen for window messages)
        private readonly MessageOnlyNativeWindow window = new();

        //-------------------------------------

        /// <summary>
        /// Intialize a new <see cref="OsTerminationSignalMessageFilter"/>
        /// </summary>
        public OsTerminationSignalMessageFilter()
        {
            // The window catches messages sent straight to a window procedure, such as
            // WM_ENDSESSION. Those never pass through an IMessageFilter, which sees only messages
            // taken from this thread's queue.
            window.OnCloseEvent += (src, ev) => OnTerminationSignalDetectedInternal();
        }

        //-------------------------------------

        public bool PreFilterMessage(ref Message m)
        {
            // Matches posted messages for any window on this thread, not just the hidden one. A
            // WM_ENDSESSION whose flag is false tells that the session goes on.
            if (m.Msg == WM_CLOSE || m.Msg == WM_QUIT || (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero) || m.Msg == WM_DESTROY)
            {
                OnTerminationSignalDetectedInternal();
            }

            //'PreFilterMessage' must return FALSE if we don't 'consume' (return TRUE) the message, or else it won't be processed by the Window (associated with the message)
            return false;
        }

        /// <inheritdoc cref="OnTerminationSignalDetected"/>
        private void OnTerminationSignalDetectedInternal()
        {
            if (IsClosing)
            {
                //Single instance helper, in case more than one termination signal message was detected
                return;
            }

            // Set before calling out, so a signal that arrives while the override runs returns
            // early.
            IsClosing = true;
            OnTerminationSignalDetected();
        }

        /// <summary>
        /// Called when <see cref="PreFilterMessage"/> or the hidden window detects one of the Windows messages that indicate the current App is being requested to close.
        /// </summary>
        protected virtual void OnTerminationSignalDetected() => Application.Exit();

        /// <summary>
        /// Destroying the hidden window delivers WM_DESTROY to its WndProc. Disposal therefore
        /// reaches OnTerminationSignalDetected itself unless IsClosing is already true.
        /// </summary>
        public void Dispose()
        {
            window?.Dispose();
            GC.SuppressFinalize(this);
        }

        //-------------------------------------

        /// <summary>
        /// A Win32 Native window which listens for WindowMessages and raises an Event if specific msg are detected.
        /// This class cannot be inherited.
        /// </summary>
        private sealed class MessageOnlyNativeWindow : NativeWindow, IDisposable
        {
            public event EventHandler<EventArgs> OnCloseEvent;

            //-------------------------------------

            /// <summary>
            /// Create a new hidden window which detects when the current App is being closed, and raises events for whenever that happens.
            /// </summary>
            public MessageOnlyNativeWindow()
            {
                // With no parent and no WS_VISIBLE style, the window stays hidden. Its handle
                // belongs to the creating thread, which must pump messages for WndProc to run.
                CreateHandle(new CreateParams
                {
                    Caption = "OnCloseMessageListenerMessageOnlyWindow"
                });
            }

            //-------------------------------------

            #region IDisposable Support
            private bool disposedValue = false;

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_CLOSE || m.Msg == WM_QUIT || (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero) || m.Msg == WM_DESTROY)
                {
                    OnCloseEvent?.Invoke(this, EventArgs.Empty);
                }
                // Every message still gets default handling, including its own destruction.
                base.WndProc(ref m);
            }

            public void Dispose()
            {
                // DestroyHandle runs once; repeated calls only suppress finalization.
                if (!disposedValue)
                {
                    try
                    {
                        DestroyHandle();
                    }
                    catch (InvalidCastException)
                    {
                        // Mono's WinForms casts the window to a Control while destroying it and
                        // throws for a NativeWindow that is none; the handle then ends with the
                        // process, so the exit path goes on.
                    }
                    disposedValue = true;
                }

                //IDisposable Dispose recomendation (when used from a Class we are not controling those details for)
                GC.SuppressFinalize(this);
            }
            #endregion
        }
    }
}
