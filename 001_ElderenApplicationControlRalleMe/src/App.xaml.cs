/*
 * Runs as a helper process for an application control agent. It reads a payload that describes a
 * held target process, loads action XAML and settings from the local agent, and shows that XAML as
 * a window bound to a CustomXamlViewModel. OnStartup checks the payload and the arguments, then
 * calls SetupAgentServices, which fills the action fields, then CreateViewModel, which copies
 * them, then builds the window. The view model calls back into NotifyUserJustification,
 * GeneratePinCode, VerifyOfflineApproval and RefreshApproval, which either record a justification
 * or move an approval request through online polling or offline PIN verification. On exit, OnExit
 * consumes the approval, sets the exit code and signals the secure exit event only when IsSuccess
 * is true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Xml.Linq;
using Elderen.Agent;
using Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;
using Elderen.ApplicationControl.RalleMex.Model;
using Elderen.ApplicationControl.RalleMex.Process;
using Elderen.ApplicationControl.RalleMex.Utils;
using Elderen.Agent.ApplicationControl.Services;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Elderen.Agent.ApplicationControl.Utils;
using Elderen.ApplicationControl.RalleMex.Agent;
using Elderen.Data.Contracts.Agent.Approval;
using System.Net;
using System.Security.Principal;
using Elderen.Agent.ApplicationControl.Models;
using System.IO;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;
using System.ServiceModel;
using Duende.IdentityModel.OidcClient.Results;
using File = System.IO.File;
using Zendedex.Diagnostics;
using Microsoft.IdentityModel.JsonWebTokens;
using Elderen.Security;
using Elderen.Agent.Security.Cryptography.Algorithms;
using Microsoft.Extensions.Hosting;
using Zendedex.Security.Cryptography.Algorithms;
using Microsoft.Extensions.DependencyInjection;
using Elderen.Agent.Resolution;
using ApprovalMetadata = Zendedex.Data.Contracts.Constants.ApprovalMetadata;
using Dratanor.PrivMan.Agent;
using System.Reflection;

namespace Elderen.ApplicationControl.RalleMex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Members

        /// <summary>
        /// Prefix for the start and end log lines written by OnStartup and OnExit.
        /// </summary>
        private static readonly string LogMessagePrefix = "RalleMex - App";

        /// <summary>
        /// When the request returned by RequestApproval carries this key,
        /// ProcessTraditionalApprovalPostJustification moves to the PIN generation step instead of
        /// polling online.
        /// </summary>
        internal static readonly XName OfflineRequestGeneratePinEnabledXName = XName.Get("{urn://metadata.elderen.com/}OfflineGeneratePinEnabled");
        /// <summary>
        /// Added to outgoing request metadata by AddAdditionalProcessInfo when offline fallback is
        /// allowed.
        /// </summary>
        internal static readonly XName OfflineRequestFallbackEnabledXName = XName.Get("{urn://metadata.elderen.com/}OfflineFallbackEnabled");
        /// <summary>
        /// Key in the metadata of the request returned by RequestOfflineApproval; its string value
        /// is shown to the user as the PIN code.
        /// </summary>
        internal static readonly XName OfflineRequestChallengeV1PinXName = XName.Get("{urn://metadata.elderen.com/}ChallengeV1");
        /// <summary>
        /// Key for the string message that is reported when VerifyApprovalAuthCode returns a
        /// Disapproved request.
        /// </summary>
        internal static readonly XName OfflineRequestVerifyFailureMessageXName = XName.Get("{urn://metadata.elderen.com/}OfflineRequestVerifyFailureMessage");
        /// <summary>
        /// Marks a request sent by RecordAsyncEndpointApproval, which releases the program without
        /// waiting for a decision.
        /// </summary>
        internal static readonly XName AsyncSendApprovalRequestXName = "{urn://metadata.elderen.com/}AsyncSendApprovalRequest";
        /// <summary>
        /// Approver identity comes from the user the view model authenticated; each key is added
        /// only when its value is non-empty.
        /// </summary>
        internal static readonly XName ApproverSid = "{urn://metadata.elderen.com/}ApproverSid";
        internal static readonly XName ApproverName = "{urn://metadata.elderen.com/}ApproverName";
        internal static readonly XName IsEndpointApproval = "{urn://metadata.elderen.com/}IsEndpointApproval";

        /// <summary>
        /// Used for every failed start or failed outcome; OnExit starts from this value and
        /// switches to 0 only when IsSuccess is true.
        /// </summary>
        public static readonly int ErrorExitCode = 100;

        /// <summary>
        /// Parsed from the actionId argument and stays Guid.Empty until parsing succeeds; LoadXaml
        /// uses it to fetch the action.
        /// </summary>
        private Guid _clientItemId;

        /// <summary>
        /// These target process values are filled from the helper payload in OnStartup and copied
        /// into the view model by CreateViewModel.
        /// </summary>
        private int _targetProcessID;
        private IntPtr _targetProcessHandle;
        private string _targetProcessProgramFileSpec;
        private string _targetProcessCommandLine;
        private int _targetProcessParentID;
        private string _targetProcessParentProgramFileSpec;
        /// <summary>
        /// Signalled in OnExit on success, which is what lets the held target process run.
        /// </summary>
        private IntPtr _secureExitEventHandle;

        /// <summary>
        /// Only checked for non-empty in OnStartup; SendUserJustification parses it as a Guid, and
        /// a bad value throws there and is reported as a failed justification.
        /// </summary>
        private string _policyId;
        private CustomXamlViewModel _viewModel;
        /// <summary>
        /// Assigned on a background task started in SetupAgentServices and never awaited, so it can
        /// still be null when SendUserJustification runs.
        /// </summary>
        private ILocalAcsControl _localAcsControl;
        /// <summary>
        /// These fields are set by LoadXaml from the action settings.
        /// </summary>
        private string _userGroupSid;
        private bool _verifyGroupMembershipViaDC;
        private AgentVerifyGroupMembershipViaDCOption _verifyGroupMembershipViaDCOption;
        private readonly bool _offlineAlwaysAllowed;
        /// <summary>
        /// Set by LoadXaml; when true, AddAdditionalProcessInfo flags outgoing requests as allowing
        /// offline fallback.
        /// </summary>
        private bool _offlineFallbackAllowed;
        /// <summary>
        /// Null when the action gave no value; CreateViewModel maps null to false.
        /// </summary>
        private bool? _requireAuthentication;

        /// <summary>
        /// Set only when an approvalTypeId argument is given. A non-null value turns the run into
        /// an approval flow; null means the user only records a justification.
        /// </summary>
        private Guid? _approvalTypeId;
        /// <summary>
        /// Id of the current request; RefreshApproval refuses to run while it is null.
        /// </summary>
        private Guid? _approvalRequestId = null;
        /// <summary>
        /// Latest known state of the request, replaced by each create, verify or refresh. OnExit
        /// consumes it on success unless it came from offline verification.
        /// </summary>
        private ApprovalRequest _approvalRequest;
        /// <summary>
        /// Set when the approval was granted by an offline auth code; OnExit skips ConsumeApproval
        /// for such requests.
        /// </summary>
        private bool _isOfflineGeneratedApproval;
        /// <summary>
        /// Set by LoadXaml; selects the endpoint approval path and makes OnStartup skip the
        /// existing approval lookup.
        /// </summary>
        private bool _isEndpointApproval;

        /// <summary>
        /// Set by LoadXaml and passed to the view model as is.
        /// </summary>
        private AuthenticatorConfiguration _authenticatorConfig;

        /// <summary>
        /// Reads XamlAssemblyResolver.Current so that its getter runs when the App type is first
        /// used; any exception from it is swallowed here.
        /// </summary>
        private static void InitialiseResolver()
        {
            try
            {
                var resolver = XamlAssemblyResolver.Current;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a new ProcessUtils with a new CommandLineParser on every read; nothing is cached.
        /// </summary>
        public IProcessUtils ProcessUtils
        {
            get
            {
                return new ProcessUtils(new CommandLineParser());
            }
        }
        #endregion

        /// <summary>
        /// A failure here sets the process exit code to ErrorExitCode and writes the exception text
        /// to the event log.
        /// </summary>
        static App()
        {
            try
            {
                InitialiseResolver();
            }
            catch (Exception ex)
            {
                System.Environment.ExitCode = ErrorExitCode;

                InternalReportError(ex.ToString());
            }
        }

        /// <summary>
        /// Set from StartupEventArgs at the start of OnStartup; GetArgumentValue scans it, so it
        /// must be set before any argument is read.
        /// </summary>
        public string[] Arguments { get; private set; }
        /// <summary>
        /// Filled by LoadXaml during SetupAgentServices and parsed later by CreateWindow.
        /// </summary>
        public string Xaml { get; set; }
        /// <summary>
        /// OnExit reads this to choose exit code 0 and to signal the secure exit event; a failed
        /// ConsumeApproval resets it to false.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Resolved in SetupAgentServices and used for all file hashing, so hashing must not run
        /// before that step.
        /// </summary>
        private Zendedex.Security.Cryptography.Algorithms.IHashAlgorithmFactory _hashFactory;
        private Zendedex.Security.Cryptography.Algorithms.IXmlSignatureAlgorithm _xmlSignatureVerifier;

        /// <summary>
        /// Each check below reports its error, calls Shutdown with ErrorExitCode and returns. The
        /// order matters: arguments come before SetupAgentServices, which needs the action id, and
        /// SetupAgentServices comes before CreateViewModel, which copies the fields it fills.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            Elderen.Diagnostics.Logger.Info(LogMessagePrefix + " - Starting Agent Helper App");

            base.OnStartup(e);

            // OnExit later overwrites Environment.ExitCode with 0 or ErrorExitCode.
            System.Environment.ExitCode = 4558;

            // Hooked before any further work, so an unhandled exception on the dispatcher thread
            // from any later step is reported and ends the app with ErrorExitCode.
            DispatcherUnhandledException += this.OnDispatcherUnhandledException;

            // Get the command line arguments.
            this.Arguments = e.Args;

            // With this argument the instance only relays an OAuth2 redirect over IPC and exits,
            // before any payload or argument checks. Shutdown is called without a code on success
            // and with ErrorExitCode on failure.
            var oauth2redirect = GetArgumentValue("oauth2redirect");

            if (!string.IsNullOrEmpty(oauth2redirect))
            {
                Elderen.Diagnostics.Logger.Info("RalleMex is using 'oauth2redirect' flow.");

                try
                {
                    OAuth2RedirectIpcManager.ProcessOAuth2RedirectAndSendToIpcServer(oauth2redirect);
                }
                catch (Exception ex)
                {
                    Elderen.Diagnostics.Logger.Info("RalleMex 'oauth2redirect' falid.");

                    Elderen.Diagnostics.Logger.Exception(ex, System.Diagnostics.TraceEventType.Error, string.Format("Failed to parse command line 'oauth2redirect' - {0}", ex));

                    this.ReportError(string.Format("oauth2redirect argument is invalid. Aborting. {0}", ex), System.Diagnostics.EventLogEntryType.Error);
                    this.Shutdown(ErrorExitCode);
                    return;
                }

                Elderen.Diagnostics.Logger.Info("RalleMex 'oauth2redirect' successfully.");

                //terminate RalleMex  
                this.Shutdown();

                return;
            }

            //if the function returns TRUE, our payload is valid.
            if (ACActionLib.HasHelperApplicationPayload())
            {
                bool fSuccess = true;

                this._targetProcessID = (int)ACActionLib.GetHelperApplicationTargetProcessID();
                if (this._targetProcessID == 0)
                {
                    string strError = "_targetProcessID is zero.";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                this._targetProcessHandle = ACActionLib.GetHelperApplicationTargetProcessHandle();
                if (this._targetProcessHandle == IntPtr.Zero)
                {
                    string strError = "_targetProcessHandle is 'IntPtr.Zero'.";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                this._targetProcessProgramFileSpec = ACActionLib.GetHelperApplicationTargetProcessProgramFileSpec();
                if (String.IsNullOrEmpty(this._targetProcessProgramFileSpec))
                {
                    string strError = "_targetProcessProgramFileSpec is \"" + this._targetProcessProgramFileSpec + "\".";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                this._targetProcessCommandLine = ACActionLib.GetHelperApplicationTargetProcessCommandLine();

                this._targetProcessParentID = (int)ACActionLib.GetHelperApplicationTargetProcessParentID();
                if (this._targetProcessParentID == 0)
                {
                    string strError = "_targetProcessParentID is zero.";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                this._targetProcessParentProgramFileSpec = ACActionLib.GetHelperApplicationTargetProcessParentProgramFileSpec();
                if (String.IsNullOrEmpty(this._targetProcessParentProgramFileSpec))
                {
                    string strError = "_targetProcessParentProgramFileSpec is \"" + this._targetProcessParentProgramFileSpec + "\".";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                this._secureExitEventHandle = ACActionLib.GetHelperApplicationSecureExitEventHandle();
                if (this._secureExitEventHandle == IntPtr.Zero)
                {
                    string strError = "_secureExitEventHandle is 'IntPtr.Zero'.";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    fSuccess = false;
                }

                if (fSuccess == false)
                {
                    string strError = "One or more Helper Application Payload values were invalid.  Exiting...";
                    this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                    this.Shutdown(App.ErrorExitCode);
                    return;
                }
            }
            else
            {
                string strError = "Called HasHelperApplicationPayload(); Result = false.";
                this.ReportError(strError, System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(App.ErrorExitCode);
                return;
            }

            // actionId is required and must be a valid Guid; the Guid constructor throws on a bad
            // format, which is caught below.
            var actionId = this.GetArgumentValue("actionId");

            if (string.IsNullOrEmpty(actionId))
            {
                this.ReportError("ActionId argument not provided. Aborting.", System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(ErrorExitCode);
                return;
            }

            this._clientItemId = Guid.Empty;

            try
            {
                this._clientItemId = new Guid(actionId);
            }
            catch (Exception)
            {
                this.ReportError(string.Format("ActionId argument {0} invalid. Aborting.", actionId), System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(ErrorExitCode);
                return;
            }

            this._policyId = this.GetArgumentValue("policyId");

            if (string.IsNullOrEmpty(this._policyId))
            {
                this.ReportError("PolicyId argument not provided. Aborting.", System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(ErrorExitCode);
                return;
            }

            // Optional: when it is absent the run is a plain justification. When it is present but
            // not a Guid, startup aborts.
            var approvalTypeId = this.GetArgumentValue("approvalTypeId");
            if (!string.IsNullOrEmpty(approvalTypeId))
            {
                Guid approvalTypeIdGuid;
                if (!Guid.TryParse(approvalTypeId, out approvalTypeIdGuid))
                {
                    this.ReportError(string.Format("approvalTypeId argument is invalid '{0}' provided. Aborting.", approvalTypeId), System.Diagnostics.EventLogEntryType.Error);
                    this.Shutdown(ErrorExitCode);
                    return;
                }

                this._approvalTypeId = approvalTypeIdGuid;
            }

            // SetupAgentServices also loads the XAML and action settings; CreateViewModel depends
            // on those fields, so this has to run first.
            try
            {
                this.SetupAgentServices();
            }
            catch (Exception ex)
            {
                this.ReportError(string.Format("Failed to setup agent services, terminating:\r\n{0}", ex), System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(ErrorExitCode);
                return;
            }

            try
            {
                this._viewModel = this.CreateViewModel();
            }
            catch (Exception ex)
            {
                // Matching on the exception text separates a target process that is gone, which is
                // logged as a Warning, from other failures; both cases still exit with
                // ErrorExitCode.
                if (ex.ToString().IndexOf("Unknown or expired process identifier", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    this.ReportError(string.Format("The target process has terminated or is otherwise invalid.  This can be caused by some system applications which can be ignored.  It can also be caused by using both a Deny Execute and Deny Execute Message in the same policy.\r\n{0}", ex), System.Diagnostics.EventLogEntryType.Warning);
                }
                else
                {
                    this.ReportError(string.Format("Failed to setup view, terminating:\r\n{0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
                this.Shutdown(ErrorExitCode);

                return;
            }

            // Endpoint approvals skip this lookup. An Approved request is reused and the app exits
            // at once with success and no window, and OnExit then consumes it. A Disapproved one
            // is ignored so that a new request can be made. Any other status is adopted, including
            // its ids, and the UI starts in the pending online state.
            if (this._approvalTypeId != null && !this._isEndpointApproval)
            {
                var existingApproval = this.GetExistingApproval(this._approvalTypeId.Value);

                if (existingApproval != null)
                {
                    if (existingApproval.Status == ApprovalRequestStatusEnum.Approved)
                    {
                        this._approvalRequest = existingApproval;
                        this.IsSuccess = true;
                        this.Shutdown(0);
                        return;
                    }
                    else if (existingApproval.Status != ApprovalRequestStatusEnum.Disapproved)
                    {
                        this._approvalRequest = existingApproval;
                        this._approvalRequestId = existingApproval.ApprovalRequestId;
                        this._approvalTypeId = existingApproval.ApprovalTypeId;
                        this._viewModel.IsPendingOnlineApproval = true;
                    }
                }
            }


            try
            {
                // XamlReader.Parse throws on invalid XAML, which lands in the catch below.
                var window = this.CreateWindow();

                if (window == null)
                {
                    this.ReportError("Unable to parse XAML into a Window object.", System.Diagnostics.EventLogEntryType.Error);
                    this.Shutdown(ErrorExitCode);
                    return;
                }

                window.DataContext = this._viewModel;

                this.MainWindow = window;
                
                // The view model decides visibility. A hidden window is still MainWindow, so the
                // app keeps running until that window is closed.
                this.MainWindow.Visibility = this._viewModel.CheckIfUiShoudBeShow()

                    ? System.Windows.Visibility.Visible

                    : System.Windows.Visibility.Hidden;

                window.Activate();
                window.BringIntoView();

                // Called only after DataContext and MainWindow are set, so the view model can rely
                // on the window being in place.
                this._viewModel.OnActivate();
            }
            catch (Exception ex)
            {
                this.ReportError(string.Format("Exception caught trying to parse XAML.\r\n{0}", ex), System.Diagnostics.EventLogEntryType.Error);
                this.Shutdown(ErrorExitCode);
                return;
            }
        }

        /// <summary>
        /// Copies the state gathered by OnStartup and LoadXaml into a new view model.
        /// IsApprovalRequest is true exactly when an approval type id was given. The DC
        /// verification option is copied only when the flag is true; otherwise the view model keeps
        /// its own defaults.
        /// </summary>
        protected CustomXamlViewModel CreateViewModel()
        {
            var viewModel = new CustomXamlViewModel()
            {
                IsApprovalRequest = this._approvalTypeId != null,
                IsEndpointApproval = this._isEndpointApproval,
                RequireAuthenticationFromGroupSid = this._userGroupSid,
                RequireAuthentication = this._requireAuthentication != null ? this._requireAuthentication.Value : false,
                TargetProcessID = this._targetProcessID,
                TargetProcessHandle = this._targetProcessHandle,
                TargetProcessProgramFileSpec = this._targetProcessProgramFileSpec,
                TargetProcessCommandLine = this._targetProcessCommandLine,
                TargetProcessParentID = this._targetProcessParentID,
                TargetProcessParentProgramFileSpec = this._targetProcessParentProgramFileSpec,
                SecureExitEventHandle = this._secureExitEventHandle,
            };

            viewModel.SetProcessId();
            viewModel.SetCurrentUserIdentity();

            if (this._verifyGroupMembershipViaDC)
            {
                viewModel.VerifyGroupMembershipViaDC = true;
                viewModel.VerifyGroupMembershipViaDCOption = this._verifyGroupMembershipViaDCOption;
            }

            viewModel.AuthenticatorConfiguration = this._authenticatorConfig;

            return viewModel;
        }

        /// <summary>
        /// The approval is consumed before the success check because a failed consume clears
        /// IsSuccess, which stops the secure exit event from being signalled. Requests approved by
        /// an offline auth code are not consumed.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            int exitCode = App.ErrorExitCode;

            try
            {
                if (this.IsSuccess && this._approvalRequest != null && !this._isOfflineGeneratedApproval)
                {
                    var metadata = new MetadataValueCollection
                    {
                        { ApprovalMetadata.ApprovalConsumedByProcessId, this._targetProcessID },
                        { ApprovalMetadata.ApprovalConsumedByProcessPath, this._targetProcessProgramFileSpec }
                    };

                    ElderenAgentControl.GetLocalControl().ConsumeApproval(this._approvalRequest.ApprovalRequestId, metadata);
                }
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, "Failed to consume approval, will not report success.");

                this.IsSuccess = false;
                MessageBox.Show("Failed to finalize approval, please try again.", "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (this.IsSuccess)
            {
                exitCode = 0;

                // Signal the Secure Exit Event so that the ASACPE can release the target process (i.e. allow the action).
                try
                {
                    // SetEvent returns an NTSTATUS. Any non-zero value is logged, but the exit
                    // code stays 0 because IsSuccess was already true.
                    if (this._secureExitEventHandle != IntPtr.Zero)
                    {
                        int iNtStatus = ACActionLib.SetEvent(this._secureExitEventHandle);
                        if (iNtStatus != 0)
                        {
                            Elderen.Diagnostics.Logger.Error("Called SetEvent() for Secure Exit Event Handle; Target Process ID = {0}, NTSTATUS = 0x{1:x8}.", this._targetProcessID, iNtStatus);
                        }
                    }
                    else
                    {
                        Elderen.Diagnostics.Logger.Warning("Secure Exit Event Handle is 'IntPtr.Zero'.");
                    }
                }
                catch (Exception ex)
                {
                    Elderen.Diagnostics.Logger.Exception(ex, "Failed to signal successful exit!");
                }
            }

            // Null-conditional because OnExit also runs after early shutdowns that happen before
            // the view model exists.
            this._viewModel?.Dispose();

            System.Environment.ExitCode = exitCode;

            base.OnExit(e);

            Elderen.Diagnostics.Logger.Info(LogMessagePrefix + " - Ending Agent Helper App");
        }

        /// <summary>
        /// When the XAML root is not a Window, it is wrapped in a new Window sized to its content.
        /// For example, a root Grid becomes the Content of that window. A root that is not a
        /// UIElement gives an empty window instead of null.
        /// </summary>
        public Window CreateWindow()
        {
            UIElement root = XamlReader.Parse(Xaml) as System.Windows.UIElement;

            var window = root as Window;

            if (window == null)
            {
                window = new Window()
                {
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = root
                };
            }

            return window;
        }

        /// <summary>
        /// Builds a host, initialises the agent environment and resolver from it, then resolves the
        /// hash factory and signing algorithm. The casts to ServiceProviderResolver throw if the
        /// resolver is of another type; any failure is logged and rethrown so OnStartup aborts. The
        /// local ACS control is fetched on an unawaited task, so startup does not wait for it.
        /// </summary>
        private void SetupAgentServices()
        {
            try
            {
                var builder = new HostApplicationBuilder();
                bool initialized;

                AgentEnvironment.Initialize(builder, null, new[] { typeof(XamlAssemblyResolver).Assembly }, out initialized);

                AgentResolver.Initialize(builder.Build().Services, builder.Services);

                _hashFactory = ((ServiceProviderResolver)AgentResolver.Current).Resolve<IHashAlgorithmFactory>();

                var signingAlgorithmProvider = ((ServiceProviderResolver)AgentResolver.Current).Resolve<ISignatureAlgorithmProvider>();
                _xmlSignatureVerifier = signingAlgorithmProvider.GetDefaultSigningAlgorithm();
            }
            catch(Exception ex)
            {
                this.ReportError("Failed to initialize agent environment.", System.Diagnostics.EventLogEntryType.Error);
                throw;
            }

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // Exceptions thrown inside this task are not observed here; the field then stays
                // null, and SendUserJustification reports that case.
                this._localAcsControl = LocalAcsControlFactory.GetLocalACSControl(true);
            });

            try
            {
                // A failure is reported here and rethrown, so OnStartup reports it again and exits
                // with ErrorExitCode.
                this.Xaml = this.LoadXaml(this._clientItemId);
            }
            catch (Exception ex)
            {
                this.ReportError("Failed to get action XAML. Aborting.", System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }


        /// <summary>
        /// Asks the agent for the action, takes the settings it carries and returns its XAML. An
        /// unknown id throws.
        /// </summary>
        private string LoadXaml(Guid actionId)
        {
            var action = ElderenAgentControl.GetLocalControl().GetDisplayXamlAction(actionId);

            // These values are read later by CreateViewModel, AddAdditionalProcessInfo and the
            // approval dispatch in ProcessApprovalPostJustification.
            this._requireAuthentication = action.RequireAuthentication;
            this._userGroupSid = action.UserGroupSid;
            this._verifyGroupMembershipViaDC = action.VerifyGroupMembershipViaDC;
            this._verifyGroupMembershipViaDCOption = action.VerifyGroupMembershipViaDCOption;
            this._offlineFallbackAllowed = action.OfflineFallbackAllowed;
            this._isEndpointApproval = action.IsEndpointApproval;
            this._authenticatorConfig = action.AuthenticatorConfiguration;

            return action.Xaml;
        }

        /// <summary>
        /// Creates a request. If the request is flagged for PIN generation, the UI moves to that
        /// step. Otherwise it moves to pending online, and CheckApproval closes at once if the
        /// status is already final. A non-final status stays open for RefreshApproval. When
        /// creation fails, the error is already reported and the state is left unchanged.
        /// </summary>
        private void ProcessTraditionalApprovalPostJustification()
        {
            if (this._offlineAlwaysAllowed)
            {
                this._viewModel.IsPendingGenerateOfflineApproval = true;
                return;
            }

            if (this.InitiateApprovalRequest())
            {
                if (this._approvalRequest.Metadata.Contains(OfflineRequestGeneratePinEnabledXName))
                {
                    this._viewModel.IsPendingGenerateOfflineApproval = true;
                    return;
                }

                this._viewModel.IsPendingOnlineApproval = true;
                this.CheckApproval();
            }
        }
        /// <summary>
        /// The caller guarantees _approvalTypeId has a value. CreateApprovalRequest reports
        /// failures itself and returns null instead of throwing; false then tells the caller.
        /// </summary>
        private bool RecordAsyncEndpointApproval(CustomXamlViewModel model)
        {
            // Parent hashes are included, as for any new request.
            var metadata = this.GetMetadata(true);
            metadata.Add(AsyncSendApprovalRequestXName, true);

            if(!string.IsNullOrEmpty(model.AuthenticatedByUserSid))
            {
                metadata.Add(ApproverSid, model.AuthenticatedByUserSid);
            }

            if(!string.IsNullOrEmpty(model.AuthenticatedByUserName))
            {
                metadata.Add(ApproverName, model.AuthenticatedByUserName);
            }

            metadata.Add(IsEndpointApproval, true);
            return this.CreateApprovalRequest(this._approvalTypeId.Value, metadata) != null;
        }
        /// <summary>
        /// Only a successful recording closes the helper with success. Without an approval type, or
        /// when building metadata or sending throws, the error is reported and the window stays
        /// open.
        /// </summary>
        private void ProcessEndpointApprovalPostJustification(CustomXamlViewModel model)
        {
            if(this._approvalTypeId != null)
            {
                try
                {
                    // Success here means the request was recorded asynchronously. The program is
                    // released without waiting for a decision; a failed request keeps it held.
                    if (RecordAsyncEndpointApproval(model))
                    {
                        this.CloseTheHelperAppWithSuccessStatus();
                    }
                }
                catch (Exception ex)
                {
                    this.ReportError("InitiateApprovalRequest failed: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
            }
            else
            {
                this.ReportError("InitiateApprovalRequest failed: Do not have an approvalType", System.Diagnostics.EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Runs after the user has entered a justification in an approval flow, and picks the
        /// endpoint or the traditional path from the action setting loaded by LoadXaml.
        /// </summary>
        private void ProcessApprovalPostJustification(CustomXamlViewModel model)
        {
            if (this._isEndpointApproval)
            {
                this.ProcessEndpointApprovalPostJustification(model);
                return;
            }
            this.ProcessTraditionalApprovalPostJustification();
        }
        /// <summary>
        /// Entry point from the view model once the user gives a reason. Without an approval type
        /// the justification is recorded and the helper closes with success. If recording fails,
        /// the window stays open with the error shown.
        /// </summary>
        public void NotifyUserJustification(CustomXamlViewModel model)
        {
            if (this._approvalTypeId == null)
            {
                if (this.SendUserJustification())
                {
                    this.IsSuccess = true;
                    this.MainWindow.Close();
                }
            }
            else
            {
                this.ProcessApprovalPostJustification(model);
            }
        }

        /// <summary>
        /// Needs _approvalTypeId to be set; there is no catch here, so exceptions from .Value or
        /// RequestOfflineApproval reach the caller. The UI leaves the generate step only when the
        /// returned request carries a PIN.
        /// </summary>
        public void GeneratePinCode()
        {
            var metadata = this.GetMetadata(true);

            var local = ElderenAgentControl.GetLocalControl();

            this._approvalRequest = local.RequestOfflineApproval(this._approvalTypeId.Value, metadata);
            this._approvalRequestId = this._approvalRequest.ApprovalRequestId;

            if (this._approvalRequest.Metadata.Contains(OfflineRequestChallengeV1PinXName))
            {
                this._viewModel.PinCodeText = (string)this._approvalRequest.Metadata[OfflineRequestChallengeV1PinXName].Value;
                this._viewModel.IsPendingGenerateOfflineApproval = false;
                this._viewModel.IsPendingOfflineApproval = true;
            }
            else
            {
                this.ReportError("Pin code missing after request", System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Needs _approvalRequest from GeneratePinCode or an earlier request; if it is null, the
        /// resulting exception is caught by the general catch. Approved marks the approval as
        /// offline so OnExit skips consuming it, then closes with success. Disapproved reports the
        /// message from the request. Any other status leaves the window as is.
        /// </summary>
        public void VerifyOfflineApproval(string authCode)
        {
            try
            {
                if (String.IsNullOrEmpty(authCode))
                {
                    throw new Exception("Auth code must be provided");
                }

                var local = ElderenAgentControl.GetLocalControl();

                this._approvalRequest = local.VerifyApprovalAuthCode(this._approvalRequest.ApprovalRequestId, authCode);

                if (this._approvalRequest.Status == ApprovalRequestStatusEnum.Approved)
                {
                    this._isOfflineGeneratedApproval = true;
                    this.CheckApproval();
                }
                else if (this._approvalRequest.Status == ApprovalRequestStatusEnum.Disapproved)
                {
                    if (this._approvalRequest.Metadata.Contains(OfflineRequestVerifyFailureMessageXName))
                    {
                        this.ReportError((string)this._approvalRequest.Metadata[OfflineRequestVerifyFailureMessageXName].Value, System.Diagnostics.EventLogEntryType.Error);
                    }
                    else
                    {
                        this.ReportError("Unknown error verifying approval.", System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
            catch (SecureHashChallengeValidationFailedExceptionException)
            {
                this.ReportError("Request expired", System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                this.ReportError("Verify failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds a justification record with hashes of the process, of its parent when known and
        /// of a secondary file named in the arguments, then hands it to the local ACS control. It
        /// returns true only when recording was attempted without an exception. Failures are
        /// reported and give false.
        /// </summary>
        private bool SendUserJustification()
        {
            try
            {
                var userJustification = new Elderen.Agent.ApplicationControl.Models.ACJustificationInternal();

                userJustification.FileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, this._viewModel.ProcessFilePath);

                if (!string.IsNullOrEmpty(this._viewModel.ParentProcessFilePath))
                {
                    userJustification.ParentFileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, this._viewModel.ParentProcessFilePath);
                }

                var commandline = "";

                // The full command line is assigned before stripping, so if stripping throws, the
                // value still includes the executable name and is used as is.
                try
                {
                    commandline = this._viewModel.CommandLine;

                    commandline = this.ProcessUtils.GetCommandLineWithoutExecutableName(commandline);
                }
                catch (Exception ex)
                {
                    Elderen.Diagnostics.Logger.Exception(ex, System.Diagnostics.TraceEventType.Verbose, "Failed to parse command line \"" + commandline + "\".");
                }

                if (!string.IsNullOrEmpty(commandline))
                {
                    userJustification.Arguments = commandline;

                    // The secondary file is looked up in the arguments while excluding the process
                    // path itself.
                    var secondaryFile = ProcUtils.GetSecondaryFilePathFromCommandline(commandline, new[] { this._viewModel.ProcessFilePath });

                    if (!string.IsNullOrEmpty(secondaryFile))
                    {
                        userJustification.SecondaryFileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, secondaryFile);
                    }
                }

                // Null while the background fetch from SetupAgentServices has not finished or has
                // failed; this call reports an error instead of waiting.
                if (this._localAcsControl != null)
                {
                    // Throws for a policyId that is not a Guid; the catch below turns that into a
                    // reported failure.
                    userJustification.PolicyId = new Guid(this._policyId);
                    userJustification.FilePath = this._viewModel.ProcessFilePath;
                    userJustification.UserSid = this._viewModel.UserSid.ToString();
                    userJustification.Justification = this._viewModel.ReasonText;
                    this._localAcsControl.RecordJustifcation(userJustification);
                    return true;
                }
                else
                {
                    this.ReportError("NotifyUserJustification failed, unable to record justification", System.Diagnostics.EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                this.ReportError("NotifyUserJustification failed: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }

            return false;
        }

        /// <summary>
        /// Looks up an existing request using metadata without parent hashes. Failures are logged
        /// as warnings and give null, so startup goes on as if there were no existing request.
        /// </summary>
        private ApprovalRequest GetExistingApproval(Guid approvalTypeId)
        {
            ApprovalRequest approvalRequest = null;

            try
            {
                var metadata = this.GetMetadata(false);

                approvalRequest = ElderenAgentControl.GetLocalControl().GetExistingApproval(this._approvalTypeId.Value, metadata);
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, System.Diagnostics.TraceEventType.Warning, "Failed to get existing approval.");
            }

            return approvalRequest;
        }

        /// <summary>
        /// Returns the new request or null; every failure is reported here and never thrown.
        /// </summary>
        private ApprovalRequest CreateApprovalRequest(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            try
            {
                return ElderenAgentControl.GetLocalControl().RequestApproval(approvalTypeId, metadata);
            }
            catch (ServerTooBusyException)
            {
                this.ReportError("Server is too busy. Please try again in a few minutes.", System.Diagnostics.EventLogEntryType.Error);

                //This error is a little more aggressive, give some time to clear it.
                PerformActionAfterDelay(TimeSpan.FromSeconds(10),
                    () => { this._viewModel.Error = string.Empty; });

                return null;
            }
            catch (EndpointNotFoundException ex)
            {
                // When the endpoint failure carries an HTTP response, the server and numeric
                // status are reported, so a 404 NotFound shows as "Error 404" because of the {1:D}
                // format. The general failure message below is still reported afterwards and
                // replaces the view model text until the timer clears it.
                var wex = ex.InnerException as WebException;
                if (wex != null)
                {
                    var res = wex.Response as HttpWebResponse;
                    if (res != null)
                    {
                        this.ReportError(string.Format("Unable to contact server {0} to request approval (Error {1:D}). Check your connection to the server and retry this operation.",
                                 res.Server, res.StatusCode),
                            System.Diagnostics.EventLogEntryType.Error);

                        //This error is a little more aggressive, give some time to clear it.
                        PerformActionAfterDelay(TimeSpan.FromSeconds(10),
                            () => { this._viewModel.Error = string.Empty; });
                    }
                }

                this.ReportError(string.Format("CreateApprovalRequest failed: {0}", this.GetExceptionMessage(ex)), System.Diagnostics.EventLogEntryType.Error);

                return null;
            }
            catch (Exception ex)
            {
                this.ReportError("CreateApprovalRequest failed: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return null;
            }
        }

        /// <summary>
        /// On success it stores both the request and its id, which RefreshApproval and OnExit need.
        /// It returns false after reporting when there is no approval type or no request was
        /// created.
        /// </summary>
        private bool InitiateApprovalRequest()
        {
            if (this._approvalTypeId == null)
            {
                this.ReportError("InitiateApprovalRequest failed: Do not have an approvalType", System.Diagnostics.EventLogEntryType.Error);
                return false;
            }

            try
            {
                var metadata = this.GetMetadata(true);

                this._approvalRequest = this.CreateApprovalRequest(this._approvalTypeId.Value, metadata);

                if (this._approvalRequest != null)
                {
                    this._approvalRequestId = this._approvalRequest.ApprovalRequestId;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                this.ReportError("InitiateApprovalRequest failed: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return false;
            }
        }

        /// <summary>
        /// Adds six version fields in the fvi namespace, with an empty string in place of each null
        /// value. An error stored in the result or thrown by the call is logged and not rethrown,
        /// so a failure can leave only some of the fields added.
        /// </summary>
        private void GetFileVersionInfo(string path, MetadataValueCollection metadata)
        {
            Exception exception = null;

            try
            {
                var versionInfo = FileVersionInfoUtil.GetFileVersionInformation(path);

                exception = versionInfo.Exception;

                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}OriginalFilename"), versionInfo.OriginalFilename ?? string.Empty);
                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}FileDescription"), versionInfo.FileDescription ?? string.Empty);
                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}FileVersion"), versionInfo.FileVersion ?? string.Empty);
                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}ProductName"), versionInfo.ProductName ?? string.Empty);
                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}ProductVersion"), versionInfo.ProductVersion ?? string.Empty);
                metadata.Add(XName.Get("{urn://metadata.elderen.com/fvi/}CompanyName"), versionInfo.CompanyName ?? string.Empty);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (exception != null)
            {
                Elderen.Diagnostics.Logger.Exception(exception, "Failed to get file version info for \"" + path + "\".");
            }
        }

        /// <summary>
        /// Reads the view model, so it can only run after CreateViewModel. It adds policy, reason
        /// and path, then the process hashes, the version info and the extra process info.
        /// includeParent controls whether parent hashes are added.
        /// </summary>
        private MetadataValueCollection GetMetadata(bool includeParent)
        {
            var metadata = new MetadataValueCollection
            {
                { XName.Get("{urn://metadata.elderen.com/}PolicyId"), this._policyId },
                { XName.Get("{urn://metadata.elderen.com/}UserReason"), this._viewModel.ReasonText },
                { XName.Get("{urn://metadata.elderen.com/}FilePath"), this._viewModel.ProcessFilePath },
            };

            this.AddHashesToMetadata(metadata, this._viewModel.ProcessFilePath);
            this.GetFileVersionInfo(this._viewModel.ProcessFilePath, metadata);
            this.AddAdditionalProcessInfo(metadata, includeParent);

            return metadata;
        }

        /// <summary>
        /// Adds one entry per hash, plus a legacy key when a SHA1 hash is present. With prepend
        /// "Parent" and legacySha1Name "ParentSha1", it adds ParentSha1 and ParentHash.&lt;key&gt;
        /// for each hash. The doubled braces in the format string produce the literal namespace
        /// braces.
        /// </summary>
        private void AddHashesToMetadata(MetadataValueCollection metadata, string filepath, string legacySha1Name = "sha1", string prepend = "")
        {
            var hashes = Elderen.ApplicationControl.RalleMex.Process.FileUtils.ComputeAllHashesForFilePath(_hashFactory, filepath);

            if (hashes.ContainsKey(HashAlgorithms.SHA1Id))
            {
                metadata.Add(XName.Get("{urn://metadata.elderen.com/}" + legacySha1Name), hashes[HashAlgorithms.SHA1Id]);
            }

            foreach (var hash in hashes)
            {
                metadata.Add(XName.Get(string.Format("{{urn://metadata.elderen.com/}}{0}Hash.{1}", prepend, hash.Key)), hash.Value);
            }
        }

        /// <summary>
        /// Parent hashes are added only when includeParent is true and the parent path is
        /// non-empty. The arguments, and any secondary file named in them, are added next, followed
        /// by the offline fallback flag.
        /// </summary>
        private void AddAdditionalProcessInfo(MetadataValueCollection metadata, bool includeParent = false)
        {
            if (includeParent)
            {
                var parentFilepath = this._viewModel.ParentProcessFilePath;

                if (!string.IsNullOrEmpty(parentFilepath))
                {
                    this.AddHashesToMetadata(metadata, parentFilepath, "ParentSha1", "Parent");
                }
            }

            var commandline = this._viewModel.CommandLine;

            try
            {
                // If stripping the executable name throws, the raw command line stays in
                // commandline and is added as the Commandline entry.
                commandline = this._viewModel.CommandLine;

                commandline = this.ProcessUtils.GetCommandLineWithoutExecutableName(commandline);
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, System.Diagnostics.TraceEventType.Verbose, "Failed to parse command line \"" + commandline + "\".");
            }

            if (!string.IsNullOrEmpty(commandline))
            {
                metadata.Add(XName.Get("{urn://metadata.elderen.com/}Commandline"), commandline);

                var secondaryFile = ProcUtils.GetSecondaryFilePathFromCommandline(commandline, new[] { this._viewModel.ProcessFilePath });

                if (!string.IsNullOrEmpty(secondaryFile))
                {
                    this.AddHashesToMetadata(metadata, secondaryFile, "SecondarySha1", "Secondary");
                }
            }

            if (this._offlineFallbackAllowed || this._offlineAlwaysAllowed)
            {
                metadata.Add(OfflineRequestFallbackEnabledXName, true);
            }
        }

        /// <summary>
        /// Only the Approved and Disapproved statuses close the helper; any other status leaves the
        /// window open for later refreshes.
        /// </summary>
        private void CheckApproval()
        {
            if (this._approvalRequest.Status == ApprovalRequestStatusEnum.Approved)
            {
                this.CloseTheHelperAppWithSuccessStatus();
            }
            else if (this._approvalRequest.Status == ApprovalRequestStatusEnum.Disapproved)
            {
                this.CloseTheHelperAppWithFailedStatus();
            }
        }

        /// <summary>
        /// OnExit reads the IsSuccess set here, so it must be set before the window is closed.
        /// </summary>
        internal void CloseTheHelperAppWithSuccessStatus()
        {
            this.IsSuccess = true;
            this.MainWindow.Close();
        }

        internal void CloseTheHelperAppWithFailedStatus()
        {
            this.IsSuccess = false;
            this.MainWindow.Close();
        }

        /// <summary>
        /// Returns an empty string when there is no request or the key is missing. The value is
        /// cast to string, so a value of another type throws.
        /// </summary>
        public string GetApprovalMetadataValue(string XName)
        {
            if (this._approvalRequest != null && this._approvalRequest.Metadata.Contains(XName))
            {
                return (string)this._approvalRequest.Metadata[XName].Value;
            }

            return "";
        }

        /// <summary>
        /// Null until a request has been found, created or verified.
        /// </summary>
        public ApprovalRequestStatusEnum? GetApprovalStatus()
        {
            if (this._approvalRequest != null)
            {
                return this._approvalRequest.Status;
            }

            return null;
        }

        /// <summary>
        /// Interactive refreshes only update the stored request; non-interactive ones also call
        /// CheckApproval, which may close the helper. A null result leaves the state unchanged.
        /// Errors are reported and never thrown, so callers can keep polling.
        /// </summary>
        public void RefreshApproval(bool interactive = false)
        {
            if (this._approvalRequestId == null)
            {
                this.ReportError("Do not have a pending ApprovalRequest", System.Diagnostics.EventLogEntryType.Error);
                return;
            }

            try
            {
                var approvalRequest = ElderenAgentControl.GetLocalControl().GetApprovalRequests(new[] { this._approvalRequestId.Value })?.FirstOrDefault();

                if (approvalRequest != null)
                {
                    this._approvalRequest = approvalRequest;

                    if (!interactive)
                    {
                        this.CheckApproval();
                    }
                }
            }
            catch (ServerTooBusyException)
            {
                this.ReportError("Server is too busy. Will reattempt to contact server shortly...", System.Diagnostics.EventLogEntryType.Error);
            }
            catch (EndpointNotFoundException ex)
            {
                var wex = ex.InnerException as WebException;
                if (wex != null)
                {
                    var res = wex.Response as HttpWebResponse;
                    if (res != null)
                    {
                        this.ReportError(string.Format("Unable to contact server {0} for approval status. (Error {1:D})",
                                 res.Server, res.StatusCode),
                            System.Diagnostics.EventLogEntryType.Error);
                        return;
                    }
                }

                this.ReportError(string.Format("RefreshApproval failed: {0}", this.GetExceptionMessage(ex)), System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                this.ReportError("RefreshApproval failed: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Any unhandled dispatcher exception ends the app with ErrorExitCode. Reporting is wrapped
        /// so that a failure there cannot stop the shutdown.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                this.ReportError(string.Format("Application Error: \r\n{0}", e.Exception.ToString()), System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception) { }

            this.Shutdown(ErrorExitCode);
        }

        #region Protected Methods

        /// <summary>
        /// Matches arguments that start with "/" or "-" plus the name, ignoring case, and returns
        /// the text right of the colon for the first match. "/policyId:abc" yields "abc". Matching
        /// arguments without a colon are skipped. Because matching is by prefix, "-actionIdX:1"
        /// also matches actionId.
        /// </summary>
        protected string GetArgumentValue(string argumentName)
        {
            var argument = argumentName.TrimStart(new[] { '/', '-' }).ToLower();

            foreach (var arg in this.Arguments)
            {
                if ((arg.ToLower().StartsWith("/" + argument) || arg.ToLower().StartsWith("-" + argument)))
                {
                    // Recognises that "-argument"  may be in URL
                    if (arg.IndexOf(':') >= 0)
                    {
                        return arg.RightOf(':');
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Uses Dispatcher.Invoke so that background callers update the view model error on the UI
        /// thread. The error is shown in the view model when one exists and always goes to the
        /// event log.
        /// </summary>
        protected void ReportError(string message, System.Diagnostics.EventLogEntryType messageType = System.Diagnostics.EventLogEntryType.Error)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate
                {
                    if (this._viewModel != null)
                    {
                        this._viewModel.Error = message;
                    }

                    InternalReportError(message, messageType);
                }));
        }

        internal static void InternalReportError(string message, System.Diagnostics.EventLogEntryType messageType = System.Diagnostics.EventLogEntryType.Error)
        {
            // If the "Elderen" log does not exist, the message is dropped. Write failures are
            // swallowed so error reporting never throws.
            if (System.Diagnostics.EventLog.Exists("Elderen"))
            {
                using System.Diagnostics.EventLog log = new System.Diagnostics.EventLog("Elderen");
                log.Source = "Elderen Agent";

                try
                {
                    log.WriteEntry("DisplayXamlAction: " + message, messageType);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Prefers a non-empty inner exception message over the outer one; null input gives null.
        /// </summary>
        protected string GetExceptionMessage(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            if (ex.InnerException != null
                && !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                return ex.InnerException.Message;
            }

            return ex.Message;
        }

        /// <summary>
        /// Runs the action once: the timer stops itself on its first tick before running it. The
        /// completion handler receives the timer as sender. The returned timer lets the caller stop
        /// it before it fires.
        /// </summary>
        public static System.Windows.Threading.DispatcherTimer PerformActionAfterDelay(TimeSpan delay, Action action, System.EventHandler completionEventHandler = null)
        {
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = delay;
            timer.Tick += (t, args) =>
            {
                (t as System.Windows.Threading.DispatcherTimer).Stop();
                action();
                if (completionEventHandler != null)
                {
                    completionEventHandler(t, EventArgs.Empty);
                }
            };

            timer.Start();

            return timer;
        }

        #endregion
    }
}
