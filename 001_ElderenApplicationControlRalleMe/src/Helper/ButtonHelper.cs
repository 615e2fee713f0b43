/*
 * Provides attached IsDefault and IsCancel flags that copy their value onto a Button's own
 * IsDefault and IsCancel properties. This lets the flags be set or bound wherever an attached
 * property can be. Elements that are not Buttons accept the values but are otherwise left
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    public class ButtonHelper : DependencyObject
    {
        #region IsDefault
        public static bool GetIsDefault(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDefaultProperty);
        }

        public static void SetIsDefault(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDefaultProperty, value);
        }
        #endregion

        #region IsCancel
        public static bool GetIsCancel(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsCancelProperty);
        }

        public static void SetIsCancel(DependencyObject obj, bool value)
        {
            obj.SetValue(IsCancelProperty, value);
        }
        #endregion

        /// <summary>
        /// The callback fires only when the value changes, so leaving the default false never
        /// touches the button. Setting true and later false does reset Button.IsDefault to false.
        /// </summary>
        public static readonly DependencyProperty IsDefaultProperty =
            DependencyProperty.RegisterAttached("IsDefault", typeof(bool), typeof(ButtonHelper),
                new PropertyMetadata(false, OnIsDefaultPropertyChanged));

        public static readonly DependencyProperty IsCancelProperty =
            DependencyProperty.RegisterAttached("IsCancel", typeof(bool), typeof(ButtonHelper),
                new PropertyMetadata(false, OnIsCancelPropertyChanged));

        /// <summary>
        /// The new value is copied as is, so clearing the flag also clears the button's own
        /// IsCancel.
        /// </summary>
        private static void OnIsCancelPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is Button button)) { return; }
            var isCancel = (bool)e.NewValue;
            button.IsCancel = isCancel;
        }

        private static void OnIsDefaultPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is Button button)) { return; }
            var isDefault = (bool)e.NewValue;
            button.IsDefault = isDefault;
        }


    }
}
