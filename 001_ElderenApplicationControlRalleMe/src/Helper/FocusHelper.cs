/*
 * Gives any FrameworkElement an attached FocusOnLoaded flag. When the flag is true, the element
 * requests keyboard focus from its Loaded event.
 */
using System.Windows;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    public class FocusHelper : DependencyObject
    {
        public static readonly DependencyProperty FocusOnLoadedProperty =
            DependencyProperty.RegisterAttached("FocusOnLoaded", typeof(bool), typeof(FocusHelper),
                new PropertyMetadata(false, OnFocusOnLoadedPropertyChanged));

        public static bool GetFocusOnLoaded(DependencyObject obj)
        {
            return (bool)obj.GetValue(FocusOnLoadedProperty);
        }

        public static void SetFocusOnLoaded(DependencyObject obj, bool value)
        {
            obj.SetValue(FocusOnLoadedProperty, value);
        }

        /// <summary>
        /// Trace for false→true: a handler that may be left over is removed, then one is added, so
        /// at most one stays attached. Trace for true→false: the handler stays subscribed and does
        /// nothing, because OnElementLoaded rechecks the flag.
        /// </summary>
        private static void OnFocusOnLoadedPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is FrameworkElement element)) { return; }

            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;

            if (oldValue == false)
            {
                element.Loaded -= OnElementLoaded;
            }

            if (newValue == true)
            {
                element.Loaded += OnElementLoaded;
            }
        }

        private static void OnElementLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (sender is FrameworkElement element)
            {
                // The flag is read again here because turning it off does not unsubscribe this
                // handler.
                if (GetFocusOnLoaded(element))
                {
                    element.Focus();
                }
            }
        }

    }
}
