/*
 * Runs the tray-icon application. It keeps the login token in the current user's registry, takes
 * file paths that arrive over an IPC remoting channel, and uploads them through
 * BackendCommunication. A new file is uploaded at once while the token looks valid; otherwise it
 * waits in enqueuedFiles behind a single password form, and setCredentials sends the waiting files
 * once a token arrives. Every file also sits in allFiles until it finishes; recheckFiles polls
 * that list for asynchronous results, and the Status menu lists it. A left click shows that status
 * after a delay, unless a double click opens the web frontend instead.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Windows.Forms;

namespace VelbeNo
{
    public class MyApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;
        private ContextMenuStrip notifyIconContextMenu;

        /// <summary>
        /// Loaded from the registry at startup; null means not logged in, and loginCanceled,
        /// ClearCredentials and setCredentials change it.
        /// </summary>
        private String jwt_token = null;
        String reg_base_key = null;

        // Shown when we don't know wether we are authenticated
        private PasswordForm passwordForm = null;

        /// <summary>
        /// Holds files that arrived while no usable token was known; setCredentials drains them in
        /// arrival order.
        /// </summary>
        private Queue<QueuedFile> enqueuedFiles;

        // List of current activities (not fulfilled in unknwon state)
        private List<QueuedFile> allFiles;

        IpcChannel channel;

        /// <summary>
        /// Delays the single-click status balloon so that a double click can cancel it; it is
        /// created on the first left click.
        /// </summary>
        Timer single_click_timer = null;

        public MyApplicationContext(String reg_base_key)
        {
            this.reg_base_key = reg_base_key;
            // CreateSubKey opens the key or creates it, so a first run finds no Token value and
            // starts logged out.
            RegistryKey main_conf = Registry.CurrentUser.CreateSubKey(reg_base_key + @"\Client");
            jwt_token = (String)main_conf.GetValue("Token", null);
            main_conf.Close();

            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
            enqueuedFiles = new Queue<QueuedFile>();
            allFiles = new List<QueuedFile>();

            InitializeComponent();
            notifyIcon.Visible = true;

            //SET UP REMOTING

            EnqueueFile.appContext = this;

            // EnqueueFile.appContext is set before the service is registered, so the first remote
            // call already reaches this context.
            channel = new IpcChannel(Program.remoting_channel_name);
            ChannelServices.RegisterChannel(channel);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(EnqueueFile), "EnqueueFile", WellKnownObjectMode.Singleton);
        }

        /// <summary>
        /// Queued files stay in enqueuedFiles; dropping the form reference lets the next loadFile
        /// open a new password form.
        /// </summary>
        public void loginCanceled()
        {
            jwt_token = null;
            passwordForm = null;
        }

        /// <summary>
        /// Removes the stored value only if it exists, because DeleteValue throws for a missing
        /// value.
        /// </summary>
        public void ClearCredentials()
        {
            jwt_token = null;
            RegistryKey main_conf = Registry.CurrentUser.CreateSubKey(reg_base_key + @"\Client");
            if (main_conf.GetValue("Token", null) != null)
            {
                main_conf.DeleteValue("Token");
            }
            main_conf.Close();
        }

        /// <summary>
        /// Turns base64url into standard base64 and restores the padding. For example, a
        /// 6-character input has length % 4 == 2 and gets "==", while a 5-character input
        /// (remainder 1) can never be valid and throws.
        /// </summary>
        private static byte[] Base64UrlDecode(string arg)
        {
            string s = arg;
            s = s.Replace('-', '+'); // 62nd char of encoding
            s = s.Replace('_', '/'); // 63rd char of encoding
            switch (s.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 2: s += "=="; break; // Two pad chars
                case 3: s += "="; break; // One pad char
                default:
                    throw new System.Exception(
              "Illegal base64url string!");
            }
            return Convert.FromBase64String(s); // Standard base64 decoder
        }


        public class TokenPayloadObject
        {
            public String Username { get; set; }
            public String Permissions { get; set; }
            public int Exp { get; set; } //seconds since epoch

            private static readonly DateTime _unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, 0, DateTimeKind.Utc);
            public bool expiringSoonOrExpired()
            {
                double now = Math.Round((DateTime.UtcNow - _unixEpoch).TotalSeconds);
                // Counts the token as expiring ten minutes early. For example, Exp 1000000 gives a
                // cutoff of 999400, so at 999500 seconds this returns true.
                return Exp - 10 * 60 < now;

            }
        }

        TokenPayloadObject GetTokenPayload()
        {
            if (jwt_token == null) { return null; }

            // The payload is the second dot-separated segment of the JWT, decoded only to read
            // Username, Permissions and Exp; a token without a '.' makes this indexing throw.
            String payload = jwt_token.Split('.')[1];
            byte[] payload_bytes = Base64UrlDecode(payload);
            String payload_json = Encoding.UTF8.GetString(payload_bytes);
            TokenPayloadObject tokenPayload = JsonConvert.DeserializeObject<TokenPayloadObject>(payload_json);

            // A payload whose Permissions text lacks "GUI" is treated like having no token:
            // TokenExpiringOrExpired then reports expiry and LoggedInUserName returns null.
            if (tokenPayload.Permissions == null) { return null; }
            if (!tokenPayload.Permissions.Contains("GUI")) { return null; }

            return tokenPayload;
        }

        String LoggedInUserName()
        {
            TokenPayloadObject t = GetTokenPayload();
            if (t == null) { return null; }
            return t.Username;
        }



        bool TokenExpiringOrExpired()
        {
            if (jwt_token == null) return true;
            TokenPayloadObject tokenPayload = GetTokenPayload();
            if (tokenPayload == null)
            {
                return true; // Can do the right thing here 
                             // (it doesn't have to be valid for GUI, as long as we _think_ it is and server lets us in it is fine)
            }
            return tokenPayload.expiringSoonOrExpired();
        }


        /// <summary>
        /// Stores the token first and clears the form reference, so a later expiry opens a fresh
        /// form; then it uploads every waiting file in arrival order.
        /// </summary>
        public void setCredentials(String jwt_token)
        {
            this.jwt_token = jwt_token;
            RegistryKey main_conf = Registry.CurrentUser.CreateSubKey(reg_base_key + @"\Client");
            main_conf.SetValue("Token", jwt_token, RegistryValueKind.String);
            main_conf.Close();

            passwordForm = null;

            while (enqueuedFiles.Count != 0)
            {
                QueuedFile qf = enqueuedFiles.Dequeue();
                handleFile(qf);
            }

        }

        public void loadFile(String filepath)
        {
            QueuedFile qf = new QueuedFile(filepath, QueuedFile.State.Queued);
            allFiles.Add(qf);
            if (TokenExpiringOrExpired())
            {
                // Only one password form exists at a time; files that arrive during login just
                // join the queue behind it.
                if (passwordForm == null)
                {
                    // Show runs on the UI thread either way; the InvokeRequired check covers
                    // callers that are not already on it.
                    passwordForm = new PasswordForm(this, LoggedInUserName());

                    // test wether we are in the UI thread or not; 
                    // https://stackoverflow.com/a/7367033
                    if (Program.globalForm.InvokeRequired)
                    {
                        Program.globalForm.Invoke(new MethodInvoker(delegate {
                            passwordForm.Show();
                        }));
                    }
                    else
                    {
                        passwordForm.Show();
                    }
                }
                enqueuedFiles.Enqueue(qf);
            }
            else
            {
                handleFile(qf);
            }


        }
        private void handleFile(QueuedFile qf)
        {
            BackendCommunication.uploadFileAndCleanup(jwt_token, qf);
        }

        /// <summary>
        /// Re-checks all unfinished files.
        /// </summary>
        /// <returns>
        /// If any file was rechecked 
        /// (ie. if no file is currently uploaded this returns false)
        /// </returns>
        public bool recheckFiles()
        {

            bool activeJob = false;
            foreach (QueuedFile qf in allFiles)
            {
                // Polls only files that have a stored polling URL and are neither Failed nor
                // Finished; the URL is set by an ASYNC upload reply.
                if (qf.Url != null && qf.CurrentState != QueuedFile.State.Failed && qf.CurrentState != QueuedFile.State.Finished)
                {
                    activeJob = true;
                    BackendCommunication.recheckFileAndCleanup(jwt_token, qf);
                }
            }
            return activeJob;
        }

        /// <summary>
        /// Called from handle_upload_result on the UI thread; after this the file no longer appears
        /// under Status and is not polled again.
        /// </summary>
        public void fileDone(QueuedFile qf)
        {
            allFiles.Remove(qf);
        }

        /// <summary>
        /// Builds the tray icon and its menu; a single click is routed to notifyIcon_Click and a
        /// double click to OpenWindow.
        /// </summary>
        private void InitializeComponent()
        {
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = Program.GetResourceManager().GetString("SHORT_NAME");

            notifyIcon.Icon = (Icon) Program.GetResourceManager().GetObject("TRAYICON");

            notifyIconContextMenu = new ContextMenuStrip();
            notifyIconContextMenu.SuspendLayout();

            notifyIconContextMenu.Items.Add(new ToolStripMenuItem("Hilfe", null, HelpMenuItem_Click));
            notifyIconContextMenu.Items.Add(new ToolStripMenuItem("Startseite öffnen ...", null, OpenWindow));
            notifyIconContextMenu.Items.Add(new ToolStripMenuItem("Status", null, showState));
            notifyIconContextMenu.Items.Add(new ToolStripMenuItem("Abmelden", null, LogOffItem_Click));
            notifyIconContextMenu.Items.Add(new ToolStripMenuItem("Beenden", null, CloseMenuItem_Click));

            notifyIconContextMenu.Name = "TrayIconContextMenu";
            notifyIconContextMenu.Size = new Size(153, 70);
            notifyIconContextMenu.ResumeLayout(false);

            notifyIcon.ContextMenuStrip = notifyIconContextMenu;
            notifyIcon.Click += new EventHandler(notifyIcon_Click);
            notifyIcon.DoubleClick += new EventHandler(OpenWindow);
        }

        public void showInfoBubble(String txt)
        {
            notifyIcon.ShowBalloonTip(100, Program.GetResourceManager().GetString("SHORT_NAME"), txt, ToolTipIcon.None);
        }


        /// <summary>
        /// Stopping the pending single-click timer keeps a double click from also showing the
        /// status balloon.
        /// </summary>
        private void OpenWindow(object sender, EventArgs e)
        {
            if (single_click_timer != null)
            {
                single_click_timer.Stop();
            }

            System.Diagnostics.Process.Start(Program.GetResourceManager().GetString("WEB_FRONTEND_URL"));
        }





        /// <summary>
        /// Also serves as the Tick handler of the single-click timer, so it stops that timer to
        /// show the balloon only once. Each file adds one "name: state" line, and an empty list
        /// shows a fixed message instead.
        /// </summary>
        private void showState(object sender, EventArgs e)
        {
            if (single_click_timer != null)
            {
                single_click_timer.Stop();
            }

            String txt = "";
            foreach (QueuedFile qf in allFiles)
            {
                if (txt.Length != 0) txt += "\n";
                txt += qf.Name + ": " + qf.CurrentStateText;
            }

            if (txt.Length == 0)
            {
                txt = "Keine kürzlichen Aktivitäten";
            }

            notifyIcon.ShowBalloonTip(200, Program.GetResourceManager().GetString("SHORT_NAME"), txt, ToolTipIcon.None);
        }


        /// <summary>
        /// A left click starts a timer of 1.2 times the system double-click time, for example 600
        /// ms when that time is 500 ms; a double click within that window calls OpenWindow, which
        /// stops the timer. Clicks with other buttons are ignored here, which leaves the right
        /// button to the context menu.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            MouseEventArgs mouseEvent = (MouseEventArgs)e;
            if (mouseEvent.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (single_click_timer == null)
                {
                    single_click_timer = new System.Windows.Forms.Timer();

                    single_click_timer.Interval = (int)(System.Windows.Forms.SystemInformation.DoubleClickTime * 1.2f);
                    single_click_timer.Tick += new System.EventHandler(showState);
                }
                single_click_timer.Start();
            }
        }


        /// <summary>
        /// Asks for confirmation, with No as the default button, before exiting; Application.Exit
        /// then raises the event handled by OnApplicationExit.
        /// </summary>
        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(String.Format("{0} wirklich beenden?", Program.GetResourceManager().GetString("LONG_NAME")), "Sind Sie sicher?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Application.Exit();
            }
        }
        /// <summary>
        /// Only forgets the token; queued and running files are left as they are, and the next
        /// incoming file opens the password form.
        /// </summary>
        private void LogOffItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(String.Format("Von {0} wirklich abmelden?", Program.GetResourceManager().GetString("SHORT_NAME")), "Sind Sie sicher?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                ClearCredentials();
            }
        }

        private void HelpMenuItem_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(Program.GetResourceManager().GetString("HELP_URL"));
        }



        /// <summary>
        /// Hiding the icon on exit removes it from the notification area at once.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            this.notifyIcon.Visible = false;
        }
    }
}
