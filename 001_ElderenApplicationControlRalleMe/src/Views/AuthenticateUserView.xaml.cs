/*
 * Code-behind for the sign-in control, whose view model is held in a dependency property. Each
 * time that property changes, the event handlers move from the old model to the new one. The
 * model's authenticated and canceled events close the hosting window with a true or false
 * DialogResult. Its IsBusy changes swap the cursor between wait and arrow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Elderen.ApplicationControl.RalleMex.Extensions;
using Elderen.ApplicationControl.RalleMex.Model;
using Elderen.ApplicationControl.RalleMex.Utils;

namespace Elderen.ApplicationControl.RalleMex.Views {
    public partial class AuthenticateUserView : UserControl {
        /// <summary>
        /// Default is null, and the callback runs on every change of the value.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty 
            = DependencyProperty.Register(nameof(ViewModel), typeof(AuthenticateUserViewModel), typeof(AuthenticateUserView), new PropertyMetadata(null, OnViewModelPropertyChanged));

        public AuthenticateUserViewModel ViewModel {
            get => (AuthenticateUserViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private static void OnViewModelPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            ((AuthenticateUserView)sender).OnViewModelPropertyChanged((AuthenticateUserViewModel)e.OldValue);
        }

        /// <summary>
        /// Detaching from the old model first keeps a replaced model from still closing this view
        /// or changing its cursor.
        /// </summary>
        protected virtual void OnViewModelPropertyChanged(AuthenticateUserViewModel oldValue) {
            if(oldValue != null) {
                oldValue.UserAuthenticated -= OnUserAuthenticated;
                oldValue.UserCanceled -= OnUserCanceled;
                oldValue.PropertyChanged -= ViewModelOnPropertyChanged;
            }
            if(ViewModel != null) {
                ViewModel.UserAuthenticated += OnUserAuthenticated;
                ViewModel.UserCanceled += OnUserCanceled;
                ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
            }
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch(e.PropertyName) {
                case nameof(AuthenticateUserViewModel.IsBusy):
                    // Reading ViewModel here matches the sender, since handlers are attached only
                    // to the current model.
                    Cursor = ViewModel.IsBusy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
                    break;
            }
        }

        private void OnUserCanceled(object sender, System.EventArgs e) {
            CloseWithResult(false);
        }

        private void OnUserAuthenticated(object sender, System.EventArgs e) {
            CloseWithResult(true);
        }

        public AuthenticateUserView() {
            InitializeComponent();
            // Only LayoutRoot's DataContext is bound to ViewModel, so bindings inside resolve
            // against the model while the control's own DataContext is left as inherited.
            LayoutRoot.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding(nameof(ViewModel)) {Source = this});
            // On load, focus goes to the user name box when it is enabled, otherwise straight to
            // the password box.
            Loaded += (sender, args) => {
                if(ViewModel.IsUserNameEnabled) {
                    UserNameBox.Focus();
                } else {
                    PasswordBox.Focus();
                }
            };
        }

        private void CloseWithResult(bool? result) {
            // Outside a window there is nothing to close, so the result is dropped.
            Window? container = this.FindParentOfType<Window>();
            if(container is null) {
                return;
            }
            container.DialogResult = result;
            container.Close();
        }
    }
}
