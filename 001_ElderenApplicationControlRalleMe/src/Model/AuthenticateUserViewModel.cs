/*
 * Backs a sign-in prompt that checks a typed user name and password, can require membership in a
 * group given by SID, and can cap the number of tries. AuthenticateUserCommand takes the
 * PasswordBox as its parameter, so the password is read from the control and never held in a
 * property. Each attempt increments AuthenticationAttempts and writes any failure message through
 * the IDataErrorInfo indexer under the key "Password". On success it fills AuthenticatedByUserName
 * and AuthenticatedByUserSid and raises UserAuthenticated. Whether the authenticate command can
 * run depends on IsBusy, UserName and the attempt cap, and the IsBusy and Error setters and
 * NotifyPasswordChangedCommand invalidate it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Elderen.Xaml.Common.ViewModels;
using Elderen.ApplicationControl.RalleMex.Resources;
using Elderen.ApplicationControl.RalleMex.Extensions;

namespace Elderen.ApplicationControl.RalleMex.Model
{
    public class AuthenticateUserViewModel : BaseModel, IDataErrorInfo
    {
        /// <summary>
        /// True while an attempt runs; the setter invalidates AuthenticateUserCommand because
        /// OnCanAuthenticateUserCommand returns false while busy.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            protected set
            {
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
                this.AuthenticateUserCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Set false at the start of each attempt and true only after logon and any group check
        /// succeed; the finally block of OnAuthenticateUserCommand reads it to decide between
        /// clearing and selecting the password.
        /// </summary>
        public bool IsUserAuthenticated
        {
            get => _isUserAuthenticated;
            protected set
            {
                _isUserAuthenticated = value;
                NotifyPropertyChanged("IsUserAuthenticated");
            }
        }

        /// <summary>
        /// Counts every attempt since construction, successful or not, and nothing in this class
        /// lowers it, so with a cap of 3 a fourth attempt is refused even if earlier ones
        /// succeeded.
        /// </summary>
        public int AuthenticationAttempts
        {
            get => _authenticationAttempts;
            set
            {
                _authenticationAttempts = value;
                NotifyPropertyChanged("AuthenticationAttempts");
            }
        }

        /// <summary>
        /// Set from the identity of the latest successful attempt; a later failed attempt leaves
        /// them as they were.
        /// </summary>
        public String AuthenticatedByUserName { get; private set; }
        public String AuthenticatedByUserSid { get; private set; }

        public DelegateCommand AuthenticateUserCommand { get; protected set; }
        public DelegateCommand CancelCommand { get; protected set; }
        public DelegateCommand NotifyPasswordChangedCommand { get; protected set; }

        /// <summary>
        /// UserAuthenticated is raised from the finally block after a successful attempt, once the
        /// password box has been cleared; UserCanceled is raised by CancelCommand.
        /// </summary>
        public event EventHandler UserAuthenticated;
        public event EventHandler UserCanceled;

        // Defines the text the user sees when they see the prompt to enter the username and password.
        public String Instruction
        {
            get => (string)GetValue(InstructionProperty);
            set => SetValue(InstructionProperty, value);
        }
        public static readonly DependencyProperty InstructionProperty =
            DependencyProperty.Register("Instruction", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_EnterAUserNameAndPasswordForAMemberOfTheAuthorizedGroup));

        // Defines the text the end user sees when the maximum number of authentication attempts has been exceeded.
        public String MaximumAuthenticationAttemptsExceededErrorMessage
        {
            get => (string)GetValue(MaximumAuthenticationAttemptsExceededErrorMessageProperty);
            set => SetValue(MaximumAuthenticationAttemptsExceededErrorMessageProperty, value);
        }

        /// <summary>
        /// Copied into Error when a failed attempt reaches MaximumAuthenticationAttempts.
        /// </summary>
        public static readonly DependencyProperty MaximumAuthenticationAttemptsExceededErrorMessageProperty =
            DependencyProperty.Register("MaximumAuthenticationAttemptsExceededErrorMessage", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_YouHaveExceededTheMaximumAllowedAuthenticationAttempts));

        public String UserNameLabelText
        {
            get => (string)GetValue(UserNameLabelTextProperty);
            set => SetValue(UserNameLabelTextProperty, value);
        }
        public static readonly DependencyProperty UserNameLabelTextProperty =
            DependencyProperty.Register("UserNameLabelText", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_UserNameLabel));

        public String PasswordLabelText
        {
            get => (string)GetValue(PasswordLabelTextProperty);
            set => SetValue(PasswordLabelTextProperty, value);
        }
        public static readonly DependencyProperty PasswordLabelTextProperty =
            DependencyProperty.Register("PasswordLabelText", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_PasswordLabel));

        public String OkButtonText
        {
            get => (string)GetValue(OkButtonTextProperty);
            set => SetValue(OkButtonTextProperty, value);
        }
        public static readonly DependencyProperty OkButtonTextProperty =
            DependencyProperty.Register("OkButtonText", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_OK));

        public String CancelButtonText
        {
            get => (string)GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(StringResources.AuthenticateUserViewModel_Cancel));

        public String UserName
        {
            get => (string)this.GetValue(UserNameProperty);
            set => this.SetValue(UserNameProperty, value);
        }
        /// <summary>
        /// The static callback forwards the old value to the virtual instance method, which a
        /// derived class can override; the base version does nothing.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty =
            DependencyProperty.Register("UserName", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(null, new PropertyChangedCallback(OnUserNamePropertyChanged)));
        private static void OnUserNamePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((AuthenticateUserViewModel)sender).OnUserNamePropertyChanged((String)e.OldValue);
        }

        public String RequiredGroupMembershipSid
        {
            get => (string)this.GetValue(RequiredGroupMembershipSidProperty);
            set => this.SetValue(RequiredGroupMembershipSidProperty, value);
        }
        /// <summary>
        /// Read on every attempt; null, empty or whitespace skips the group check entirely.
        /// </summary>
        public static readonly DependencyProperty RequiredGroupMembershipSidProperty =
            DependencyProperty.Register("RequiredGroupMembershipSid", typeof(String), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(null, new PropertyChangedCallback(OnRequiredGroupMembershipSidPropertyChanged)));
        private static void OnRequiredGroupMembershipSidPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((AuthenticateUserViewModel)sender).OnRequiredGroupMembershipSidPropertyChanged((String)e.OldValue);
        }

        public String RequiredGroupMembershipName
        {
            get => (string)this.GetValue(RequiredGroupMembershipNameProperty);
            set => this.SetValue(RequiredGroupMembershipNameProperty, value);
        }
        public static readonly DependencyProperty RequiredGroupMembershipNameProperty =
            DependencyProperty.Register("RequiredGroupMembershipName", typeof(String), typeof(AuthenticateUserViewModel),
            new PropertyMetadata(null));

        public Boolean IsUserNameEnabled
        {
            get => (Boolean)this.GetValue(IsUserNameEnabledProperty);
            set => this.SetValue(IsUserNameEnabledProperty, value);
        }
        public static readonly DependencyProperty IsUserNameEnabledProperty =
            DependencyProperty.Register("IsUserNameEnabled", typeof(Boolean), typeof(AuthenticateUserViewModel),
            new PropertyMetadata(true));

        /// <summary>
        /// Null means no cap. With a value N, the Nth failed attempt sets Error, and
        /// OnCanAuthenticateUserCommand refuses any attempt once the count reaches N.
        /// </summary>
        public Int32? MaximumAuthenticationAttempts
        {
            get => (Int32?)GetValue(MaximumAuthenticationAttemptsProperty);
            set => SetValue(MaximumAuthenticationAttemptsProperty, value);
        }

        public static readonly DependencyProperty MaximumAuthenticationAttemptsProperty =
            DependencyProperty.Register("MaximumAuthenticationAttempts", typeof(Int32?), typeof(AuthenticateUserViewModel),
                new PropertyMetadata(null));

        protected virtual void OnRequiredGroupMembershipSidPropertyChanged(String oldValue)
        {
        }

        protected virtual void OnUserNamePropertyChanged(String oldValue)
        {
        }

        /// <summary>
        /// Commands are created here, after which the IsBusy and Error setters can call
        /// InvalidateCanExecute on them.
        /// </summary>
        public AuthenticateUserViewModel()
        {
            this.AuthenticationAttempts = 0;
            this._dctPropertyError = new Dictionary<string, string>();
            this.AuthenticateUserCommand = new DelegateCommand(this.OnAuthenticateUserCommand, this.OnCanAuthenticateUserCommand);
            this.CancelCommand = new DelegateCommand(this.OnCancelCommand);
            this.NotifyPasswordChangedCommand = new DelegateCommand(this.OnNotifyPasswordChangedCommand);
        }

        /// <summary>
        /// Clears UserName and the authenticated flag before raising UserCanceled; the password box
        /// is not touched here.
        /// </summary>
        private void OnCancelCommand(Object parameter)
        {
            this.UserName = null;
            this.IsUserAuthenticated = false;
            this.UserCanceled?.Invoke(this, EventArgs.Empty);
        }

        private void OnAuthenticateUserCommand(Object parameter)
        {
            // The pattern both checks the type and binds passwordBox; a null parameter also fails
            // it. The throw comes before the try, so the finally block does not run and IsBusy is
            // not changed.
            if (!(parameter is PasswordBox passwordBox))
            {
                throw new ArgumentException("parameter must be a PasswordBox", nameof(parameter));
            }

            try
            {
                this.IsBusy = true;
                // A sign-in from an earlier attempt does not count for this one.
                this.IsUserAuthenticated = false;

                // The count rises before logon, so an attempt that throws still counts toward the
                // cap.
                this.AuthenticationAttempts = this.AuthenticationAttempts + 1;
                WindowsIdentity newIdentity;
                try
                {
                    newIdentity = AuthenticationExtensions.LogonUser(this.UserName, passwordBox);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // Fail gracefully by wrapping the Win32Exception in a UIMessageException.
                    throw new UIMessageException(e.Message, e);
                }
                // The identity and its logon token are released when this attempt ends.
                using var attemptIdentity = newIdentity;

                // Confirm the user is a member of the authorized group.
                if (!String.IsNullOrWhiteSpace(this.RequiredGroupMembershipSid))
                {
                    // Only runs when RequiredGroupMembershipSid has text; a failure is raised as a
                    // UIMessageException so the catch below shows its message.
                    if (!AuthenticationExtensions.IsUserInGroup(newIdentity, this.RequiredGroupMembershipSid))
                    {
                        throw new UIMessageException(StringResources.CustomXamlViewModel_ErrorUserProvidedIsNotAMemberOfTheRequiredGroup);
                    }
                }

                // User.Value is the SID of the signed-in account in string form.
                this.AuthenticatedByUserSid = newIdentity.User.Value;
                this.AuthenticatedByUserName = newIdentity.Name;

                // An error left by an earlier failed attempt is cleared.
                this["Password"] = null;
                this.IsUserAuthenticated = true;
            }
            catch (Exception e)
            {
                // An exception implementing IUIException supplies UIMessage, and any other
                // supplies Message; leading and trailing carriage returns and line feeds are
                // trimmed before the text is stored as the password error.
                if (e is IUIException uiException )
                {
                    this["Password"] = uiException.UIMessage.Trim('\r', '\n');
                }
                else
                {
                    this["Password"] = e.Message.Trim('\r', '\n');
                }

                // The cap is checked only on failure. Example: with a cap of 3, the third failure
                // gives 3 >= 3, so Error is set and both commands are invalidated; a success on
                // the third try leaves Error unchanged.
                if (this.MaximumAuthenticationAttempts.HasValue)
                {
                    // Check if any more attempts are allowed.
                    if (this.AuthenticationAttempts >= this.MaximumAuthenticationAttempts.Value)
                    {
                        // Update the error message.
                        this.Error = this.MaximumAuthenticationAttemptsExceededErrorMessage;

                        // Update the command can execute states.
                        this.CancelCommand.InvalidateCanExecute();
                        this.AuthenticateUserCommand.InvalidateCanExecute();
                    }
                }
            }
            finally
            {
                // On failure the whole password is selected, so the next typed text replaces it.
                if (this.IsUserAuthenticated)
                {
                    passwordBox.Clear();
                    this.UserAuthenticated?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    passwordBox.SelectAll();
                }

                // Cleared last, after UserAuthenticated handlers have returned, so the command
                // cannot run again while they execute.
                this.IsBusy = false;
            }
        }

        /// <summary>
        ///     Returns whether or not the user can be authenticated.
        /// </summary>
        /// <param name="parameter">A reference to the panel containing all the elements.</param>
        /// <returns>Whether or not the user can be authenticated.</returns>
        private Boolean OnCanAuthenticateUserCommand(Object parameter)
        {
            if (this.IsBusy)
            {
                return false;
            }

            if (String.IsNullOrWhiteSpace(this.UserName))
            {
                return false;
            }

            // Uses the same comparison as the failure path: with a cap of 3, counts 0 to 2 allow
            // an attempt and 3 refuses.
            if (this.MaximumAuthenticationAttempts.HasValue)
            {
                if (this.AuthenticationAttempts >= this.MaximumAuthenticationAttempts.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invalidates the authenticate command when the view reports a password change, because
        /// the password lives only in the PasswordBox and no property of this class changes.
        /// </summary>
        private void OnNotifyPasswordChangedCommand(Object parameter)
        {
            this.AuthenticateUserCommand.InvalidateCanExecute();
        }


        #region IDataErrorInfo Members


        /// <summary>
        /// The setter invalidates both commands. In this class it is assigned only when the attempt
        /// cap is reached.
        /// </summary>
        public String Error
        {
            get
            {
                return _objectError;
            }
            set
            {
                _objectError = value;
                this.NotifyPropertyChanged("Error");

                // Notify the command that can execute might have changed.
                this.AuthenticateUserCommand.InvalidateCanExecute();
                this.CancelCommand.InvalidateCanExecute();
            }
        }

        // ReSharper disable once ArrangeModifiersOrder
        public  String this[String columnName]
        {
            get
            {
                // Null for a key with no recorded error, which IDataErrorInfo treats as no error.
                if (!this._dctPropertyError.ContainsKey(columnName))
                {
                    return null;
                }

                return this._dctPropertyError[columnName];
            }
            set
            {
                // Null removes the entry and any other string stores or replaces it. "Item[]" and
                // "[]" are raised so bindings to the indexer read their error again, and "Error"
                // is raised as well.
                if (value is null)
                {
                    if (this._dctPropertyError.ContainsKey(columnName))
                    {
                        this._dctPropertyError.Remove(columnName);
                    }
                }
                else
                {
                    this._dctPropertyError[columnName] = value;
                }

                this.NotifyPropertyChanged("Item[]");
                this.NotifyPropertyChanged("[]");
                this.NotifyPropertyChanged("Error");
            }
        }

        #endregion

        private Boolean _isUserAuthenticated;
        private Int32 _authenticationAttempts;
        private Boolean _isBusy;
        private String _objectError;
        /// <summary>
        /// Per-property error text keyed by property name; only "Password" is written in this
        /// class.
        /// </summary>
        private readonly Dictionary<String, String> _dctPropertyError;

    }
}
