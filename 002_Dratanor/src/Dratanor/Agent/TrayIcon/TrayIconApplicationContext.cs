using System.ComponentModel;
using System.Windows.Forms;

namespace Dratanor.Agent.TrayIcon
{
    /// <summary>
    /// A <see cref="ApplicationContext"/> that is used for managing a 'MainWindow' e.g. a Tray-Icon.
    /// </summary>
    internal class TrayIconApplicationContext : ApplicationContext
    {
        private readonly IComponent _trayIconComponent;

        /// <summary>
        /// With no MainForm, the loop ends only through Application.Exit or ExitThread.
        /// </summary>
        public TrayIconApplicationContext(IComponent trayIconComponent)
        {            
            //keep the tray icon component so it is disposed together with this app context.
            _trayIconComponent = trayIconComponent;
        }

        /// <summary>
        /// Disposing the tray component disposes its NotifyIcon, which takes the icon out of the
        /// notification area.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _trayIconComponent.Dispose();
            base.Dispose(disposing);
        }
    }
}
