using System;
using System.Diagnostics;

namespace Elderen.ApplicationControl.RalleMex.Utils
{
    /// <summary>
    /// Opens sign-in pages outside the helper, through the shell.
    /// </summary>
    internal static class SystemBrowserLauncher
    {
        public static void LaunchDefaultBrowser(string url)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static void LaunchBrowser(Uri uri) => LaunchDefaultBrowser(uri.AbsoluteUri);

        /// <summary>
        /// The microsoft-edge: scheme opens the page in Edge whatever the default browser is.
        /// </summary>
        public static void LaunchEdge(Uri uri) => LaunchDefaultBrowser("microsoft-edge:" + uri.AbsoluteUri);
    }
}
