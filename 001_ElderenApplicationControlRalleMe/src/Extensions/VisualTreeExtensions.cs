/*
 * Walks up the visual tree to the nearest ancestor of a given type.
 */
using System.Windows;
using System.Windows.Media;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public static class VisualTreeExtensions
    {
        public static T FindParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element == null)
                return null;
            // The search starts at the parent, so the element itself is never returned. Null comes
            // back for a null element or when no ancestor matches.
            var parent = VisualTreeHelper.GetParent(element);

            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }
    }
}
