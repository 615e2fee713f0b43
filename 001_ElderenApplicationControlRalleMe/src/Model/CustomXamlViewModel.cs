using Elderen.Agent;
using Elderen.ApplicationControl.RalleMex.Extensions;
using Elderen.ApplicationControl.RalleMex.Helper;
using Elderen.ApplicationControl.RalleMex.Resources;
using Elderen.ApplicationControl.RalleMex.Utils;
using Elderen.ApplicationControl.RalleMex.Views;
using Elderen.Cryptography;
using Elderen.Data.Contracts.Agent.Approval;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;
using Elderen.Diagnostics;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elderen.ApplicationControl.RalleMex.Model
{
    public class CustomXamlViewModel: CustomXamlFormData, IDataErrorInfo
    {
        private static readonly string AuthenticationLogMessagePrefix = $"RalleMex - Authentication ";

        private bool _isAuthentication;

        /// <summary>
        /// True while an authenticator is being built, checked or run. While it is true,
        /// StartAuthenticationFlowCommand is disabled, so a second challenge cannot start. Both
        /// authentication paths reset it in their finally blocks, so it also drops back on early
        /// returns and on exceptions.
        /// </summary>
        public bool IsAuthentication
        {
            get
            {
                return _isAuthentication;
            }
            private set
            {
                // SetProperty reports whether the stored value changed, and only then are the two
                // commands re-queried. Assigning the same value twice raises nothing and leaves
                // the button state as it was.
                if (SetProperty(ref _isAuthentication, value, nameof(IsAuthentication)))
                {
                    this.RefreshAuthenticatorButton();
                }
            }
        }

        private void RefreshAuthenticatorButton()
        {
            this.StartAuthenticationFlowCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }
        public DelegateCommand StartAuthenticationFlowCommand { get; }
        private bool OnCanStartAuthenticationFlowCommand(object parameter)
        {
            return !this.IsAuthentication;
        }
        /// <summary>
        /// The returned task is not awaited. The flow catches its own exceptions and ends by
        /// closing the app or by returning with Error set. It runs on the process monitor token, so
        /// Dispose cancels a challenge that is in progress.
        /// </summary>
        private void OnStartAuthenticationFlowCommand(object parameter)
        {
            StartAuthenticationFlowInternalAsync(ProcessMonitorTokenSource.Token);
        }

        public AuthenticatorConfiguration AuthenticatorConfiguration { get; set; }

        /// <summary>
        /// Flow: read and validate the authenticator options, build the authenticator, check that
        /// it is available, run the challenge, then close the helper app with the result. Any
        /// exception or cancellation also closes the app with failure. The one path that leaves the
        /// window open is an unavailable authenticator, which only sets Error. The finally block
        /// restores the window's Topmost value and clears IsAuthentication on every path.
        /// </summary>
        private async Task StartAuthenticationFlowInternalAsync(CancellationToken cancellationToken)
        {
            // Guards against re-entry in case the command fires again before IsAuthentication has
            // disabled it.
            if (IsAuthentication) return;

            Logger.Info($"{AuthenticationLogMessagePrefix} Challenge Started");

            // Read before the try so that the finally block can put the original Topmost value
            // back, whatever happens inside.
            bool originalTopMost = this.App.MainWindow.Topmost;
            try
            {
                IsAuthentication = true;
                // Options are read from the main window's resources and from this view model.
                // Validate or CreateAuthenticator throw on bad configuration, and the general
                // catch below logs that and closes the app with failure.
                var authenticatorOptionDataOnView = RalleMex.Authenticators.AuthenticatorOptionDataOnView.ReadDataFromViewResourcesAndViewModel(App.MainWindow, this);
                authenticatorOptionDataOnView.Validate();
                var authenticator = RalleMex.Authenticators.AuthenticatorFactory.CreateAuthenticator(authenticatorOptionDataOnView);
                Logger.Info("Authentication Challenge - Authenticator:" + authenticator.ToLogString());

                // The helper window stays non-topmost for the whole challenge. The finally block
                // restores the saved value even after failure or cancellation.
                this.App.MainWindow.Topmost = false;

                // Authenticators that show their own modal window receive the main window's native
                // handle. WindowInteropHelper gives IntPtr.Zero until that window has been
                // created.
                if (authenticator is RalleMex.Authenticators.IAuthenticatorWithModelWindow authenticatorWithModelWindow)
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(this.App.MainWindow);
                    var handle = helper.Handle;

                    authenticatorWithModelWindow.CurrentFocusedWindowHandle = handle;
                }

                // Error is cleared when the authenticator is available and carries the reason when
                // it is not. Assigning Error re-queries the commands. On the unavailable path the
                // method returns without closing, so the window stays open with the message.
                var (isAvailable, reason) = await authenticator.IsAvailableAsync(cancellationToken);
                this.Error = (!isAvailable) ? $"Authenticator is not available on your computer. Reason: {reason}" : "";

                if (!isAvailable)
                {
                    Logger.Warning($"Authentication Challenge - Authenticator not avaliable on this computer. Reason:{reason}");
                    return;
                }

                // A null result from the challenge counts as failure, just like false. Every
                // challenge that completes ends the helper app one way or the other.
                bool performAction = (await authenticator.DoChallengeAsync(cancellationToken)) ?? false;

                Logger.Log(performAction ? TraceEventType.Information : TraceEventType.Warning, $"Authentication Result:{performAction}");

                if (performAction)
                {
                    CloseTheHelperAppWithSuccessStatus();
                }
                else
                {
                    CloseTheHelperAppWithFailedStatus();
                }
            }
            catch (OperationCanceledException opex)
            {
                // Cancellation may come from Dispose cancelling ProcessMonitorTokenSource, or from
                // the authenticator itself. It is logged only as a warning, but it still closes
                // the app with failure status.
                Logger.Exception(opex, TraceEventType.Warning, $"{AuthenticationLogMessagePrefix} Canceled by the User or Due a Timeout.");
                CloseTheHelperAppWithFailedStatus();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, $"{AuthenticationLogMessagePrefix} Failed with Error - {ex.Message}");
                CloseTheHelperAppWithFailedStatus();
            }
            finally
            {
                // By the time the finally block runs, the app may already be closing and
                // MainWindow may be null. In that case the Topmost restore is skipped.
                if (this.App?.MainWindow is { } window)
                {
                    window.Topmost = originalTopMost;
                }

                // Cleared after the window state is restored, so the start command becomes
                // available again only once cleanup is done.
                IsAuthentication = false;

                Logger.Info($"{AuthenticationLogMessagePrefix} Challenge Completed");
            }
        }

        /// <summary>
        /// Returns false only when the challenge type parsed from the view options is
        /// MicrosoftEntraId, and true for every other parsed value. Public callers reach it through
        /// CheckIfUiShoudBeShow.
        /// </summary>
        private bool CheckIfUiShouldBeShownConsideringAuthenticationChallengeFlow()
        {
            var model = RalleMex.Authenticators.AuthenticatorOptionDataOnView.ReadDataFromViewResourcesAndViewModel(App.MainWindow, this);
            var challengeType = model.SafeParseChallengeType();

            // we should always show UI for MS Entra ID - User might have canceled.
            var alwaysShowUiForChallengeType = RalleMex.Authenticators.ChallengeType.MicrosoftEntraId;

            return challengeType != alwaysShowUiForChallengeType;
        }

        /// <summary>
        /// Returns true only when a configured authenticator says that interactive logon is not
        /// needed. A missing challenge type, a cancellation and an exception all return false. The
        /// last two also close the app with failure status first, so the caller's later branch acts
        /// on an app that is already closing.
        /// </summary>
        private async Task<bool> CheckIfUsingAuthenticationChallengeFlowCanBeApprovedSilently(CancellationToken cancellationToken)
        {
            try
            {
                // Kept true for the length of the check so the start command stays disabled. The
                // finally block resets it on every path, the early return included.
                IsAuthentication = true;
                var model = RalleMex.Authenticators.AuthenticatorOptionDataOnView.ReadDataFromViewResourcesAndViewModel(App.MainWindow, this);

                if (model.ChallengeType == null)
                {
                    // Default Elderen Authentication - we can't check if user can logon in silent before ask the user.
                    return false;
                }

                Logger.Trace($"{AuthenticationLogMessagePrefix} - OnActivate - CheckIfUiShoudBeShowOnActivate");

                model.Validate();
                var authenticator = RalleMex.Authenticators.AuthenticatorFactory.CreateAuthenticator(model);

                Logger.Trace($"{AuthenticationLogMessagePrefix} - Challenge - Authenticator: " + authenticator.ToLogString());
                // The authenticator is asked whether the user must log on interactively, and the
                // answer is inverted. True from this method therefore means the request can be
                // approved without showing any UI.
                var shouldLogonInteractively = await authenticator.CheckIfUserShouldLogonInteractively(cancellationToken);

                Logger.Info($"{AuthenticationLogMessagePrefix} - Check If User Should Logon Interactively Result:{shouldLogonInteractively}");

                return !shouldLogonInteractively;
            }
            catch (OperationCanceledException opex)
            {
                // Both catch blocks close the app with failure and then fall through to the final
                // return false.
                Logger.Exception(opex, TraceEventType.Warning, $"{AuthenticationLogMessagePrefix} Timeout.");
                this.CloseTheHelperAppWithFailedStatus();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, $"{AuthenticationLogMessagePrefix} Failed with Error - {ex.Message}");
                this.CloseTheHelperAppWithFailedStatus();
            }
            finally
            {
                IsAuthentication = false;
                Logger.Trace($"{AuthenticationLogMessagePrefix} OnActivate - CheckIfUiShoudBeShowOnActivate Completed");
            }
            return false;
        }

        /// <summary>
        /// Set by SetProcessId when the target file spec ends with MSIElevateHost.exe. It makes
        /// ProcessFilePath and ProcessName read the MSI path and display name from the command line
        /// instead of the executable.
        /// </summary>
        private bool _isMSIElevateHelper;

        /// <summary>
        /// Casts Application.Current on every access. It throws InvalidCastException if the running
        /// application is not an App.
        /// </summary>
        private App App
        {
            get
            {
                return (App)Application.Current;
            }
        }

        /// <summary>
        /// Exactly six ASCII digits. OnCanContinueWithChallengeResponseCommand requires exactly one
        /// match before a response can be submitted.
        /// </summary>
        private const string TokenPattern = "^([0-9]){6}$";

        /// <summary>
        /// Stored as _lastAuthenticationError when logon fails with something other than a
        /// Win32Exception. It is never one of the two codes that
        /// GetIsLogonFailureDueToNoDCOrEquivalent accepts.
        /// </summary>
        private const int ERROR_UNHANDLED_EXCEPTION = 574;

        /// <summary>
        /// Its Win32Exception message becomes the password error when group membership cannot be
        /// confirmed against a domain controller. It is also one of the two codes treated as having
        /// no domain controller.
        /// </summary>
        private const int ERROR_NO_LOGON_SERVERS = 1311;


        /// <summary>
        /// There was a failure due to a broken trust relationship between
        /// a workstation or member server and the domain that it is part of.
        /// Rather than erroring out the logon request domain attempted to
        /// fall back to using cached credential information validating the
        /// user locally using what’s called cached logons.
        /// </summary>
        private const int ERROR_TRUSTED_RELATIONSHIP_FAILURE = 1789;

        /// <summary>
        /// Registry path under HKLM that GenerateSecret reads. Each value name there is a server
        /// URL and its data is expected to be a GUID string.
        /// </summary>
        private const string AmsSettingsKey = "SOFTWARE\\Elderen\\Agent\\KnownServers";

        private AgentModel _agentModel;
        /// <summary>
        /// Counts every submitted challenge response, valid or not. It is compared with
        /// MaximumChallengeResponseAttempts and is never reset after construction.
        /// </summary>
        private int _challengeResponseAttempts;
        private int _processId;
        private int _targetProcessID;
        /// <summary>
        /// Native handle of the target process that the watcher waits on. Leaving it at IntPtr.Zero
        /// means SetProcessId starts no watcher.
        /// </summary>
        private IntPtr _targetProcessHandle;
        private string _targetProcessProgramFileSpec;
        private string _targetProcessCommandLine;
        private int _targetProcessParentID;
        private string _targetProcessParentProgramFileSpec;
        private IntPtr _secureExitEventHandle;
        private string _userId;
        private string _userDomain;
        private string _challengeToken;
        /// <summary>
        /// Stays null until a logon has been tried or assigned. Callers use GetValueOrDefault, so
        /// null counts as not authenticated.
        /// </summary>
        private bool? _isUserAuthenticated;
        private SecurityIdentifier _userSid;
        private string _requireAuthenticationFromGroupName;
        /// <summary>
        /// Two separate membership results for the required group. One comes from the helper's own
        /// process token. The other comes from the identity returned by logging on with the typed
        /// credentials.
        /// </summary>
        private bool _isMemberOfGroup_ProcessToken;
        private bool _isMemberOfGroup_UserCredentials;
        private bool _verifyGroupMembershipViaDC;
        private AgentVerifyGroupMembershipViaDCOption _verifyGroupMembershipViaDCOption;
        /// <summary>
        /// Win32 error code of the most recent logon attempt. AuthenticateUser resets it to 0 at
        /// the start of each call, so 0 also means success.
        /// </summary>
        private int _lastAuthenticationError;
        /// <summary>
        /// Duration in milliseconds of the most recent LogonUser call.
        /// OnAuthenticateRequiredGroupMemberCommand compares it with the registry-configured
        /// threshold to detect a slow logon.
        /// </summary>
        private long _lastAuthenticationElapsedTimeMS;
        private bool _isApprovalRequest;
        private DispatcherTimer _approvalTimer;
        private DispatcherTimer _processTimer;
        /// <summary>
        /// Background task that waits on the target handle. Dispose waits for it only while its
        /// status is Running.
        /// </summary>
        protected Task ProcessMonitorTask;

        #region Authentication User Info From Windows Identity Info
        /// <summary>
        /// Set only from the modal dialog in AuthenticateUserAsync. Logging on inline through a
        /// PasswordBox leaves them untouched.
        /// </summary>
        public string AuthenticatedByUserName { get; private set; }
        public string AuthenticatedByUserSid { get; private set; }
        #endregion

        /// <summary>
        /// Counts logon attempts, successful ones included. It is passed to the dialog and copied
        /// back from the dialog's view model when that window closes, so both paths share one
        /// count.
        /// </summary>
        public int AuthenticationAttempts { get; set; }
        /// <summary>
        /// Created on first access. A DispatcherTimer raises Tick on the dispatcher of the thread
        /// that created it, so the first access has to happen on the UI thread.
        /// </summary>
        protected DispatcherTimer ProcessTimer
        {
            get { return _processTimer ?? (_processTimer = CreateProcessTimer()); }
        }

        protected DispatcherTimer ApprovalTimer
        {
            get { return _approvalTimer ?? (_approvalTimer = CreateApprovalTimer()); }
        }

        /// <summary>
        /// Polls approval status every 15 seconds. OnApprovalTimerTick stops it once the status
        /// reaches Approved or any later enum value.
        /// </summary>
        DispatcherTimer CreateApprovalTimer()
        {
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromSeconds(15);
            t.Tick += OnApprovalTimerTick;
            return t;
        }

        /// <summary>
        /// Re-raises the process-related bindings every 500 ms until OnProcessTimerTick finds an
        /// existing file and stops it.
        /// </summary>
        DispatcherTimer CreateProcessTimer()
        {
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromMilliseconds(500);
            t.Tick += OnProcessTimerTick;
            return t;
        }

        /// <summary>
        /// When true, ContinueCommand needs IsRequestApproved instead of a logon. Sending a
        /// justification also starts approval polling, provided an online approval is pending.
        /// </summary>
        public bool IsApprovalRequest
        {
            get { return _isApprovalRequest; }
            set
            {
                _isApprovalRequest = value;
                NotifyPropertyChanged("IsApprovalRequest");
            }
        }

        public bool? IsUserAuthenticated
        {
            get { return _isUserAuthenticated; }
            protected set
            {
                _isUserAuthenticated = value;
                NotifyPropertyChanged("IsUserAuthenticated");
            }
        }

        public SecurityIdentifier UserSid
        {
            get { return _userSid; }
            private set
            {
                _userSid = value;
                NotifyPropertyChanged("UserSid");
            }
        }

        /// <summary>
        /// Reports false whenever verification through a domain controller is on, whatever the
        /// process token says. Otherwise it mirrors the process-token check. It is re-announced
        /// only when RequireAuthenticationFromGroupName changes.
        /// </summary>
        public bool IsMemberOfGroup
        {
            get
            {
                return VerifyGroupMembershipViaDC ? false : _isMemberOfGroup_ProcessToken;
            }
        }

        public bool IsMemberOfGroup_ProcessToken
        {
            get
            {
                return _isMemberOfGroup_ProcessToken;
            }
            private set
            {
                _isMemberOfGroup_ProcessToken = value;
                NotifyPropertyChanged("IsMemberOfGroup_ProcessToken");
            }
        }

        public bool IsMemberOfGroup_UserCredentials
        {
            get
            {
                return _isMemberOfGroup_UserCredentials;
            }
            private set
            {
                _isMemberOfGroup_UserCredentials = value;
                NotifyPropertyChanged("IsMemberOfGroup_UserCredentials");
            }
        }

        /// <summary>
        /// When true, a PasswordBox logon for a required group always runs
        /// AuthenticateRequiredGroupMemberCommand, even if the process token already contains the
        /// group. It also makes IsMemberOfGroup report false.
        /// </summary>
        public bool VerifyGroupMembershipViaDC
        {
            get
            {
                return _verifyGroupMembershipViaDC;
            }
            set
            {
                _verifyGroupMembershipViaDC = value;
                NotifyPropertyChanged("VerifyGroupMembershipViaDC");
            }
        }

        /// <summary>
        /// Decides the outcome when a domain controller cannot confirm membership. In the
        /// slow-logon branch any value other than FallbackToProcessToken fails the logon. In the
        /// logon-failure branch only FallbackToProcessToken can turn the result into success.
        /// </summary>
        public AgentVerifyGroupMembershipViaDCOption VerifyGroupMembershipViaDCOption
        {
            get
            {
                return _verifyGroupMembershipViaDCOption;
            }
            set
            {
                _verifyGroupMembershipViaDCOption = value;
                NotifyPropertyChanged("VerifyGroupMembershipViaDCOption");
            }
        }

        public string UserId
        {
            get { return _userId; }
            private set
            {
                _userId = value;
                NotifyPropertyChanged("UserId");
            }
        }

        public string UserDomain
        {
            get { return _userDomain; }
            private set
            {
                _userDomain = value;
                NotifyPropertyChanged("UserDomain");
            }
        }

        /// <summary>
        /// An equal value is ignored. A real change first re-queries Continue, ContinueWithReason
        /// and Close and announces IsMemberOfGroup, then announces the name itself. A non-empty
        /// name switches the dialog in AuthenticateUserAsync into required-group mode.
        /// </summary>
        public string RequireAuthenticationFromGroupName
        {
            get
            {
                return _requireAuthenticationFromGroupName;
            }
            private set
            {
                if (_requireAuthenticationFromGroupName == value)
                {
                    return;
                }
                _requireAuthenticationFromGroupName = value;
                OnRequireAuthenticationFromGroupNamePropertyChanged();
                NotifyPropertyChanged("RequireAuthenticationFromGroupName");
            }
        }

        public int ProcessId
        {
            get
            {
                return _processId;
            }
            private set
            {
                _processId = value;
                NotifyPropertyChanged("ProcessId");
            }
        }

        /// <summary>
        /// Also writes ProcessId, which raises change notification. The reason and offline commands
        /// stay disabled while ProcessId is 0.
        /// </summary>
        public int TargetProcessID
        {
            get
            {
                return _targetProcessID;
            }
            set
            {
                _targetProcessID = value;

                ProcessId = _targetProcessID;
            }
        }

        public IntPtr TargetProcessHandle
        {
            get
            {
                return _targetProcessHandle;
            }
            set
            {
                _targetProcessHandle = value;
            }
        }

        public string TargetProcessProgramFileSpec
        {
            get
            {
                return _targetProcessProgramFileSpec;
            }
            set
            {
                _targetProcessProgramFileSpec = value;
            }
        }

        public string TargetProcessCommandLine
        {
            get
            {
                return _targetProcessCommandLine;
            }
            set
            {
                _targetProcessCommandLine = value;
            }
        }

        public int TargetProcessParentID
        {
            get
            {
                return _targetProcessParentID;
            }
            set
            {
                _targetProcessParentID = value;
            }
        }

        public string TargetProcessParentProgramFileSpec
        {
            get
            {
                return _targetProcessParentProgramFileSpec;
            }
            set
            {
                _targetProcessParentProgramFileSpec = value;
            }
        }

        public IntPtr SecureExitEventHandle
        {
            get
            {
                return _secureExitEventHandle;
            }
            set
            {
                _secureExitEventHandle = value;
            }
        }

        /// <summary>
        /// File name without directory or extension; for example, a spec ending in setup.exe gives
        /// setup. It returns Unknown until a spec has been set, and it is the final fallback for
        /// ProcessName.
        /// </summary>
        public string ProcessProcessName
        {
            get
            {
                if (_targetProcessProgramFileSpec == null)
                {
                    return "Unknown";
                }
                return System.IO.Path.GetFileNameWithoutExtension(_targetProcessProgramFileSpec);
            }
        }

        public string ComputerName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Returns Unknown when there is no spec. For the MSI helper it returns MsiFilePath
        /// instead, which can be null if parsing fails. Otherwise it returns the executable path as
        /// stored.
        /// </summary>
        public string ProcessFilePath
        {
            get
            {
                if (_targetProcessProgramFileSpec == null)
                {
                    return "Unknown";
                }
                if (_isMSIElevateHelper)
                {
                    return MsiFilePath;
                }
                return _targetProcessProgramFileSpec;
            }
        }

        /// <summary>
        /// Parsed from the target command line on every access. Any exception is logged and gives
        /// null.
        /// </summary>
        public string MsiFilePath
        {
            get
            {
                try
                {
                    return FriendlyNamesHelper.GetMsiPathForMsiHelper(_targetProcessCommandLine);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Failed to determine MSI path");
                }
                return null;
            }
        }

        public string ParentProcessFilePath
        {
            get
            {
                return _targetProcessParentProgramFileSpec;
            }
        }

        public string CommandLine
        {
            get
            {
                return _targetProcessCommandLine;
            }
        }

        /// <summary>
        /// Read afresh on each access without caching, so every binding refresh hits the file
        /// again. Any failure, an unset spec included, gives null.
        /// </summary>
        public Zendedex.Diagnostics.FileVersionInformation FileVersionInfo
        {
            get
            {
                try
                {
                    return Zendedex.Diagnostics.FileVersionInfoUtil.GetFileVersionInformation(_targetProcessProgramFileSpec);
                }
                catch (Exception)
                {
                    //NOP
                }
                return null;
            }
        }

        /// <summary>
        /// Display name, chosen in order: the MSI helper's display name, then the msiexec package
        /// name, then the COM registration name for COMElevateHost.exe (or the bare process name
        /// when that is empty). The EndsWith checks compare case-sensitively. Any exception falls
        /// back to ProcessProcessName.
        /// </summary>
        public string ProcessName
        {
            get
            {
                try
                {
                    var commandLine = _targetProcessCommandLine;
                    if (_isMSIElevateHelper)
                    {
                        return FriendlyNamesHelper.GetDisplayNameForMsiHelper(commandLine);
                    }
                    else if (ProcessFilePath.EndsWith("msiexec.exe"))
                    {
                        return FriendlyNamesHelper.GetDisplayNameForMSI(commandLine);
                    }
                    else if (ProcessFilePath.EndsWith("COMElevateHost.exe"))
                    {
                        var comName = FriendlyNamesHelper.GetDisplayNameForComID(commandLine);
                        if (!string.IsNullOrEmpty(comName))
                        {
                            return comName;
                        }
                        return ProcessProcessName;
                    }

                    // For other executables the version-info description is preferred, then its
                    // file name. If both are empty, or version info is null, control falls through
                    // to ProcessProcessName.
                    var description = FileVersionInfo?.FileDescription;
                    if (!string.IsNullOrEmpty(description))
                    {
                        return description;
                    }
                    var filename = FileVersionInfo?.FileName;
                    if (!string.IsNullOrEmpty(filename))
                    {
                        return filename;
                    }
                }
                catch (Exception)
                {
                    //NOP
                }
                return ProcessProcessName;
            }
        }

        /// <summary>
        /// Filled lazily with the current user's SID as a string. A failure returns null, which is
        /// not cached, so every later read tries again.
        /// </summary>
        public string ChallengeToken
        {
            get
            {
                return _challengeToken ?? (_challengeToken = GenerateChallengeToken());
            }
        }

        /// <summary>
        /// Created lazily once per view model. It keeps a reference back to this instance.
        /// </summary>
        public AgentModel Agent
        {
            get
            {
                return _agentModel ?? (_agentModel = new AgentModel(this));
            }
        }

        public DelegateCommand CloseCommand { get; protected set; }
        public DelegateCommand ContinueCommand { get; protected set; }
        public DelegateCommand ContinueWithReasonCommand { get; protected set; }
        public DelegateCommand ContinueWithGenerateOfflineCommand { get; protected set; }
        public DelegateCommand ContinueWithOfflineCommand { get; protected set; }
        public DelegateCommand AuthenticateCurrentUserCommand { get; protected set; }
        public DelegateCommand ContinueWithChallengeResponseCommand { get; protected set; }
        public DelegateCommand RefreshApprovalCommand { get; protected set; }
        public DelegateCommand NotifyPasswordChangedCommand { get; protected set; }
        public DelegateCommand AuthenticateRequiredGroupMemberCommand { get; protected set; }

        public static bool? GetIsAuthenticationRequired(DependencyObject obj)
        {
            return (bool?)obj.GetValue(IsAuthenticationRequiredProperty);
        }

        public static void SetIsAuthenticationRequired(DependencyObject obj, bool? value)
        {
            obj.SetValue(IsAuthenticationRequiredProperty, value);
        }

        /// <summary>
        /// Attached property set on an element in XAML. When it or AllowedAuthenticationAttempts
        /// changes, the values are copied onto the element's view model. Its default of null leaves
        /// RequireAuthentication unchanged.
        /// </summary>
        public static readonly DependencyProperty IsAuthenticationRequiredProperty =
            DependencyProperty.RegisterAttached(
                "IsAuthenticationRequired",
                typeof(bool?),
                typeof(CustomXamlViewModel),
                new PropertyMetadata(null, OnIsAuthenticationRequiredPropertyChanged));

        public static int? GetAllowedAuthenticationAttempts(DependencyObject obj)
        {
            return (int?)obj.GetValue(AllowedAuthenticationAttemptsProperty);
        }

        public static void SetAllowedAuthenticationAttempts(DependencyObject obj, int? value)
        {
            obj.SetValue(AllowedAuthenticationAttemptsProperty, value);
        }

        public static readonly DependencyProperty AllowedAuthenticationAttemptsProperty =
            DependencyProperty.RegisterAttached(
                "AllowedAuthenticationAttempts",
                typeof(int?),
                typeof(CustomXamlViewModel),
                new PropertyMetadata(null, OnAllowedAuthenticationAttemptsPropertyChanged));

        private static void OnAllowedAuthenticationAttemptsPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            // Removing the handler before adding it keeps exactly one subscription, however often
            // either property changes. If DataContext is not yet a CustomXamlViewModel, the copy
            // does nothing now and OnElementDataContextChanged repeats it later.
            element.DataContextChanged -= OnElementDataContextChanged;
            element.DataContextChanged += OnElementDataContextChanged;

            UpdateAttachedProperties(element, element.DataContext as CustomXamlViewModel);
        }

        private static void OnIsAuthenticationRequiredPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            element.DataContextChanged -= OnElementDataContextChanged;
            element.DataContextChanged += OnElementDataContextChanged;

            UpdateAttachedProperties(element, element.DataContext as CustomXamlViewModel);
        }

        /// <summary>
        /// Waits until the DataContext becomes a CustomXamlViewModel, then unsubscribes, so later
        /// DataContext changes are not followed. An intermediate DataContext of another type leaves
        /// the subscription in place.
        /// </summary>
        private static void OnElementDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var element = (FrameworkElement)sender;

            if (element.DataContext is CustomXamlViewModel viewModel)
            {
                element.DataContextChanged -= OnElementDataContextChanged;
                UpdateAttachedProperties(element, viewModel);
            }
        }

        /// <summary>
        /// Only values that are set get copied. For example, AllowedAuthenticationAttempts of 3
        /// with IsAuthenticationRequired unset changes MaximumAuthenticationAttempts from its
        /// default 5 to 3 and leaves RequireAuthentication at false.
        /// </summary>
        private static void UpdateAttachedProperties(FrameworkElement element, CustomXamlViewModel viewModel)
        {
            if (viewModel == null || element == null)
            {
                return;
            }

            var isAuthenticationRequired = GetIsAuthenticationRequired(element);
            if (isAuthenticationRequired.HasValue)
            {
                viewModel.RequireAuthentication = isAuthenticationRequired.Value;
            }

            var allowedAuthenticationAttempts = GetAllowedAuthenticationAttempts(element);
            if (allowedAuthenticationAttempts.HasValue)
            {
                viewModel.MaximumAuthenticationAttempts = allowedAuthenticationAttempts.Value;
            }
        }

        /// <summary>
        /// Text placed into Error when the logon attempt limit is reached, both by
        /// NotifyAuthenticationLimit and by the dialog's Closed handler.
        /// </summary>
        public string MaximumAuthenticationAttemptsExceededErrorMessage
        {
            get { return (string)GetValue(MaximumAuthenticationAttemptsExceededErrorMessageProperty); }
            set { SetValue(MaximumAuthenticationAttemptsExceededErrorMessageProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MaximumAuthenticationAttemptsExceededErrorMessage.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MaximumAuthenticationAttemptsExceededErrorMessageProperty =
            DependencyProperty.Register("MaximumAuthenticationAttemptsExceededErrorMessage", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata("You have exceeded the maximum allowed authentication attempts."));

        public string ReasonText
        {
            get { return (string)GetValue(ReasonTextProperty); }
            set { SetValue(ReasonTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ReasonText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ReasonTextProperty =
            DependencyProperty.Register("ReasonText", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnReasonTextPropertyChanged));

        /// <summary>
        /// Each static change callback like this one forwards the old value to a protected virtual
        /// instance method. Subclasses override those methods to react to changes.
        /// </summary>
        static void OnReasonTextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnReasonTextPropertyChanged((string)e.OldValue);
        }

        public string PinCodeText
        {
            get { return (string)GetValue(PinCodeTextProperty); }
            set { SetValue(PinCodeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for PinCodeText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PinCodeTextProperty =
            DependencyProperty.Register("PinCodeText", typeof(string), typeof(CustomXamlViewModel));

        public string VerifyCodeText
        {
            get { return (string)GetValue(VerifyCodeTextProperty); }
            set { SetValue(VerifyCodeTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for VerifyCodeText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty VerifyCodeTextProperty =
            DependencyProperty.Register("VerifyCodeText", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnVerifyCodeTextPropertyChanged));

        static void OnVerifyCodeTextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnAuthCodeTextPropertyChanged((string)e.OldValue);
        }

        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        // Using a DependencyProperty as the backing store for UserName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UserNameProperty =
            DependencyProperty.Register("UserName", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnUserNamePropertyChanged));

        static void OnUserNamePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnUserNamePropertyChanged((string)e.OldValue);
        }

        public string UserNT4
        {
            get { return (string)GetValue(UserNT4Property); }
            set { SetValue(UserNT4Property, value); }
        }

        // Using a DependencyProperty as the backing store for UserNT4.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UserNT4Property =
            DependencyProperty.Register("UserNT4", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnUserNT4PropertyChanged));

        static void OnUserNT4PropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnUserNT4PropertyChanged((string)e.OldValue);
        }

        public string UserPrincipal
        {
            get { return (string)GetValue(UserPrincipalProperty); }
            set { SetValue(UserPrincipalProperty, value); }
        }

        // Using a DependencyProperty as the backing store for UserPrincipal.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UserPrincipalProperty =
            DependencyProperty.Register("UserPrincipal", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnUserPrincipalPropertyChanged));

        static void OnUserPrincipalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnUserPrincipalPropertyChanged((string)e.OldValue);
        }

        public bool RequireAuthentication
        {
            get { return (bool)GetValue(RequireAuthenticationProperty); }
            set { SetValue(RequireAuthenticationProperty, value); }
        }

        /// <summary>
        /// A null value disables the logon limit, because every comparison is guarded by HasValue.
        /// The registered default is 5.
        /// </summary>
        public int? MaximumAuthenticationAttempts
        {
            get { return (int?)GetValue(MaximumAuthenticationAttemptsProperty); }
            set { SetValue(MaximumAuthenticationAttemptsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for RequireAuthentication.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RequireAuthenticationProperty =
            DependencyProperty.Register("RequireAuthentication", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false));

        public static readonly DependencyProperty MaximumAuthenticationAttemptsProperty =
            DependencyProperty.Register("MaximumAuthenticationAttempts", typeof(int?), typeof(CustomXamlViewModel), new PropertyMetadata(5/*Default is 5*/));

        public string RequireAuthenticationFromGroupSid
        {
            get { return (string)GetValue(RequireAuthenticationFromGroupSidProperty); }
            set { SetValue(RequireAuthenticationFromGroupSidProperty, value); }
        }

        // Using a DependencyProperty as the backing store for RequireAuthenticationFromGroupSid.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RequireAuthenticationFromGroupSidProperty =
            DependencyProperty.Register("RequireAuthenticationFromGroupSid", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnRequireAuthenticationFromGroupSidPropertyChanged));

        static void OnRequireAuthenticationFromGroupSidPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnRequireAuthenticationFromGroupSidPropertyChanged((string)e.OldValue);
        }

        public string ResponseToken
        {
            get { return (string)GetValue(ResponseTokenProperty); }
            set { SetValue(ResponseTokenProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ResponseToken.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ResponseTokenProperty =
            DependencyProperty.Register("ResponseToken", typeof(string), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnResponseTokenPropertyChanged));

        static void OnResponseTokenPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnResponseTokenPropertyChanged((string)e.OldValue);
        }

        /// <summary>
        /// Default 8; null removes the limit. When the limit changes, the submit and Close commands
        /// are re-queried.
        /// </summary>
        public int? MaximumChallengeResponseAttempts
        {
            get { return (int?)GetValue(MaximumChallengeResponseAttemptsProperty); }
            set { SetValue(MaximumChallengeResponseAttemptsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MaximumChallengeResponseAttempts.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MaximumChallengeResponseAttemptsProperty =
            DependencyProperty.Register("MaximumChallengeResponseAttempts", typeof(int?), typeof(CustomXamlViewModel), new PropertyMetadata(8, OnMaximumChallengeResponseAttemptsPropertyChanged));

        static void OnMaximumChallengeResponseAttemptsPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnMaximumChallengeResponseAttemptsPropertyChanged((int?)e.OldValue);
        }

        /// <summary>
        /// Set to true by the change callbacks whenever one of the three pending flags becomes
        /// true. None of those callbacks ever clears it.
        /// </summary>
        public static readonly DependencyProperty IsPendingApprovalProperty =
            DependencyProperty.Register("IsPendingApproval", typeof(bool), typeof(CustomXamlViewModel));

        public bool IsPendingApproval
        {
            get { return (bool)GetValue(IsPendingApprovalProperty); }
            set { SetValue(IsPendingApprovalProperty, value); }
        }

        public static readonly DependencyProperty IsPendingOnlineApprovalProperty =
            DependencyProperty.Register("IsPendingOnlineApproval", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false, OnIsPendingOnlineApprovalPropertyChanged));

        public bool IsPendingOnlineApproval
        {
            get { return (bool)GetValue(IsPendingOnlineApprovalProperty); }
            set { SetValue(IsPendingOnlineApprovalProperty, value); }
        }

        static void OnIsPendingOnlineApprovalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CustomXamlViewModel viewModel = (CustomXamlViewModel)sender;
            viewModel.OnIsPendingOnlineApprovalPropertyChanged((bool)e.OldValue);
            // Only a change to true propagates. Setting the flag back to false leaves
            // IsPendingApproval as it was.
            if ((bool)e.NewValue)
            {
                viewModel.IsPendingApproval = true;
            }
        }

        public static readonly DependencyProperty IsPendingOfflineApprovalProperty =
            DependencyProperty.Register("IsPendingOfflineApproval", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false, OnIsPendingOfflineApprovalPropertyChanged));

        public bool IsPendingOfflineApproval
        {
            get { return (bool)GetValue(IsPendingOfflineApprovalProperty); }
            set { SetValue(IsPendingOfflineApprovalProperty, value); }
        }

        static void OnIsPendingOfflineApprovalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CustomXamlViewModel viewModel = (CustomXamlViewModel)sender;
            viewModel.OnIsPendingOfflineApprovalPropertyChanged((bool)e.OldValue);
            if ((bool)e.NewValue)
            {
                viewModel.IsPendingApproval = true;
            }
        }

        public static readonly DependencyProperty IsPendingGenerateOfflineApprovalProperty =
            DependencyProperty.Register("IsPendingGenerateOfflineApproval", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false, OnIsPendingGenerateOfflineApprovalPropertyChanged));

        public bool IsPendingGenerateOfflineApproval
        {
            get { return (bool)GetValue(IsPendingGenerateOfflineApprovalProperty); }
            set { SetValue(IsPendingGenerateOfflineApprovalProperty, value); }
        }

        static void OnIsPendingGenerateOfflineApprovalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CustomXamlViewModel viewModel = (CustomXamlViewModel)sender;
            viewModel.OnIsPendingGenerateOfflineApprovalPropertyChanged((bool)e.OldValue);
            if ((bool)e.NewValue)
            {
                viewModel.IsPendingApproval = true;
            }
        }

        public static readonly DependencyProperty IsRequestApprovedProperty =
            DependencyProperty.Register("IsRequestApproved", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false, OnIsRequestApprovedPropertyChanged));

        public bool IsRequestApproved
        {
            get { return (bool)GetValue(IsRequestApprovedProperty); }
            set { SetValue(IsRequestApprovedProperty, value); }
        }

        static void OnIsRequestApprovedPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnIsRequestApprovedPropertyChanged((bool)e.OldValue);
        }

        /// <summary>
        /// Assigned by the refresh command from App.GetApprovalStatus. The approval timer stops
        /// once it compares greater than or equal to Approved in the enum's order.
        /// </summary>
        public static readonly DependencyProperty ApprovalStatusProperty =
            DependencyProperty.Register("ApprovalStatus", typeof(ApprovalRequestStatusEnum?), typeof(CustomXamlViewModel), new PropertyMetadata(null, OnApprovalStatusPropertyChanged));

        public ApprovalRequestStatusEnum? ApprovalStatus
        {
            get { return (ApprovalRequestStatusEnum?)GetValue(ApprovalStatusProperty); }
            set { SetValue(ApprovalStatusProperty, value); }
        }

        static void OnApprovalStatusPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnApprovalStatusPropertyChanged((ApprovalRequestStatusEnum?)e.OldValue);
        }

        public static readonly DependencyProperty IsEndpointApprovalProperty =
            DependencyProperty.Register("IsEndpointApproval", typeof(bool), typeof(CustomXamlViewModel), new PropertyMetadata(false, OnIsEndpointApprovalPropertyChanged));

        public bool IsEndpointApproval
        {
            get { return (bool)GetValue(IsEndpointApprovalProperty); }
            set { SetValue(IsEndpointApprovalProperty, value); }
        }

        static void OnIsEndpointApprovalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((CustomXamlViewModel)sender).OnIsEndpointApprovalPropertyChanged((bool)e.OldValue);
        }

        void OnRequireAuthenticationFromGroupNamePropertyChanged()
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
            NotifyPropertyChanged("IsMemberOfGroup");
        }

        /// <summary>
        /// Recomputes token membership for the current process identity; a blank SID gives false.
        /// For a non-empty SID the name is resolved through GetGroupNameFromSid. If that fails, the
        /// name becomes the SID with a failure suffix and the exception message goes into Error,
        /// which disables the continue commands. A SID made only of spaces therefore gets false
        /// membership and still reaches the resolver.
        /// </summary>
        protected virtual void OnRequireAuthenticationFromGroupSidPropertyChanged(string oldValue)
        {
            IsMemberOfGroup_ProcessToken = !string.IsNullOrWhiteSpace(RequireAuthenticationFromGroupSid)
                                            ? AuthenticationExtensions.IsUserInGroup(WindowsIdentity.GetCurrent(), RequireAuthenticationFromGroupSid)
                                            : false;

            if (!string.IsNullOrEmpty(RequireAuthenticationFromGroupSid))
            {
                var res = GetGroupNameFromSid(RequireAuthenticationFromGroupSid);
                RequireAuthenticationFromGroupName = res.name;
                if (res.ex != null)
                {
                    Error = res.ex.Message;
                }
            }
        }

        /// <summary>
        /// Pairs the display name with the exception from a failed lookup. ex stays null when the
        /// lookup succeeds.
        /// </summary>
        private sealed class GetGroupNameFromSidResult
        {
            public string name;
            public Exception ex;
        }

        /// <summary>
        /// All three identity names feed into the logon, so a change to any of them re-queries the
        /// same four commands.
        /// </summary>
        protected virtual void OnUserNamePropertyChanged(string oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.StartAuthenticationFlowCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnUserNT4PropertyChanged(string oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.StartAuthenticationFlowCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnUserPrincipalPropertyChanged(string oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.StartAuthenticationFlowCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Approval status and the approved flag gate ContinueCommand for approval requests, so
        /// both re-query the continue commands.
        /// </summary>
        protected virtual void OnApprovalStatusPropertyChanged(ApprovalRequestStatusEnum? oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnIsRequestApprovedPropertyChanged(bool oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnMaximumChallengeResponseAttemptsPropertyChanged(int? oldValue)
        {
            this.ContinueWithChallengeResponseCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnResponseTokenPropertyChanged(string oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.ContinueWithChallengeResponseCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        protected virtual void OnReasonTextPropertyChanged(string oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Called for VerifyCodeText changes. Only the offline verify command reads that text.
        /// </summary>
        protected virtual void OnAuthCodeTextPropertyChanged(string oldValue)
        {
            this.ContinueWithOfflineCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Pending-state changes also re-query RefreshApprovalCommand, whose CanExecute is exactly
        /// IsPendingOnlineApproval.
        /// </summary>
        protected virtual void OnIsPendingOnlineApprovalPropertyChanged(bool oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
            this.RefreshApprovalCommand.InvalidateCanExecute();
        }

        protected virtual void OnIsPendingOfflineApprovalPropertyChanged(bool oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithGenerateOfflineCommand.InvalidateCanExecute();
            this.ContinueWithOfflineCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
            this.RefreshApprovalCommand.InvalidateCanExecute();
        }

        protected virtual void OnIsPendingGenerateOfflineApprovalPropertyChanged(bool oldValue)
        {
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithGenerateOfflineCommand.InvalidateCanExecute();
            this.ContinueWithOfflineCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.CloseCommand.InvalidateCanExecute();
            this.RefreshApprovalCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Empty hook; subclasses may override it to react to IsEndpointApproval.
        /// </summary>
        protected virtual void OnIsEndpointApprovalPropertyChanged(bool oldValue)
        {
        }

        /// <summary>
        /// Shared by the process watcher, the silent-approval check and the authenticator flow.
        /// Dispose cancels and disposes it, and it is not recreated afterwards.
        /// </summary>
        protected CancellationTokenSource ProcessMonitorTokenSource = new CancellationTokenSource();

        public CustomXamlViewModel()
        {
            // At this point the group SID still holds its null default, so the result is false.
            // The SID change callback recomputes it once the SID is set.
            IsMemberOfGroup_ProcessToken = !string.IsNullOrWhiteSpace(RequireAuthenticationFromGroupSid)
                                            ? AuthenticationExtensions.IsUserInGroup(WindowsIdentity.GetCurrent(), RequireAuthenticationFromGroupSid)
                                            : false;
            AuthenticationAttempts = 0;
            _challengeResponseAttempts = 0;
            _dctPropertyError = new Dictionary<string, string>();
            // The dependency-property change callbacks invalidate these commands. All of them must
            // therefore exist before any of those properties receives a value.
            this.ContinueCommand = new DelegateCommand(this.OnContinueCommand, this.OnCanContinueCommand);
            this.ContinueWithReasonCommand = new DelegateCommand(this.OnContinueWithReasonCommand, this.OnCanContinueWithReasonCommand);
            this.ContinueWithGenerateOfflineCommand = new DelegateCommand(this.OnContinueWithGenerateOfflineCommand, this.OnCanContinueWithGenerateOfflineCommand);
            this.ContinueWithOfflineCommand = new DelegateCommand(this.OnContinueWithOfflineCommand, this.OnCanContinueWithOfflineCommand);
            this.CloseCommand = new DelegateCommand(this.OnCloseCommand, this.OnCanCloseCommand);
            this.AuthenticateCurrentUserCommand = new DelegateCommand(this.OnAuthenticateCurrentUserCommand, this.OnCanAuthenticateCurrentUserCommand);
            this.ContinueWithChallengeResponseCommand = new DelegateCommand(this.OnContinueWithChallengeResponseCommand, this.OnCanContinueWithChallengeResponseCommand);
            this.RefreshApprovalCommand = new DelegateCommand(this.OnRefreshApprovalCommand, this.OnCanRefreshApprovalCommand);
            this.NotifyPasswordChangedCommand = new DelegateCommand(this.OnNotifyPasswordChangedCommand, this.OnCanNotifyPasswordChangedCommand);
            this.AuthenticateRequiredGroupMemberCommand = new DelegateCommand(this.OnAuthenticateRequiredGroupMemberCommand, this.OnCanAuthenticateRequiredGroupMemberCommand);

            this.StartAuthenticationFlowCommand = new DelegateCommand(this.OnStartAuthenticationFlowCommand, this.OnCanStartAuthenticationFlowCommand);
        }

        /// <summary>
        /// Both arguments are ignored. It starts monitoring and then reads the current Windows
        /// identity into the user properties.
        /// </summary>
        [Obsolete("Use SetProcessId(int)")]
        public void SetProcessId(int processId, string policyGuid)
        {
            this.SetProcessId();
            this.SetCurrentUserIdentity();
        }

        /// <summary>
        /// Call only after TargetProcessProgramFileSpec and TargetProcessHandle are set. The spec
        /// decides the MSI helper flag, and a zero handle means no watcher starts. The display
        /// refresh timer starts in every case.
        /// </summary>
        public void SetProcessId()
        {
            _isMSIElevateHelper = TargetProcessProgramFileSpec?.EndsWith("MSIElevateHost.exe") ?? false;

            ProcessTimer.Start();
            StartMonitoringForTargetProccessBeingAlive();
        }

        private void StartMonitoringForTargetProccessBeingAlive()
        {

            if (_targetProcessHandle == IntPtr.Zero)
            {
                return;
            }

            // LongRunning gives the blocking loop a dedicated thread. Each wait lasts at most 1000
            // ms, so cancellation is noticed within about a second. A return of 0 ends the loop as
            // an exit; any other value loops again.
            ProcessMonitorTask = Task.Factory.StartNew(() =>
                {
                    var token = ProcessMonitorTokenSource.Token;
                    bool hasExited = false;
                    while (!hasExited && !token.IsCancellationRequested)
                    {
                        hasExited = Dratanor.PrivMan.Agent.ACActionLib.WaitForSingleObject(_targetProcessHandle, false, 1000) == 0;
                    }
                    // When the loop ends through cancellation, nothing is closed.
                    if (hasExited)
                    {
                        Logger.Info($"RalleMex - TargetProcess Exited - Exting Helper App...");

                        CloseHelperAppBecauseTargetProcessHasExited();
                    }
                },
                TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Static and thread-neutral, so the watcher thread can call it. BeginInvoke at Background
        /// priority queues the work on the UI thread and returns at once. That work marks the app
        /// as failed and closes the main window, or shuts down if there is none.
        /// </summary>
        internal static void CloseHelperAppBecauseTargetProcessHasExited()
        {
            var app = (App)Application.Current;
            Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        app.IsSuccess = false;
                        if (app.MainWindow != null)
                        {
                            app.MainWindow.Close();
                        }
                        else
                        {
                            app.Shutdown();
                        }
                    }));
        }

        public void SetCurrentUserIdentity()
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
            if (currentUser == null)
            {
                throw new Exception(StringResources.CustomXamlViewModel_ErrorGettingTheCurrentUserIdentity);
            }
            string[] split = currentUser.Name.Split('\\');
            UserDomain = split[0];
            UserId = split[1];
            UserNT4 = UserDomain + "\\" + UserId;
            UserSid = currentUser.User;
            UserPrincipal = LoggedUserHelper.GetUserPrincipalName() ?? string.Empty;
            UserName = string.IsNullOrEmpty(UserPrincipal) ? UserNT4 : UserPrincipal;
        }

        private string GenerateChallengeToken()
        {
            try
            {
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                if (currentUser == null)
                {
                    throw new InvalidOperationException("Cannot access current WindowsIndentity");
                }
                return currentUser.User.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the input, strips dashes and parses it as an int. It is then compared with the
        /// codes for the current 30-second step and one step on either side, so a code is accepted
        /// for about 90 seconds. At Unix time 1000, for example, steps 33, 32 and 34 are checked.
        /// Input 012345 parses to 12345 and matches a computed 12345. Any exception, such as
        /// missing registry data, counts as a mismatch.
        /// </summary>
        private bool ValidateChallengeResponse()
        {
            if (this.ResponseToken == null || string.IsNullOrEmpty(this.ResponseToken.Trim()))
            {
                return false;
            }

            var responseToken = this.ResponseToken.Trim().Replace("-", "");
            int responseTokenValue = 0;

            try
            {
                var secret = GenerateSecret();

                var actualToken = CalculateOneTimePassword(secret);

                if (!int.TryParse(responseToken, out responseTokenValue))
                {
                    return false;
                }

                if (responseTokenValue == actualToken)
                {
                    return true;
                }

                actualToken = CalculateOneTimePassword(secret, -1);

                if (responseTokenValue == actualToken)
                {
                    return true;
                }

                actualToken = CalculateOneTimePassword(secret, 1);

                if (responseTokenValue == actualToken)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Splits a 32-character string into eight groups of four joined by dashes. The anchored
        /// pattern matches no other length, so other strings come back unchanged.
        /// </summary>
        private static string AddDashes(string source)
        {
            if (source == null)
            {
                return null;
            }
            return Regex.Replace(source, "^(.{4})(.{4})(.{4})(.{4})(.{4})(.{4})(.{4})(.{4})$", "$1-$2-$3-$4-$5-$6-$7-$8");
        }

        /// <summary>
        /// Polls only while an online approval is pending, because it goes through the command's
        /// CanExecute. Once the status is Approved or later, the timer stops; with no status yet,
        /// it keeps ticking.
        /// </summary>
        private void OnApprovalTimerTick(object sender, EventArgs eventArgs)
        {
            if (this.RefreshApprovalCommand.CanExecute(null))
            {
                this.RefreshApprovalCommand.Execute(null);
            }
            if (this.ApprovalStatus.HasValue)
            {
                var approvalStatus = this.ApprovalStatus.Value;
                if (approvalStatus >= ApprovalRequestStatusEnum.Approved)
                {
                    ApprovalTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Each tick re-raises the process bindings. Once version info names a file that exists,
        /// the timer stops. While the spec is unset or unreadable, FileVersionInfo stays null and
        /// ticks continue every 500 ms. Exceptions are swallowed so that a tick cannot escape to
        /// the dispatcher.
        /// </summary>
        private void OnProcessTimerTick(object sender, EventArgs eventArgs)
        {
            try
            {
                var fileVersionInfo = FileVersionInfo;
                NotifyProcessRelatedPropertiesChanged();
                if (fileVersionInfo != null && fileVersionInfo.FileName != null && File.Exists(fileVersionInfo.FileName))
                {
                    ProcessTimer.Stop();
                }
            }
            catch (Exception)
            {
                //trapped
            }
        }

        /// <summary>
        /// The Target* setters raise no notification, so this method, driven by the timer, is what
        /// makes bindings pick up the derived process values.
        /// </summary>
        private void NotifyProcessRelatedPropertiesChanged()
        {

            NotifyPropertyChanged("Process");
            NotifyPropertyChanged("ProcessFilePath");
            NotifyPropertyChanged("ProcessName");
            NotifyPropertyChanged("ProcessProcessName");
            NotifyPropertyChanged("ParentProcessFilePath");
            NotifyPropertyChanged("CommandLine");
            NotifyPropertyChanged("MsiFilePath");
            NotifyPropertyChanged("FileVersionInfo");
        }

        /// <summary>
        /// Shows the limit message in Error and disables Continue, ContinueWithReason and
        /// AuthenticateCurrentUser through their CanExecute checks.
        /// </summary>
        private void NotifyAuthenticationLimit()
        {
            this.Error = this.MaximumAuthenticationAttemptsExceededErrorMessage;
            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.AuthenticateCurrentUserCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// Returns null for an empty SID; the callers only pass non-empty ones. Translating to
        /// NTAccount gives the domain-qualified group name. Any failure, such as a malformed SID or
        /// one with no mapping, is logged and returned with the SID plus a failure suffix as the
        /// name.
        /// </summary>
        private static GetGroupNameFromSidResult GetGroupNameFromSid(string sid)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }
            try
            {
                var securityIdentifier = new SecurityIdentifier(sid);
                var ntAccount = (NTAccount)(securityIdentifier.Translate(typeof(NTAccount)));

                return new GetGroupNameFromSidResult { name = ntAccount.ToString() };
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Unable to resolve name for required group \"" + sid + "\".");
                return new GetGroupNameFromSidResult { name = sid + " - name discovery failed", ex = e };
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, and the Closed handler runs before it
        /// returns. onSuccess therefore executes before this method returns. The caller's attempt
        /// count and limit are passed in so that the dialog continues the same count.
        /// </summary>
        private void AuthenticateUserAsync(Action onSuccess = null, AuthenticateUserViewModel model = null)
        {
            if (model == null)
            {
                model = new AuthenticateUserViewModel();
            }

            var authenticateUserView = new AuthenticateUserView
            {
                ViewModel = model
            };
            authenticateUserView.ViewModel.MaximumAuthenticationAttempts = MaximumAuthenticationAttempts;
            authenticateUserView.ViewModel.AuthenticationAttempts = AuthenticationAttempts;

            // With a required group, the dialog accepts any user name and shows the group in its
            // instruction. Without one, the user name is fixed to the current UserName and only a
            // password is asked for.
            if (!string.IsNullOrEmpty(RequireAuthenticationFromGroupName))
            {
                authenticateUserView.ViewModel.Instruction = string.Format(
                    StringResources.CustomXamlViewModel_EnterAUserNameAndPasswordForAMemberOfTheGroupFormatString.Replace("\\n", "\n"), RequireAuthenticationFromGroupName);
                authenticateUserView.ViewModel.RequiredGroupMembershipName = RequireAuthenticationFromGroupName;
                authenticateUserView.ViewModel.RequiredGroupMembershipSid = RequireAuthenticationFromGroupSid;
            }
            else
            {
                authenticateUserView.ViewModel.IsUserNameEnabled = false;
                authenticateUserView.ViewModel.UserName = UserName;
                authenticateUserView.ViewModel.Instruction = StringResources.CustomXamlViewModel_EnterYourPasswordToContinue;
            }

            // The window copies flow direction and font from the main window and is owned by it.
            // It is centered on that window and sized to its content height at a width of 420.
            string windowTitle = string.Format(StringResources.CustomXamlViewModel_AuthenticationRequiredWindowTitleFormatString, Application.Current.MainWindow.Title);

            Window window = new Window
            {
                FlowDirection = Application.Current.MainWindow.FlowDirection,
                FontFamily = Application.Current.MainWindow.FontFamily,
                FontSize = Application.Current.MainWindow.FontSize,

                Title = windowTitle,
                Content = authenticateUserView,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.Height,
                Width = 420,

                Owner = Application.Current.MainWindow
            };

            // Copies the attempt count back and applies the limit message if it was reached. On
            // success it records who authenticated and runs onSuccess. If the user closes the
            // dialog without logging on, only the count is updated.
            window.Closed += (object sender, EventArgs args) =>
            {
                this.AuthenticationAttempts = authenticateUserView.ViewModel.AuthenticationAttempts;
                if (MaximumAuthenticationAttempts.HasValue)
                {
                    if (this.AuthenticationAttempts >= MaximumAuthenticationAttempts.Value)
                    {
                        Error = MaximumAuthenticationAttemptsExceededErrorMessage;
                        ContinueCommand.InvalidateCanExecute();
                        ContinueWithReasonCommand.InvalidateCanExecute();
                        AuthenticateCurrentUserCommand.InvalidateCanExecute();
                    }
                }

                if (authenticateUserView.ViewModel.IsUserAuthenticated)
                {
                    AuthenticatedByUserSid = authenticateUserView.ViewModel.AuthenticatedByUserSid;
                    AuthenticatedByUserName = authenticateUserView.ViewModel.AuthenticatedByUserName;
                    IsUserAuthenticated = true;

                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                }
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Does nothing while Error or the Password field error is set, so a logon that failed and
        /// left a message cannot close the app with success.
        /// </summary>
        private void CloseWithSuccess()
        {
            if (!String.IsNullOrEmpty(Error) || !String.IsNullOrEmpty(this["Password"]))
            {
                return;
            }
            this.CloseTheHelperAppWithSuccessStatus();
        }

        /// <summary>
        /// Uses the same error guard as CloseWithSuccess. App is then notified of the
        /// justification, and for an approval request with a pending online approval, polling
        /// begins. Exceptions from App propagate to the command caller.
        /// </summary>
        private void SendJustificationAwaitApproval()
        {
            if (!String.IsNullOrEmpty(Error) || !String.IsNullOrEmpty(this["Password"]))
            {
                return;
            }
            try
            {
                App.NotifyUserJustification(this);
                if (this.IsApprovalRequest && IsPendingOnlineApproval)
                {
                    // An early tick is requested through PerformActionAfterDelay with a 2-second
                    // delay, after which the 15-second timer keeps polling.
                    TimerExtensions.PerformActionAfterDelay(TimeSpan.FromSeconds(2), () => this.OnApprovalTimerTick(this, EventArgs.Empty), null);
                    this.ApprovalTimer.Start();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Assigning null removes the field's error and assigning text sets it. Either way, the
        /// four commands that check the Password error are re-queried.
        /// </summary>
        private void SetDataError(string propertyName, string error)
        {
            this[propertyName] = error;

            this.ContinueCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.AuthenticateRequiredGroupMemberCommand.InvalidateCanExecute();
            this.AuthenticateCurrentUserCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// If a logon is still needed and the parameter is a PasswordBox, it logs on inline. With a
        /// group SID that means the group command when domain-controller verification is on;
        /// otherwise the token membership, then the group command. Without a group SID it means the
        /// current-user command. Any other parameter opens the modal dialog instead.
        /// </summary>
        private void EnsureAuthenticationThenPerformAction(object parameter, Action onSuccess)
        {
            if (RequireAuthentication && !IsUserAuthenticated.GetValueOrDefault())
            {

                PasswordBox passwordBox = parameter as PasswordBox;
                if (passwordBox != null)
                {
                    if (!String.IsNullOrEmpty(RequireAuthenticationFromGroupSid))
                    {
                        if (VerifyGroupMembershipViaDC)
                        {
                            if (this.AuthenticateRequiredGroupMemberCommand.CanExecute(parameter))
                            {
                                AuthenticateRequiredGroupMemberCommand.Execute(parameter);
                            }
                        }
                        else if (IsMemberOfGroup_ProcessToken)
                        {
                            // Token membership alone authenticates here, with no password check.
                            // This branch is reached only when domain-controller verification is
                            // off.
                            IsUserAuthenticated = true;
                        }
                        else if (this.AuthenticateRequiredGroupMemberCommand.CanExecute(parameter))
                        {
                            AuthenticateRequiredGroupMemberCommand.Execute(parameter);
                        }
                    }
                    else if (AuthenticateCurrentUserCommand.CanExecute(parameter))
                    {
                        AuthenticateCurrentUserCommand.Execute(parameter);
                    }
                }
                else
                {
                    // The dialog's Closed handler runs onSuccess itself when the logon succeeds.
                    // Returning here keeps it from running a second time below.
                    AuthenticateUserAsync(onSuccess);
                    return;
                }
            }
            // onSuccess runs when no authentication is required, or when the user is authenticated,
            // either from earlier or from the inline step above.
            if ((!RequireAuthentication || IsUserAuthenticated.GetValueOrDefault()) && onSuccess != null)
            {
                onSuccess();
            }
        }

        /// <summary>
        /// Returns the logged-on identity, or null when there is no box, when the limit is already
        /// reached, or when logon fails. Successes and failures both update IsUserAuthenticated and
        /// the Password error. For example, with a limit of 5, a sixth call returns null at once
        /// without trying to log on.
        /// </summary>
        private WindowsIdentity AuthenticateUser(PasswordBox passwordBox)
        {
            _lastAuthenticationError = 0;

            if (passwordBox == null)
            {
                return null;
            }

            if (MaximumAuthenticationAttempts.HasValue)
            {
                if (this.AuthenticationAttempts >= MaximumAuthenticationAttempts.Value)
                {
                    NotifyAuthenticationLimit();
                    return null;
                }
            }

            Stopwatch watch = Stopwatch.StartNew();
            try
            {

                // Counted before the logon, so successful attempts count too.
                AuthenticationAttempts += 1;
                // Both name forms are passed, joined with '|', together with the PasswordBox.
                WindowsIdentity identity = AuthenticationExtensions.LogonUser(UserName + "|" + UserNT4, passwordBox);
                IsUserAuthenticated = true;
                SetDataError("Password", null);

                return identity;
            }
            catch (Win32Exception ex)
            {
                // The native error code is kept for the no-domain-controller check in the group
                // member command. The message, stripped of trailing line breaks, becomes the
                // Password error.
                _lastAuthenticationError = ex.NativeErrorCode;
                IsUserAuthenticated = false;
                SetDataError("Password", ex.Message.Trim(new char[] { '\r', '\n' }));
                return null;
            }
            catch (Exception ex)
            {
                _lastAuthenticationError = ERROR_UNHANDLED_EXCEPTION;
                IsUserAuthenticated = false;
                SetDataError("Password", ex.Message.Trim(new char[] { '\r', '\n' }));
                return null;
            }
            finally
            {
                // On success the box is cleared. A failure that reaches the limit shows the limit
                // message and clears the box. Any other failure selects the text so the next try
                // overwrites it.
                watch.Stop();
                _lastAuthenticationElapsedTimeMS = watch.ElapsedMilliseconds;

                if (IsUserAuthenticated.GetValueOrDefault())
                {
                    passwordBox.Clear();
                }
                else
                {
                    if (MaximumAuthenticationAttempts.HasValue && this.AuthenticationAttempts >= MaximumAuthenticationAttempts.Value)
                    {
                        NotifyAuthenticationLimit();
                        passwordBox.Clear();
                    }
                    else
                    {
                        passwordBox.SelectAll();
                    }
                }

            }
        }

        /// <summary>
        /// Blocks while Error or the Password error is set. When a logon is still needed, an empty
        /// PasswordBox blocks unless a group SID is set and either domain-controller verification
        /// is on or the token already has the group. Otherwise it allows attempts only below the
        /// limit; at 5 of 5 it returns false. A parameter that is not a PasswordBox skips the
        /// empty-password check.
        /// </summary>
        private bool CanProceedWithAuthentication(object parameter)
        {
            if (!String.IsNullOrEmpty(Error) || !String.IsNullOrEmpty(this["Password"]))
            {
                return false;
            }

            if (RequireAuthentication && !IsUserAuthenticated.GetValueOrDefault())
            {
                PasswordBox passwordBox = parameter as PasswordBox;
                if (passwordBox != null && passwordBox.SecurePassword.Length == 0 && RequireAuthentication)
                {
                    if (string.IsNullOrEmpty(RequireAuthenticationFromGroupSid) || (!VerifyGroupMembershipViaDC && !IsMemberOfGroup_ProcessToken))
                    {
                        return false;
                    }
                }

                if (MaximumAuthenticationAttempts.HasValue)
                {
                    return this.AuthenticationAttempts < MaximumAuthenticationAttempts.Value;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts polling with an early tick when an online approval is pending, and stops polling
        /// otherwise. The silent-approval check then runs without being awaited.
        /// </summary>
        public void OnActivate()
        {
            if (this.IsPendingOnlineApproval)
            {
                TimerExtensions.PerformActionAfterDelay(TimeSpan.FromSeconds(2), () => this.OnApprovalTimerTick(this, EventArgs.Empty), null);
                this.ApprovalTimer.Start();
            }
            else
            {
                this.ApprovalTimer.Stop();
            }

            ApproveSilentlyOrShowUiAsync();
        }

        /// <summary>
        /// Closes with success when the authenticator allows silent approval, and otherwise makes
        /// the main window visible. The check's own failure paths close the app first and then
        /// still reach the visible branch.
        /// </summary>
        private async Task ApproveSilentlyOrShowUiAsync()
        {
            if(await CheckIfUsingAuthenticationChallengeFlowCanBeApprovedSilently(ProcessMonitorTokenSource.Token))
            {
                CloseTheHelperAppWithSuccessStatus();
            }
            else
            {
                App.MainWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Public entry point that the host uses to decide whether to show the window for the
        /// configured challenge type.
        /// </summary>
        public bool CheckIfUiShoudBeShow()
        {
            return CheckIfUiShouldBeShownConsideringAuthenticationChallengeFlow();
        }

        #region Form Actions

        private void CloseTheHelperAppWithSuccessStatus()
        {
            this.App.CloseTheHelperAppWithSuccessStatus();
        }

        private void CloseTheHelperAppWithFailedStatus()
        {
            this.App.CloseTheHelperAppWithFailedStatus();
        }

        private void OnCloseCommand(object parameter)
        {
            this.CloseTheHelperAppWithFailedStatus();
        }

        private bool OnCanCloseCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// For approval requests, approval replaces logon: nothing happens until IsRequestApproved
        /// is true, and then the app closes with success. Other requests close with success only
        /// once the logon requirement is met.
        /// </summary>
        private void OnContinueCommand(object parameter)
        {
            if (this.IsApprovalRequest)
            {
                if (!IsRequestApproved)
                {
                    return;
                }

                this.CloseWithSuccess();

                return;
            }

            EnsureAuthenticationThenPerformAction(parameter, () =>
            {
                this.CloseWithSuccess();
            });
        }

        private bool OnCanContinueCommand(object parameter)
        {
            if (this.IsApprovalRequest && !IsRequestApproved)
            {
                return false;
            }

            return CanProceedWithAuthentication(parameter);
        }


        private void OnContinueWithReasonCommand(object parameter)
        {
            EnsureAuthenticationThenPerformAction(parameter, () =>
            {
                this.SendJustificationAwaitApproval();
            });
        }


        private bool _isOfflineGenerateRunning;
        /// <summary>
        /// The flag disables the command until App.GeneratePinCode finishes. Dispatcher.Invoke
        /// waits for the queued work, and the nested Invoke clears the flag afterwards. Error is
        /// cleared first so an old message does not stay on screen.
        /// </summary>
        private void OnContinueWithGenerateOfflineCommand(object parameter)
        {
            _isOfflineGenerateRunning = true;
            ContinueWithGenerateOfflineCommand.InvalidateCanExecute();
            Error = String.Empty;
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                App.GeneratePinCode();
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _isOfflineGenerateRunning = false;
                    ContinueWithGenerateOfflineCommand.InvalidateCanExecute();
                }));
            }));
        }

        private bool _isOfflineVerifyRunning;
        /// <summary>
        /// VerifyCodeText is captured before the work is queued, so the text that was submitted is
        /// the one verified. The flag keeps the command disabled until verification returns.
        /// </summary>
        private void OnContinueWithOfflineCommand(object parameter)
        {
            _isOfflineVerifyRunning = true;
            ContinueWithOfflineCommand.InvalidateCanExecute();
            Error = String.Empty;
            var verifyText = VerifyCodeText;
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                App.VerifyOfflineApproval(verifyText);
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _isOfflineVerifyRunning = false;
                    ContinueWithOfflineCommand.InvalidateCanExecute();
                }));
            }));
        }

        /// <summary>
        /// On top of the logon rules, it needs a reason that is non-blank after trimming and a
        /// known target, meaning ProcessId is not 0.
        /// </summary>
        private bool OnCanContinueWithReasonCommand(object parameter)
        {
            if (!CanProceedWithAuthentication(parameter))
            {
                return false;
            }

            if (this.ReasonText == null)
            {
                return false;
            }

            return !String.IsNullOrEmpty(this.ReasonText.Trim()) && this.ProcessId != 0;
        }

        /// <summary>
        /// Allowed only before any PIN exists and with a known target. A non-empty PinCodeText
        /// disables it.
        /// </summary>
        private bool OnCanContinueWithGenerateOfflineCommand(object parameter)
        {
            if (_isOfflineGenerateRunning)
            {
                return false;
            }

            return String.IsNullOrEmpty(this.PinCodeText) && this.ProcessId != 0;
        }

        /// <summary>
        /// Needs verify text that is non-blank after trimming, no verification already running, and
        /// a nonzero ProcessId.
        /// </summary>
        private bool OnCanContinueWithOfflineCommand(object parameter)
        {
            if (this.VerifyCodeText == null)
            {
                return false;
            }

            if (_isOfflineVerifyRunning)
            {
                return false;
            }

            return !String.IsNullOrEmpty(this.VerifyCodeText.Trim()) && this.ProcessId != 0;
        }

        /// <summary>
        /// The returned identity is discarded. Only IsUserAuthenticated and the Password error
        /// carry the outcome.
        /// </summary>
        private void OnAuthenticateCurrentUserCommand(object parameter)
        {
            PasswordBox passwordBox = parameter as PasswordBox;
            AuthenticateUser(passwordBox);
        }

        private bool OnCanAuthenticateCurrentUserCommand(object parameter)
        {
            return CanProceedWithAuthentication(parameter);
        }

        /// <summary>
        /// With a PasswordBox, it logs on with the typed credentials and then checks group
        /// membership. The outcome depends on whether domain-controller verification is on and how
        /// the logon went. Any other parameter opens the modal dialog and sends the justification
        /// after a successful logon.
        /// </summary>
        private void OnAuthenticateRequiredGroupMemberCommand(object parameter)
        {
            if (parameter is PasswordBox)
            {
                WindowsIdentity requiredUserIdentity = AuthenticateUser(parameter as PasswordBox);

                if (IsUserAuthenticated.GetValueOrDefault() && requiredUserIdentity != null)
                {
                    // A logon that succeeded but took longer than the threshold is handled as if
                    // no domain controller answered. With the default 30000 ms, a logon of 45000
                    // ms fails under Fail and under unknown options. Under FallbackToProcessToken
                    // it stays authenticated only if the process token holds the group.
                    if (VerifyGroupMembershipViaDC && _lastAuthenticationElapsedTimeMS > GetLastAuthenticationNoDCAvailableTimeoutMS())
                    {
                        switch (VerifyGroupMembershipViaDCOption)
                        {
                            case AgentVerifyGroupMembershipViaDCOption.Fail:
                                // Fail the authentication
                                IsUserAuthenticated = false;
                                SetDataError("Password", new Win32Exception(ERROR_NO_LOGON_SERVERS).Message.Trim(new char[] { '\r', '\n' }));
                                break;

                            case AgentVerifyGroupMembershipViaDCOption.FallbackToProcessToken:
                                // Check if the user is a member of the group in the user's process token
                                if (!IsMemberOfGroup_ProcessToken)
                                {
                                    //Process token group membership check was false. Not a member.
                                    IsUserAuthenticated = false;
                                    SetDataError("Password", new Win32Exception(ERROR_NO_LOGON_SERVERS).Message.Trim(new char[] { '\r', '\n' }));
                                }
                                break;

                            default:
                                //Unknown option safest to fail the authentication
                                IsUserAuthenticated = false;
                                SetDataError("Password", new Win32Exception(ERROR_NO_LOGON_SERVERS).Message.Trim(new char[] { '\r', '\n' }));
                                break;
                        }

                    }
                    else
                    {
                        // Membership is checked on the identity from the typed credentials, so a
                        // valid logon by a user outside the group is turned back into a failure.
                        IsMemberOfGroup_UserCredentials = AuthenticationExtensions.IsUserInGroup(requiredUserIdentity, RequireAuthenticationFromGroupSid);
                        if (!IsMemberOfGroup_UserCredentials)
                        {
                            IsUserAuthenticated = false;
                            SetDataError("Password", StringResources.CustomXamlViewModel_ErrorUserProvidedIsNotAMemberOfTheRequiredGroup);
                        }
                    }
                }
                else if (VerifyGroupMembershipViaDC && GetIsLogonFailureDueToNoDCOrEquivalent(_lastAuthenticationError))
                {
                    // The logon failed with one of the no-domain-controller codes. Fail keeps the
                    // failure, and any unlisted option also leaves it. FallbackToProcessToken
                    // accepts the user when the process token holds the group and clears the
                    // Password error, although the attempt stays counted.
                    switch (VerifyGroupMembershipViaDCOption)
                    {
                        case AgentVerifyGroupMembershipViaDCOption.Fail:
                            // Cannot verify group membership, return the unsuccessful attempt
                            break;

                        case AgentVerifyGroupMembershipViaDCOption.FallbackToProcessToken:
                            // Check if the user is a member of the group in the user's process token
                            if (IsMemberOfGroup_ProcessToken)
                            {
                                //Process token group membership check was true.                                
                                IsUserAuthenticated = true;
                                SetDataError("Password", null);
                            }
                            break;
                    }
                }
            }
            else
            {
                //Approval request is being sent via PAM - never use the authenticated user's identity - they may not be the one 
                //making the request - they are simply a member of the authentication group.
                AuthenticateUserAsync(() =>
                {
                    this.SendJustificationAwaitApproval();
                });

            }
        }

        private bool OnCanAuthenticateRequiredGroupMemberCommand(object parameter)
        {
            return CanProceedWithAuthentication(parameter);
        }

        /// <summary>
        /// The attempt is counted before validation. With the default limit of 8, the eighth failed
        /// submission sets Error, which disables the command, and shows a message box. A valid
        /// response closes with success whatever the count.
        /// </summary>
        private void OnContinueWithChallengeResponseCommand(object parameter)
        {
            this._challengeResponseAttempts += 1;

            if (!ValidateChallengeResponse())
            {
                if (MaximumChallengeResponseAttempts.HasValue)
                {
                    if (this._challengeResponseAttempts >= MaximumChallengeResponseAttempts.Value)
                    {
                        this.Error = StringResources.CustomXamlViewModel_MaximumAllowedChallengeResponseAttemptsReached;
                        this.ContinueWithChallengeResponseCommand.InvalidateCanExecute();
                        MessageBox.Show(Error, StringResources.CustomXamlViewModel_MaximumAttemptsReached, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                return;
            }

            this.CloseTheHelperAppWithSuccessStatus();
        }

        /// <summary>
        /// Needs no Error, a non-blank response, attempts below the limit and exactly six digits. A
        /// response containing dashes therefore cannot be submitted, even though validation would
        /// strip them.
        /// </summary>
        private bool OnCanContinueWithChallengeResponseCommand(object parameter)
        {
            if (!String.IsNullOrEmpty(Error))
            {
                return false;
            }

            if (this.ResponseToken == null || string.IsNullOrEmpty(this.ResponseToken.Trim()))
            {
                return false;
            }

            if (MaximumChallengeResponseAttempts.HasValue)
            {
                if (this._challengeResponseAttempts >= MaximumChallengeResponseAttempts.Value)
                {
                    return false;
                }
            }

            // "^([0-9]){6}$";// "000000" - 6 digit
            if (Regex.Matches(this.ResponseToken, TokenPattern).Count != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears Error, asks App to refresh, reads the status and sets IsRequestApproved only for
        /// Approved. On failure, polling stops for approval requests and the exception is rethrown
        /// to the caller, which may be the timer tick.
        /// </summary>
        private void OnRefreshApprovalCommand(object parameter)
        {
            try
            {
                this.Error = null;
                App.RefreshApproval(true);
                this.ApprovalStatus = App.GetApprovalStatus();

                IsRequestApproved = ApprovalStatus == ApprovalRequestStatusEnum.Approved;

                MetadataHelper.RefreshObjectDataProviders();
            }
            catch (Exception)
            {
                if (this.IsApprovalRequest)
                {
                    this.ApprovalTimer.Stop();
                }

                throw;
            }
        }

        private bool OnCanRefreshApprovalCommand(object parameter)
        {
            return this.IsPendingOnlineApproval;
        }

        #endregion

        /// <summary>
        /// Typing in the password box removes the previous logon error, so the commands blocked by
        /// that error become available again.
        /// </summary>
        private void OnNotifyPasswordChangedCommand(object parameter)
        {
            this.AuthenticateCurrentUserCommand.InvalidateCanExecute();
            this.ContinueWithReasonCommand.InvalidateCanExecute();
            this.ContinueCommand.InvalidateCanExecute();
            SetDataError("Password", null);
        }

        private bool OnCanNotifyPasswordChangedCommand(object parameter)
        {
            return true;
        }

        private string _objectError;
        /// <summary>
        /// Every assignment, including the same value, notifies and re-queries five commands. The
        /// CanExecute checks use IsNullOrEmpty, so null and an empty string both count as no error.
        /// </summary>
        public string Error
        {
            get
            {
                return _objectError;
            }
            set
            {
                _objectError = value;
                NotifyPropertyChanged("Error");
                this.ContinueCommand.InvalidateCanExecute();
                this.ContinueWithOfflineCommand.InvalidateCanExecute();
                this.ContinueWithReasonCommand.InvalidateCanExecute();
                this.StartAuthenticationFlowCommand.InvalidateCanExecute();
                this.CloseCommand.InvalidateCanExecute();
            }
        }

        // We need to store in a dictionary hashtable so we can have the same message on multiple cell boundries on the screen.
        // If we simply stored in a single plain old variable, the binding wouldn't work correctly for more then one field being set
        readonly Dictionary<string, string> _dctPropertyError;
        /// <summary>
        /// Per-field error lookup used by IDataErrorInfo validation. A missing key gives null, and
        /// assigning null removes the key. The "Item[]" and "[]" notifications make bindings query
        /// the indexer again. "Error" is raised as well, even though Error itself is unchanged.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (!_dctPropertyError.ContainsKey(columnName))
                    return null;

                return _dctPropertyError[columnName];
            }
            set
            {
                if (value == null)
                {
                    if (_dctPropertyError.ContainsKey(columnName))
                    {
                        _dctPropertyError.Remove(columnName);
                    }
                }
                else
                {
                    _dctPropertyError[columnName] = value;
                }
                NotifyPropertyChanged("Item[]");
                NotifyPropertyChanged("[]");
                NotifyPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Returns the unix time stamp of the current system date and time.
        /// </summary>
        /// <returns></returns>
        private static long GetUnixTimestamp() => Convert.ToInt64(Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds));

        /// <summary>
        /// Returns the 20 byte HMAC-SHA1 hash of the current server unique identifier and the user SID of the current user.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private byte[] GenerateSecret()
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();

            if (currentUser == null)
            {
                throw new InvalidOperationException("Cannot access current WindowsIndentity");
            }

            // The registration URL has every "/Agent/" segment removed; for example, base/Agent/
            // becomes base. That string is looked up as a value name, and if nothing is found,
            // base/ is tried.
            var localControl = Elderen.ApplicationControl.RalleMex.Agent.ElderenAgentControl.GetLocalControl();
            string serverUrl = localControl.GetRegistrationUrl();
            serverUrl = serverUrl.Replace("/Agent/", null);

            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AmsSettingsKey, false);

            if (key == null)
            {
                throw new InvalidOperationException("Cannot access current AMS Server instance");
            }

            // The registry data must parse as a GUID. A missing key, an empty value and a bad
            // format all throw, and ValidateChallengeResponse turns that into a mismatch.
            string serverID = key.GetValue(serverUrl, null) as string;

            if (string.IsNullOrEmpty(serverID))
            {
                serverUrl += "/";

                serverID = key.GetValue(serverUrl, null) as string;
            }


            if (string.IsNullOrEmpty(serverID))
            {
                throw new InvalidOperationException("Cannot access current AMS Server instance");
            }

            Guid guid;
            if (!Guid.TryParse(serverID, out guid))
            {
                throw new InvalidOperationException("Cannot access current AMS Server instance");
            }

            // The SID in binary form is the HMAC message. The 16 bytes from Guid.ToByteArray,
            // which stores its first three fields little-endian, are the key. Any other side that
            // derives the same secret has to use the same byte layout.
            var sidBytes = new byte[currentUser.User.BinaryLength];
            currentUser.User.GetBinaryForm(sidBytes, 0);

            // HMAC-SHA1 gives a 20-byte secret. The same user on the same registered server always
            // gets the same secret.
            using var hashKey = new HMACSHA1(guid.ToByteArray());
            byte[] hashSecret = hashKey.ComputeHash(sidBytes);


            var base32string = Base32Encoder.ToBase32String(hashSecret);

            return hashSecret;
        }

        /// <summary>
        /// Computes HMAC-based One-Time Password (fixed length, 6 digits) from the 20-byte secret key and an offset.
        /// </summary>
        /// <param name="secret">HMACSHA1 hash of serverGuid and UserSID produced with <see cref="GenerateSecret"/>.</param>
        /// <param name="timestampOffset"></param>
        /// <returns></returns>
        private int CalculateOneTimePassword(byte[] secret, int timestampOffset = 0)
        {
            // Every call reads the clock afresh. The three calls in ValidateChallengeResponse can
            // fall on either side of a 30-second boundary, but the ±1 step window absorbs that.
            var unixTime = GetUnixTimestamp();

            // Integer division gives the 30-second step, and the offset moves it one step back or
            // forward. At Unix time 1000 the step is 33, or 32 and 34 with the offsets.
            var timestamp = unixTime / 30 + timestampOffset;

            // BitConverter uses the machine's byte order, which is little-endian on x86 and x64.
            // Reversing the eight bytes gives a big-endian counter as the HMAC message.
            var timestampBytes = BitConverter.GetBytes(timestamp).Reverse().ToArray();

            using var msgHash = new HMACSHA1(secret);
            var timestampHash = msgHash.ComputeHash(timestampBytes);

            // The low four bits of the last hash byte select a start index from 0 to 15. If the
            // last byte is 0x5A, for example, bytes 10 through 13 are used. The highest index read
            // is 18, which stays inside the 20-byte hash.
            var lastByte = timestampHash.Last() & 0xF;

            // Masking the first byte with 0x7F clears the top bit, so the assembled 32-bit value
            // is non-negative.
            var truncatedHash = timestampHash[lastByte] & 0x7F;

            truncatedHash <<= 24;
            truncatedHash |= (timestampHash[lastByte + 1] & 0xFF) << 16;
            truncatedHash |= (timestampHash[lastByte + 2] & 0xFF) << 8;
            truncatedHash |= (timestampHash[lastByte + 3] & 0xFF);

            // The remainder keeps the last six decimal digits, from 0 to 999999. Codes with
            // leading zeros come out as smaller integers and are compared as integers.
            var hotp = truncatedHash % 1000000;

            return hotp;
        }

        /// <summary>
        /// Threshold in milliseconds above which a successful logon counts as having had no domain
        /// controller. It defaults to 30000 and can be overridden by a DWORD registry value. Values
        /// of other kinds are ignored, and read errors are logged with the default kept.
        /// </summary>
        private int GetLastAuthenticationNoDCAvailableTimeoutMS()
        {
            const string subKey = @"SOFTWARE\Elderen\Agent\Configuration";
            const string name = "RalleMex.LastAuthenticationNoDCAvailableTimeoutMS";

            int lastAuthenticationNoDCAvailableTimeoutMS = 30000;

            RegistryKey RK = null;
            RegistryKey RKSubKey = null;
            try
            {
                RK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                if (RK != null)
                {
                    RKSubKey = RK.OpenSubKey(subKey);
                    if (RKSubKey != null)
                    {
                        object readValue = RKSubKey.GetValue(name);
                        if (readValue != null) // Key Doesn't exist.
                        {
                            RegistryValueKind rKind = RKSubKey.GetValueKind(name);

                            if (rKind == RegistryValueKind.DWord)
                            {
                                int intValue = (int)readValue;

                                // The override is clamped to between 10000 and 180000; 5000
                                // becomes 10000 and 200000 becomes 180000.
                                if (intValue < 10000) lastAuthenticationNoDCAvailableTimeoutMS = 10000;
                                else if (intValue > 180000) lastAuthenticationNoDCAvailableTimeoutMS = 180000;
                                else lastAuthenticationNoDCAvailableTimeoutMS = intValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, $"Failed to obtain override value for {name} from the registry.");
            }
            finally
            {
                RKSubKey?.Dispose();
                RK?.Dispose();
            }

            return lastAuthenticationNoDCAvailableTimeoutMS;
        }

        /// <summary>
        /// True only for ERROR_NO_LOGON_SERVERS and ERROR_TRUSTED_RELATIONSHIP_FAILURE.
        /// </summary>
        private static bool GetIsLogonFailureDueToNoDCOrEquivalent(int Win32ErrorCode)
        {
            if (Win32ErrorCode == ERROR_NO_LOGON_SERVERS || Win32ErrorCode == ERROR_TRUSTED_RELATIONSHIP_FAILURE)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cancels the shared token. It waits for the watcher only when the watcher's status is
        /// Running, which takes at most about one 1000 ms wait, and then disposes the task and the
        /// token source.
        /// </summary>
        public void Dispose()
        {
            this.ProcessMonitorTokenSource?.Cancel();
            if (ProcessMonitorTask?.Status == TaskStatus.Running)
            {
                this.ProcessMonitorTask?.Wait();
            }
            this.ProcessMonitorTask?.Dispose();
            this.ProcessMonitorTokenSource?.Dispose();
        }

        /// <summary>
        /// Small binding object for agent details. It reads through to its view model and keeps no
        /// state of its own.
        /// </summary>
        public class AgentModel
        {
            CustomXamlViewModel _viewModel;
            public AgentModel(CustomXamlViewModel model)
            {
                this._viewModel = model;
            }

            /// <summary>
            /// Returns DateTime.Now on every read, so it shows the time the binding was evaluated.
            /// Assigned values are discarded.
            /// </summary>
            public DateTime EventDate
            {
                get
                {
                    return DateTime.Now;
                }
                set
                {
                }
            }

            /// <summary>
            /// Passes the view model's UserName through, or null without a view model. Assigned
            /// values are discarded.
            /// </summary>
            public string UserName
            {
                get
                {
                    if (_viewModel != null) return _viewModel.UserName;
                    return null;
                }
                set
                {
                }
            }
        }
    }
}
