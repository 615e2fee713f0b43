/*
 * Lets XAML give any element a brush provider and a target brush property, then wires two bindings
 * so that property follows the approval status in the element's data context. Whenever either
 * attached property changes, Configure reads both values. Once both are non-null, it binds the
 * provider's ApprovalStatus to the element's DataContext.ApprovalStatus and binds the chosen
 * property to the provider's CurrentBrush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    public class ApprovalStatusBrush : DependencyObject
    {
        public static readonly DependencyProperty ProviderProperty =
            DependencyProperty.RegisterAttached("Provider", typeof(ApprovalStatusBrushProvider), typeof(ApprovalStatusBrush), new PropertyMetadata(null, OnProviderPropertyChanged));

        public static ApprovalStatusBrushProvider GetProvider(DependencyObject obj)
        {
            return (ApprovalStatusBrushProvider)obj.GetValue(ProviderProperty);
        }

        public static void SetProvider(DependencyObject obj, ApprovalStatusBrushProvider value)
        {
            obj.SetValue(ProviderProperty, value);
        }

        /// <summary>
        /// Defaults to Border.BackgroundProperty, so GetBrushProperty already returns a property
        /// when only Provider has been set.
        /// </summary>
        public static readonly DependencyProperty BrushPropertyProperty =
            DependencyProperty.RegisterAttached("BrushProperty", typeof(DependencyProperty), typeof(ApprovalStatusBrush), new PropertyMetadata(Border.BackgroundProperty, OnBrushPropertyPropertyChanged));

        public static DependencyProperty GetBrushProperty(DependencyObject obj)
        {
            return (DependencyProperty)obj.GetValue(BrushPropertyProperty);
        }

        public static void SetBrushProperty(DependencyObject obj, DependencyProperty value)
        {
            obj.SetValue(BrushPropertyProperty, value);
        }

        private static void OnBrushPropertyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Configure(sender);
        }

        private static void OnProviderPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Configure(sender);
        }

        private static void Configure(DependencyObject sender)
        {
            var brushProvider = GetProvider(sender);
            var dependencyProperty = GetBrushProperty(sender);

            // Both values are needed, and nothing is bound while either is null. Because
            // BrushProperty has a non-null default, setting Provider alone is enough.
            if (brushProvider == null || dependencyProperty == null) { return; }

            // The path is resolved against the element itself, so it reads the element's current
            // DataContext and follows later changes to it. SetBinding replaces any earlier binding
            // on the provider, so a provider shared by several elements follows whichever element
            // was configured last.
            BindingOperations.SetBinding(brushProvider, ApprovalStatusBrushProvider.ApprovalStatusProperty, new Binding("DataContext.ApprovalStatus") { Source = sender });
            // CurrentBrush is a plain CLR property, so this binding sees updates only through the
            // provider's PropertyChanged event.
            BindingOperations.SetBinding(sender, dependencyProperty, new Binding(nameof(ApprovalStatusBrushProvider.CurrentBrush)) { Source = brushProvider });
        }
    }
}
