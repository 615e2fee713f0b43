/*
 * A XAML trigger action that runs a bound command either at once or after Delay has elapsed. When
 * Delay is set, Invoke starts two dispatcher timers together. Timer fires after Delay to run the
 * command, while CountdownTimer lowers TimeRemaining by one second per tick so a view can show the
 * wait. Running the command stops both timers and clears TimeRemaining, and invoking again while
 * waiting starts the wait over.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;

namespace Elderen.ApplicationControl.RalleMex.Interactivity
{
    public class InvokeCommandWithDelayAction : TriggerAction<UIElement>, INotifyPropertyChanged
    {
        private TimeSpan? _timeRemaining;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Both timers are created in the constructor with the current thread's dispatcher, so
        /// their ticks and the command run on that thread.
        /// </summary>
        protected DispatcherTimer Timer
        {
            get; private set;
        }

        protected DispatcherTimer CountdownTimer
        {
            get; private set;
        }

        /// <summary>
        /// Null while no countdown runs. The setter raises PropertyChanged on every set, even when
        /// the value is unchanged.
        /// </summary>
        public TimeSpan? TimeRemaining
        {
            get
            {
                return _timeRemaining;
            }

            set
            {
                _timeRemaining = value;
                NotifyPropertyChanged("TimeRemaining");
            }
        }

        public TimeSpan? Delay
        {
            get { return (TimeSpan?)GetValue(DelayProperty); }
            set { SetValue(DelayProperty, value); }
        }

        /// <summary>
        /// A null Delay makes Invoke run the command immediately. A non-null value also becomes
        /// Timer's interval through the change callback.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
        DependencyProperty.Register("Delay", typeof(TimeSpan?), typeof(InvokeCommandWithDelayAction),
        new PropertyMetadata(null, OnDelayPropertyChanged));

        private static void OnDelayPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((InvokeCommandWithDelayAction)sender).OnDelayPropertyChanged((TimeSpan?)e.OldValue);
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Command.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(InvokeCommandWithDelayAction), new PropertyMetadata(null, null));


        public object CommandParameter
        {
            get
            {
                return base.GetValue(CommandParameterProperty);
            }
            set
            {
                base.SetValue(CommandParameterProperty, value);
            }
        }

        // Using a DependencyProperty as the backing store for CommandParameter.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(InvokeCommandWithDelayAction), new PropertyMetadata(null, null));


        /// <summary>
        /// A change while waiting cancels the pending run, because StopTimer runs whenever the old
        /// value was set. The new interval applies from the next Invoke. Setting Delay back to null
        /// leaves the old Interval, which Invoke then never uses.
        /// </summary>
        protected virtual void OnDelayPropertyChanged(TimeSpan? oldValue)
        {
            if (oldValue != null)
            {
                StopTimer();
            }

            if (Delay != null)
            {
                Timer.Interval = Delay.Value;
            }
        }

        public InvokeCommandWithDelayAction()
        {
            Timer = new DispatcherTimer();
            // Runs at most once per start, because PerformCommand stops Timer before executing the
            // command.
            Timer.Tick += (sender, args) =>
            {
                PerformCommand();
            };

            CountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            CountdownTimer.Tick += (sender, args) =>
            {
                // Nullable arithmetic keeps a null value null. With a Delay of 5 s, the countdown
                // starts at 5 s and drops by one second per tick until Timer fires and StopTimer
                // sets it to null.
                TimeRemaining = TimeRemaining - TimeSpan.FromSeconds(1);
            };
        }

        protected override void Invoke(object parameter)
        {
            if (Delay != null)
            {
                StartTimer();
            }
            else
            {
                PerformCommand();
            }
        }

        /// <summary>
        /// CanExecute is checked when the wait ends, not when Invoke ran, so a command that became
        /// disabled during the wait is skipped without notice.
        /// </summary>
        private void PerformCommand()
        {
            if (Timer != null)
            {
                StopTimer();
            }

            if (Command != null)
            {
                if (Command.CanExecute(CommandParameter))
                {
                    Command.Execute(CommandParameter);
                }
            }
        }

        private void StopTimer()
        {
            Timer.Stop();
            CountdownTimer.Stop();
            TimeRemaining = null;
        }

        private void StartTimer()
        {
            if (Delay == null) { return; }

            // A running countdown is stopped first, since Start does not restart a running timer.
            StopTimer();
            // Assigned after StopTimer, because StopTimer clears TimeRemaining to null.
            TimeRemaining = Delay;
            CountdownTimer.Start();
            Timer.Start();
        }
    }
}
