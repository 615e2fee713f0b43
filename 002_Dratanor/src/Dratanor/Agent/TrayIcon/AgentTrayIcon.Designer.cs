using System.ComponentModel;
using System.Windows.Forms;

namespace Dratanor.Agent.TrayIcon
{
    partial class AgentTrayIcon
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private ContextMenuStrip MainAgentMenuStrip;

        private NotifyIcon MainAgentTrayIcon;

        private ToolStripMenuItem StartJitMenuItem;

        private ToolStripMenuItem UtilityMenuItem;

        private ToolStripMenuItem ExitMenuItem;


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon does not join the container it is given; left to its finalizer,
                // it crashes the exit once the X connection is closed.
                MainAgentTrayIcon.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AgentTrayIcon));
            this.MainAgentMenuStrip = new ContextMenuStrip(this.components);
            this.StartJitMenuItem = new ToolStripMenuItem();
            this.UtilityMenuItem = new ToolStripMenuItem();
            this.ExitMenuItem = new ToolStripMenuItem();
            this.MainAgentTrayIcon = new NotifyIcon(this.components);
            ToolStripSeparator separator = new ToolStripSeparator();
            this.MainAgentMenuStrip.SuspendLayout();

            // 
            // Separator between menu options and exit button
            //
            separator.Name = "separator";
            separator.Size = new System.Drawing.Size(197, 6);

            // 
            // MainAgentMenuStrip
            // 
            this.MainAgentMenuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.MainAgentMenuStrip.Items.AddRange(new ToolStripItem[] {
                this.StartJitMenuItem,
                this.UtilityMenuItem,
                separator,
                this.ExitMenuItem});
            this.MainAgentMenuStrip.Name = "contextMenuStrip1";
            this.MainAgentMenuStrip.Size = new System.Drawing.Size(201, 76);

            // 
            // startJitMenuItem
            // 
            this.StartJitMenuItem.Name = "StartJitMenuItem";
            this.StartJitMenuItem.Size = new System.Drawing.Size(200, 22);
            this.StartJitMenuItem.Text = "Start &JIT Elevated Access";

            //
            // Utility
            //
            this.UtilityMenuItem.Name = "UtilityMenuItem";
            this.UtilityMenuItem.Size = new System.Drawing.Size(200, 22);
            this.UtilityMenuItem.Text = "&Utility";

            // 
            // exitMenuItem
            // 
            this.ExitMenuItem.Name = "ExitMenuItem";
            this.ExitMenuItem.Size = new System.Drawing.Size(200, 22);
            this.ExitMenuItem.Text = "&Exit";

            // 
            // MainAgentTrayIcon
            // 
            this.MainAgentTrayIcon.BalloonTipTitle = "Dratanor Agent";
            this.MainAgentTrayIcon.ContextMenuStrip = this.MainAgentMenuStrip;
            this.MainAgentTrayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("MainAgentTrayIcon.Icon")));
            this.MainAgentTrayIcon.Text = "Dratanor Agent";
            this.MainAgentTrayIcon.Visible = true;

            this.MainAgentMenuStrip.ResumeLayout(false);

        }

        #endregion
    }
}
