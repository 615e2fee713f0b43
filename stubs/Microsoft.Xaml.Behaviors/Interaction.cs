// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): triggers attached to an element that
// run trigger actions when the element raises an event. Triggers and actions are Freezables held in
// a property of the element, so bindings on an action resolve against the element's DataContext.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        /// <summary>The element's triggers, created and attached on first use.</summary>
        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }
    }

    public sealed class TriggerCollection : FreezableCollection<TriggerBase>
    {
        private readonly DependencyObject _associatedObject;

        internal TriggerCollection(DependencyObject associatedObject)
        {
            _associatedObject = associatedObject;
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (TriggerBase trigger in e.OldItems ?? Array.Empty<TriggerBase>())
                trigger.Detach();
            foreach (TriggerBase trigger in e.NewItems ?? Array.Empty<TriggerBase>())
                trigger.Attach(_associatedObject);
        }

        protected override Freezable CreateInstanceCore() => new TriggerCollection(_associatedObject);
    }

    public sealed class TriggerActionCollection : FreezableCollection<TriggerAction>
    {
        protected override Freezable CreateInstanceCore() => new TriggerActionCollection();
    }

    [ContentProperty(nameof(Actions))]
    public abstract class TriggerBase : Animatable
    {
        private static readonly DependencyProperty ActionsProperty =
            DependencyProperty.Register("ShadowActions", typeof(TriggerActionCollection), typeof(TriggerBase));

        protected TriggerBase()
        {
            SetValue(ActionsProperty, new TriggerActionCollection());
        }

        public TriggerActionCollection Actions => (TriggerActionCollection)GetValue(ActionsProperty);

        protected DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected void InvokeActions(object parameter)
        {
            foreach (TriggerAction action in Actions)
                action.CallInvoke(AssociatedObject, parameter);
        }
    }

    /// <summary>
    /// Runs its actions each time the element raises the named event. XAML sets EventName before it
    /// adds the trigger to an element.
    /// </summary>
    public class EventTrigger : TriggerBase
    {
        private Delegate _handler;
        private EventInfo _event;

        public EventTrigger()
        {
        }

        public EventTrigger(string eventName)
        {
            EventName = eventName;
        }

        /// <summary>
        /// In this stub EventName is a plain property with no default and is read only in
        /// OnAttached. A trigger attached without a name therefore throws, and renaming it later
        /// has no effect. In the library, EventName defaults to "Loaded" and moves the handler to
        /// the new event when it changes.
        /// </summary>
        public string EventName { get; set; }

        protected override void OnAttached()
        {
            _event = AssociatedObject.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"'{AssociatedObject.GetType().Name}' has no event '{EventName}'.");
            var invoke = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            _handler = Delegate.CreateDelegate(_event.EventHandlerType, this, invoke);
            _event.AddEventHandler(AssociatedObject, _handler);
        }

        protected override void OnDetaching()
        {
            _event?.RemoveEventHandler(AssociatedObject, _handler);
        }

        private void OnEvent(object sender, EventArgs eventArgs) => InvokeActions(eventArgs);

        protected override Freezable CreateInstanceCore() => new EventTrigger(EventName);
    }

    public abstract class TriggerAction : Animatable
    {
        internal DependencyObject AssociatedObject { get; private set; }

        internal void CallInvoke(DependencyObject associatedObject, object parameter)
        {
            AssociatedObject = associatedObject;
            Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>
    /// Runs Command; without one, the command named CommandName is taken from the element's
    /// DataContext.
    /// </summary>
    public sealed class InvokeCommandAction : TriggerAction<DependencyObject>
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public string CommandName { get; set; }

        protected override void Invoke(object parameter)
        {
            ICommand command = Command;
            if (command == null && CommandName != null && AssociatedObject is FrameworkElement element && element.DataContext != null)
            {
                command = element.DataContext.GetType().GetProperty(CommandName)?.GetValue(element.DataContext) as ICommand;
            }
            // Here the event arguments always reach CanExecute and Execute. The library passes
            // CommandParameter when it is set, and passes the event arguments only when
            // PassEventArgsToCommand is true; otherwise it passes null.
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
