using System.Reflection;
using Microsoft.Win32;

namespace Elderen.ApplicationControl.RalleMex.Utils
{
    /// <summary>
    /// Registers a private URI scheme for the current user, so that the browser hands a
    /// "scheme://..." redirect to this executable as "/oauth2redirect:&lt;url&gt;".
    /// </summary>
    internal class PrivateUriHelper
    {
        private readonly string _scheme;

        public PrivateUriHelper(string scheme)
        {
            _scheme = scheme;
        }

        /// <summary>
        /// True writes the registration (again, so a moved executable is picked up); false removes
        /// it.
        /// </summary>
        public void Configure(bool register)
        {
            string keyPath = @"Software\Classes\" + _scheme;
            if (!register)
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(keyPath);
            key.SetValue(string.Empty, "URL:" + _scheme);
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{Assembly.GetEntryAssembly().Location}\" \"/oauth2redirect:%1\"");
        }
    }
}
