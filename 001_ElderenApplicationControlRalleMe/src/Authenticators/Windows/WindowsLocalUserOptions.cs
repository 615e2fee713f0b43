using Elderen.ApplicationControl.RalleMex.Utils;
using System;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.Windows
{
    /// <summary>
    /// The caption defaults to the product name. The message comes from the base Message and must
    /// be non-empty and at most 32767 characters, or showing the dialog throws.
    /// </summary>
    internal class WindowsLocalUserOptions : AuthOptions
    {
        /// <summary>
        /// Title when display local user credential input dialog
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public virtual string CredentialUICaption { get; set; } = AssemblyInfo.CurrentExecutingInstance.Product;

        /// <summary>
        /// Message when display local user credential
        /// </summary>
        public virtual string CredentialUIMessage => base.Message;

        /// <summary>
        /// Lets the user re-type username and password on the windows native login dialog after a wrong input.
        /// </summary>
        public virtual int MaximumAuthenticationAttempts { get; set; } = 3;

        /// <summary>
        /// Wait time between two authentication attempts.
        /// </summary>
        public virtual TimeSpan WaitTimeBetweenAuthenticationAttempts { get; set; } = TimeSpan.FromSeconds(3);

        public override string ToString() => $"{nameof(WindowsLocalUserOptions)}  \n CredentialUICaption:{this.CredentialUICaption} \n CredentialUIMessage:{this.CredentialUIMessage} \n MaximumAuthenticationAttempts:{this.MaximumAuthenticationAttempts} \n WaitTimeBetweenAuthenticationAttempts:{this.WaitTimeBetweenAuthenticationAttempts}";

        /// <summary>
        /// Only values supplied by viewData replace the defaults, and a null keeps them (3
        /// attempts, 3 seconds). An empty WindowTitle is not null, so it replaces the caption and
        /// later makes the dialog throw.
        /// </summary>
        public static new WindowsLocalUserOptions From(AuthenticatorOptionDataOnView viewData)
        {
            var toReturn = AuthOptions.From<WindowsLocalUserOptions>(viewData);
            toReturn.CredentialUICaption = viewData.WindowTitle ?? toReturn.CredentialUICaption;
            toReturn.MaximumAuthenticationAttempts = viewData.MaximumAuthenticationAttempts ?? toReturn.MaximumAuthenticationAttempts;
            toReturn.WaitTimeBetweenAuthenticationAttempts = viewData.WaitTimeBetweenAuthenticationAttempts ?? toReturn.WaitTimeBetweenAuthenticationAttempts;

            return toReturn;
        }
    }
}
