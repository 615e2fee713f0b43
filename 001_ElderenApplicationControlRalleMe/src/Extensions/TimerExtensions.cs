/*
 * Runs an action on the dispatcher after a delay, then calls an optional completion handler.
 */
using System;
using System.Windows.Threading;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public class TimerExtensions
    {
        public static DispatcherTimer PerformActionAfterDelay(TimeSpan delay, Action action, EventHandler completionEventHandler = null)
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer { Interval = delay };
            // The tick handler stops its timer before running the action, so it fires only once
            // unless restarted. The caller can stop the returned timer earlier to cancel the
            // action.
            dispatcherTimer.Tick += new EventHandler((t, args) =>
                {
                    ((DispatcherTimer)t).Stop();

                    action();

                    if (completionEventHandler != null)
                        completionEventHandler(t, EventArgs.Empty);
                });
            dispatcherTimer.Start();
            return dispatcherTimer;
        }

    }
}
