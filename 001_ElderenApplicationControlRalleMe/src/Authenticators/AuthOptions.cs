/*
 * Holds the prompt text shown when a user must authenticate, with a built-in default, and builds
 * instances from view data; the generic From creates any subclass and copies only the message, so
 * subclasses can reuse it and then fill their own fields.
 */
namespace Elderen.ApplicationControl.RalleMex.Authenticators
{
    internal class AuthOptions
    {
        #region Props

        public virtual string Message { get; set; } 
              = "Privilege Manager - Your administrator asks you to authenticate before running this application.";

        #endregion Props

        public override string ToString()
        {
            return "AuthOptions \n Message:" + Message;
        }

        /// <summary>
        /// Returns an a new instance of this class based on values of a View Data.
        /// </summary>
        public static AuthOptions From(AuthenticatorOptionDataOnView viewData)
        {
            return From<AuthOptions>(viewData);
        }

        protected static T From<T>(AuthenticatorOptionDataOnView viewData)
          where T : AuthOptions, new()
        {
            var obj = new T();
            // Only a null Message in the view data keeps the default text set by the property
            // initializer.
            obj.Message = viewData.Message ?? obj.Message;
            return obj;
        }
    }
}
