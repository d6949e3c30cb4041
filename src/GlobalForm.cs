/*
 * Form that gives background threads a UI-thread target for Invoke and that hosts the recheck
 * timer. It lets Windows end the session, and it exits the application once the session ends.
 * triggerRecheck starts a 1.5 s timer whose ticks ask the application context to poll pending
 * uploads. The timer keeps running only while that poll reports active jobs.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace VelbeNo
{
    public class GlobalForm : Form
    {
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;


        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message m)
        {

            switch (m.Msg)
            {

                // Intercepts WM_QUERYENDSESSION
                case WM_QUERYENDSESSION:
                    // Sets the return value to a non-zero value,
                    // which allows the session to end.
                    m.Result = new IntPtr(1);
                    break;

                // Intercepts WM_ENDSESSION
                case WM_ENDSESSION:

                    // Sets the return value to a non-zero value.
                    m.Result = new IntPtr(1);

                    // Exits the application prior to session termination.
                    Application.Exit();
                    break;

                // Performs default processing.
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        public Timer RecheckTimer;


        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.RecheckTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // RecheckTimer
            // 
            this.RecheckTimer.Interval = 1500;
            this.RecheckTimer.Tick += new System.EventHandler(this.RecheckTimer_Tick);
            // 
            // GlobalForm
            // 
            this.ClientSize = new System.Drawing.Size(278, 244);
            this.Name = "GlobalForm";
            this.ResumeLayout(false);

        }

        public void triggerRecheck()
        {
            // The timer and its container are built on first use, so the first trigger creates
            // them.
            if (RecheckTimer == null)
            {
                this.InitializeComponent();
            }
            RecheckTimer.Enabled = true;
        }

        private void RecheckTimer_Tick(object sender, EventArgs e)
        {
            // Disabling first and then assigning the poll result restarts the 1500 ms interval
            // while work remains, and stops polling once no file awaits a result.
            RecheckTimer.Enabled = false;
            RecheckTimer.Enabled = Program.appContext.recheckFiles();

        }
    }
}
