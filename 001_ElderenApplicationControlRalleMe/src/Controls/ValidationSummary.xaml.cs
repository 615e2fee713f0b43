/*
 * Collects validation errors from registered WPF elements and their logical descendants, and shows
 * one message per element in the ItemsSummary list. SetElement attaches a handler at most once per
 * element. Each validation error event then rescans that element's subtree and refreshes the
 * shared _errorMessages map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Elderen.ApplicationControl.RalleMex.Controls
{
    public partial class ValidationSummary : UserControl, IErrorViewer
    {
        readonly List<DependencyObject> _elements = new List<DependencyObject>();
        /// <summary>
        /// The map is keyed by element, so each element contributes at most one message, and a
        /// rescan replaces an entry instead of duplicating it.
        /// </summary>
        readonly Dictionary<FrameworkElement, string> _errorMessages = new Dictionary<FrameworkElement, string>();

        public ValidationSummary()
        {
            InitializeComponent();
        }

        public void SetElement(DependencyObject element)
        {
            if (_elements.Contains(element)) return;
            _elements.Add(element);
            Validation.AddErrorHandler(element, OnElementValidationError);
        }

        void OnElementValidationError(object sender, ValidationErrorEventArgs e)
        {
            GetErrorsRecursive(sender as FrameworkElement, _errorMessages);
        }

        void GetErrorsRecursive(FrameworkElement elem, IDictionary<FrameworkElement, string> errors)
        {
            // Removing the entry first clears it for an element that has become valid, and it
            // keeps the Add below from throwing on a duplicate key.
            errors.Remove(elem);
            if (Validation.GetHasError(elem))
            {
                foreach (ValidationError error in Validation.GetErrors(elem))
                {
                    errors.Add(elem, error.ErrorContent.ToString());
                    // Only the first error of the element is recorded.
                    break;
                }
            }
            foreach (FrameworkElement child in LogicalTreeHelper.GetChildren(elem).OfType<FrameworkElement>())
            {
                GetErrorsRecursive(child, errors);
            }
            // Clearing ItemsSource first makes the list rebind. This runs for each visited
            // element, so the list is refreshed at every level of the recursion.
            ItemsSummary.ItemsSource = null;
            ItemsSummary.ItemsSource = _errorMessages.Values;
        }

    }

}
