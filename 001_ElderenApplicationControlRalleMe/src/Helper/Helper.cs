/*
 * Supplies WPF attached properties that let XAML drive behaviour plain bindings cannot reach, with
 * all work done in each property's change callback. The PasswordBox helper swaps an EventTrigger
 * that invokes a data-context command, and the RichTextBox helper replaces the document content
 * with a bound Section and wires its hyperlinks. The visibility helper maps a bool? or a
 * collection to Visible or Collapsed, and the window helper copies a string into the hosting
 * window's title, waiting for Loaded when no window is found yet. UrlHelper holds two standalone
 * checks on absolute URL strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Elderen.ApplicationControl.RalleMex.Extensions;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using EventTrigger = Microsoft.Xaml.Behaviors.EventTrigger;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    /// <summary>
    /// Attached property that invokes the NotifyPasswordChangedCommand of the bound data context whenever the named PasswordBox event is raised.
    /// </summary>
    public class PasswordBoxHelper : DependencyObject
    {
        /// <summary>
        /// The callback runs only when the value changes, so assigning the same event name again
        /// does nothing, and an unset property leaves the PasswordBox untouched.
        /// </summary>
        public static readonly DependencyProperty PasswordChangesOnEventProperty =
        DependencyProperty.RegisterAttached("PasswordChangesOnEvent",
            typeof(string),
            typeof(PasswordBoxHelper),
            new PropertyMetadata(null, OnPasswordChangesOnEventPropertyChanged));

        public static string GetPasswordChangesOnEvent(DependencyObject obj)
        {
            return (string)obj.GetValue(PasswordChangesOnEventProperty);
        }

        public static void SetPasswordChangesOnEvent(DependencyObject obj, string value)
        {
            obj.SetValue(PasswordChangesOnEventProperty, value);
        }

        /// <summary>
        /// Changing the value from "PasswordChanged" to "LostFocus" first strips the old command
        /// action and then adds a trigger for LostFocus, so the old and new events are not both
        /// wired. The removal never compares event names: every EventTrigger holding an action with
        /// this command name is cleared. A null or whitespace new value only removes.
        /// </summary>
        private static void OnPasswordChangesOnEventPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            if (passwordBox == null)
            {
                return;
            }

            var oldValue = e.OldValue as string;
            var newValue = e.NewValue as string;

            // Once we have disabled the behavior, we want to remove any EventTrigger with an InvokeCommandAction action with the NotifyPasswordChangedCommand method
            if (!string.IsNullOrWhiteSpace(oldValue))
            {
                var triggers = Interaction.GetTriggers(passwordBox);
                // ToArray takes snapshots because triggers and actions are removed while being
                // walked; iterating the live collections would throw on modification.
                foreach (var eventTrigger in triggers.ToArray())
                {
                    if (!(eventTrigger is EventTrigger))
                    {
                        continue;
                    }

                    // Foreach action we find
                    foreach (var triggerAction in eventTrigger.Actions.ToArray())
                    {
                        var invokeCommandAction = triggerAction as InvokeCommandAction;

                        if (invokeCommandAction == null)
                            continue;

                        // That is a InvokeCommandActionName with a CommandName equals to NotifyPasswordChangedCommand, we remove it
                        if (invokeCommandAction.CommandName == "NotifyPasswordChangedCommand")
                        {
                            eventTrigger.Actions.Remove(triggerAction);

                            // If there are no more actions, we want to remove the trigger as well
                            if (eventTrigger.Actions.Count == 0)
                            {
                                triggers.Remove(eventTrigger);
                            }
                            // Only the first matching action in each trigger is removed before
                            // moving on to the next trigger.
                            break;
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(newValue))
            {
                // We create a new EventTrigger
                var eventTrigger = new EventTrigger(newValue);

                // We bind the NotifyPasswordChangedCommand command from the ViewModel to the Action using InvokeCommandAction
                var invokeCommandAction = new InvokeCommandAction { CommandName = "NotifyPasswordChangedCommand" };
                // The binding has a path but no source, so it resolves against the data context
                // the attached action inherits.
                BindingOperations.SetBinding(invokeCommandAction,
                                              InvokeCommandAction.CommandProperty,
                                              new Binding("NotifyPasswordChangedCommand"));

                // Add the action to the trigger
                eventTrigger.Actions.Add(invokeCommandAction);

                // And add it to the behaviors of the PasswordBox
                Interaction.GetTriggers(passwordBox).Add(eventTrigger);
            }
        }
    }

    /// <summary>
    ///     AttachedProperty used to show a Section inside a RichTextBox.
    ///     RichTextBox's Document property is not bindable
    /// </summary>
    public class RichTextBoxHelper
    {
        public static readonly DependencyProperty SectionProperty =
            DependencyProperty.RegisterAttached("Section",
                                                typeof(Section),
                                                typeof(RichTextBoxHelper),
                                                new PropertyMetadata(null, OnSectionPropertyChanged));
        public static Section GetSection(DependencyObject obj)
        {
            return (Section)obj.GetValue(SectionProperty);
        }

        public static void SetSection(DependencyObject obj, Section value)
        {
            obj.SetValue(SectionProperty, value);
        }

        /// <summary>
        /// Each change empties the document first, so a null new value leaves an empty RichTextBox
        /// instead of the previous section. IsDocumentEnabled lets hyperlinks inside the content
        /// respond to clicks.
        /// </summary>
        private static void OnSectionPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var richTextBox = sender as RichTextBox;
            if (richTextBox == null)
            {
                return;
            }

            var newSection = e.NewValue as Section;

            // Reset Document Format and Content
            richTextBox.IsDocumentEnabled = true;
            richTextBox.Document.Blocks.Clear();

            if (newSection == null)
            {
                return;
            }

            // Attach click handlers to the hyperlinks
            newSection.Blocks.ForEach<Hyperlink>(hyperlink =>
            {
                // Detaching before attaching keeps one handler per hyperlink even when the same
                // Section is shown again; attaching twice would open each link twice per click.
                hyperlink.Click -= OnHyperlinkClick;
                hyperlink.Click += OnHyperlinkClick;
            });

            // A Section can belong to only one FlowDocument at a time, so one instance cannot be
            // shown in two RichTextBoxes at once; clearing Blocks above releases the section this
            // box showed before.
            richTextBox.Document.Blocks.Add(newSection);
        }

        /// <summary>
        /// Opens the link's NavigateUri, so every Hyperlink in the section needs one; a null
        /// NavigateUri makes ToString throw NullReferenceException.
        /// </summary>
        internal static void OnHyperlinkClick(object sender, RoutedEventArgs mouseButtonEventArgs)
        {
            if (!(sender is Hyperlink link)) return;

            System.Diagnostics.Process.Start(link.NavigateUri.ToString());
        }
    }

    static class UrlHelper
    {
        public static bool IsValidUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uriResult))
                return false;
            if (!Uri.CheckSchemeName(uriResult.Scheme))
                return false;
            return Uri.CheckHostName(uriResult.Host) != UriHostNameType.Unknown;
        }

        public static bool IsValidHttpsUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uriResult))
                return false;
            if (!Uri.CheckSchemeName(uriResult.Scheme))
                return false;
            if (Uri.CheckHostName(uriResult.Host) == UriHostNameType.Unknown)
                return false;
            return uriResult.Scheme == Uri.UriSchemeHttps;
        }
    }

    /// <summary>
    /// Every callback writes Visibility directly and hides with Collapsed, never Hidden, so a
    /// hidden element gives up its layout space. Callbacks run only on a value change: the defaults
    /// are null, so assigning null first leaves the element at its own Visibility. For collection
    /// properties only a new collection reference triggers a check, so items later added to the
    /// same collection do not update visibility. When several of these properties sit on one
    /// element, the last one changed wins.
    /// </summary>
    public class VisibilityHelper : DependencyObject
    {
        public static readonly DependencyProperty VisibleWhenTrueProperty =
            DependencyProperty.RegisterAttached("VisibleWhenTrue",
                                                typeof(bool?),
                                                typeof(VisibilityHelper),
                                                new PropertyMetadata(null, OnVisibleWhenTruePropertyChanged));
        public static bool? GetVisibleWhenTrue(DependencyObject obj)
        {
            return (bool?)obj.GetValue(VisibleWhenTrueProperty);
        }

        public static void SetVisibleWhenTrue(DependencyObject obj, bool? value)
        {
            obj.SetValue(VisibleWhenTrueProperty, value);
        }

        public static readonly DependencyProperty VisibleWhenFalseProperty =
            DependencyProperty.RegisterAttached("VisibleWhenFalse",
                                                typeof(bool?),
                                                typeof(VisibilityHelper),
                                                new PropertyMetadata(null, OnVisibleWhenFalsePropertyChanged));

        public static bool? GetVisibleWhenFalse(DependencyObject obj)
        {
            return (bool?)obj.GetValue(VisibleWhenFalseProperty);
        }

        public static void SetVisibleWhenFalse(DependencyObject obj, bool? value)
        {
            obj.SetValue(VisibleWhenFalseProperty, value);
        }

        public static readonly DependencyProperty HiddenWhenTrueProperty =
            DependencyProperty.RegisterAttached("HiddenWhenTrue",
                                                typeof(bool?),
                                                typeof(VisibilityHelper),
                                                new PropertyMetadata(null, OnHiddenWhenTruePropertyChanged));

        public static bool? GetHiddenWhenTrue(DependencyObject obj)
        {
            return (bool?)obj.GetValue(HiddenWhenTrueProperty);
        }

        public static void SetHiddenWhenTrue(DependencyObject obj, bool? value)
        {
            obj.SetValue(HiddenWhenTrueProperty, value);
        }

        public static readonly DependencyProperty HiddenWhenFalseProperty =
            DependencyProperty.RegisterAttached("HiddenWhenFalse",
                                                typeof(bool?),
                                                typeof(VisibilityHelper),
                                                new PropertyMetadata(null, OnHiddenWhenFalsePropertyChanged));

        public static bool? GetHiddenWhenFalse(DependencyObject obj)
        {
            return (bool?)obj.GetValue(HiddenWhenFalseProperty);
        }
        public static void SetHiddenWhenFalse(DependencyObject obj, bool? value)
        {
            obj.SetValue(HiddenWhenFalseProperty, value);
        }

        public static readonly DependencyProperty HiddenWhenPopulatedProperty =
            DependencyProperty.RegisterAttached("HiddenWhenPopulated",
                typeof(IEnumerable),
                typeof(VisibilityHelper),
                new PropertyMetadata(null, OnHiddenWhenPopulatedPropertyChanged));

        public static IEnumerable GetHiddenWhenPopulated(DependencyObject obj)
        {
            return (IEnumerable) obj.GetValue(HiddenWhenPopulatedProperty);
        }

        public static void SetHiddenWhenPopulated(DependencyObject obj, IEnumerable value)
        {
            obj.SetValue(HiddenWhenPopulatedProperty, value);
        }

        public static readonly DependencyProperty VisibleWhenPopulatedProperty =
            DependencyProperty.RegisterAttached("VisibleWhenPopulated",
                typeof(IEnumerable),
                typeof(VisibilityHelper),
                new PropertyMetadata(null, OnVisibleWhenPopulatedPropertyChanged));

        public static IEnumerable GetVisibleWhenPopulated(DependencyObject obj)
        {
            return (IEnumerable)obj.GetValue(VisibleWhenPopulatedProperty);
        }

        public static void SetVisibleWhenPopulated(DependencyObject obj, IEnumerable value)
        {
            obj.SetValue(VisibleWhenPopulatedProperty, value);
        }

        public static readonly DependencyProperty VisibleWhenEmptyProperty =
            DependencyProperty.RegisterAttached("VisibleWhenEmpty",
                typeof(IEnumerable),
                typeof(VisibilityHelper),
                new PropertyMetadata(null, OnVisibleWhenEmptyPropertyChanged));

        public static IEnumerable GetVisibleWhenEmpty(DependencyObject obj)
        {
            return (IEnumerable)obj.GetValue(VisibleWhenEmptyProperty);
        }

        public static void SetVisibleWhenEmpty(DependencyObject obj, IEnumerable value)
        {
            obj.SetValue(VisibleWhenEmptyProperty, value);
        }

        public static readonly DependencyProperty HiddenWhenEmptyProperty =
            DependencyProperty.RegisterAttached("HiddenWhenEmpty",
                typeof(IEnumerable),
                typeof(VisibilityHelper),
                new PropertyMetadata(null, OnHiddenWhenEmptyPropertyChanged));

        public static IEnumerable GetHiddenWhenEmpty(DependencyObject obj)
        {
            return (IEnumerable)obj.GetValue(HiddenWhenEmptyProperty);
        }

        public static void SetHiddenWhenEmpty(DependencyObject obj, IEnumerable value)
        {
            obj.SetValue(HiddenWhenEmptyProperty, value);
        }

        private static void OnHiddenWhenEmptyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element)) return;

            // A null collection counts as empty here, so binding null collapses the element.
            var newValue = (IEnumerable)e.NewValue;
            element.Visibility = IsEmpty(newValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnVisibleWhenEmptyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (IEnumerable)e.NewValue;
            element.Visibility = IsEmpty(newValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnVisibleWhenPopulatedPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (IEnumerable)e.NewValue;
            element.Visibility = IsPopulated(newValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnHiddenWhenPopulatedPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (IEnumerable)e.NewValue;
            element.Visibility = IsPopulated(newValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnHiddenWhenFalsePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (bool?) e.NewValue;
            // Collapses only on an explicit false; null and true both give Visible.
            element.Visibility = newValue == false ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnHiddenWhenTruePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (bool?) e.NewValue;
            // Collapses only on an explicit true; null and false both give Visible.
            element.Visibility = newValue == true ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnVisibleWhenFalsePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (bool?) e.NewValue;
            // Shows only on an explicit false; null and true both collapse the element.
            element.Visibility = newValue == false ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnVisibleWhenTruePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var newValue = (bool?) e.NewValue;
            // Shows only on an explicit true; null and false both collapse the element.
            element.Visibility = newValue == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool IsPopulated(IEnumerable collection)
        {
            // Asks only whether a fresh enumerator yields a first item, so a lazy sequence is
            // never counted in full; null counts as not populated.
            return collection != null && collection.GetEnumerator().MoveNext();
        }

        private static bool IsEmpty(IEnumerable collection)
        {
            // The exact inverse of IsPopulated, including null, which counts as empty.
            return collection == null || !collection.GetEnumerator().MoveNext();
        }
    }

    public static class WindowHelper
    {
        /// <summary>
        /// The default is an empty string, so the callback runs only once a different title is set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached("Title",
            typeof(string),
            typeof(WindowHelper),
            new PropertyMetadata(string.Empty, OnTitlePropertyChanged));

        public static string GetTitle(DependencyObject obj)
        {
            return (string) obj.GetValue(TitleProperty);
        }

        public static void SetTitle(DependencyObject obj, string value)
        {
            obj.SetValue(TitleProperty, value);
        }

        /// <summary>
        /// The nearest Window up the element tree wins over the application's main window, which is
        /// only a fallback. When neither exists, a Loaded handler is added; it is never removed, so
        /// each later Loaded event reapplies the title, and every change made before loading adds
        /// another handler.
        /// </summary>
        private static void OnTitlePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is FrameworkElement fe))
                return;

            var window = fe.FindParentOfType<Window>() ?? Application.Current.MainWindow;
            if (window == null)
            {
                // Queue the update for when the control is hosted inside a Window.
                fe.Loaded += OnControlLoaded;
            }
            else
            {
                // The control is already in a Window, update it now.
                UpdateTitle(fe);
            }
        }

        private static void OnControlLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            UpdateTitle((FrameworkElement)sender);
        }

        /// <summary>
        /// Reads the current attached value rather than the one that triggered the change, so a
        /// Loaded handler queued earlier still applies the latest title; when no window is found
        /// even then, nothing changes.
        /// </summary>
        private static void UpdateTitle(FrameworkElement fe)
        {
            var window = fe.FindParentOfType<Window>() ?? Application.Current.MainWindow;
            if (window != null)
            {
                window.Title = GetTitle(fe);
            }
        }
    }
}
