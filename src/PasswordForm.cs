/*
 * Collects a user name and password, sends them to BackendCommunication.login and, on success,
 * hands the returned token to the application context before closing. Any close without a
 * successful login is reported to the context as a canceled login. That includes the cancel
 * button, Escape (the form's CancelButton) and the title bar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeNo
{
    /// <summary>
    /// Login dialog, shown while no usable token is stored; printed files wait until it logs in.
    /// </summary>
    public class PasswordForm : Form
    {
        private MyApplicationContext appContext;
        // Closing after a successful login must not cancel the login.
        private bool loggedIn = false;

        private TextBox usernameTextBox;
        private TextBox passwordTextBox;
        private Label messageLabel;

        public PasswordForm(MyApplicationContext appContext, String username)
        {
            this.appContext = appContext;
            InitializeComponent();
            usernameTextBox.Text = username;
        }

        private void InitializeComponent()
        {
            Label usernameLabel = new Label();
            usernameLabel.Text = "Benutzername";
            usernameLabel.Location = new Point(12, 15);
            usernameLabel.Size = new Size(100, 20);

            usernameTextBox = new TextBox();
            usernameTextBox.Location = new Point(120, 12);
            usernameTextBox.Size = new Size(180, 20);

            Label passwordLabel = new Label();
            passwordLabel.Text = "Passwort";
            passwordLabel.Location = new Point(12, 45);
            passwordLabel.Size = new Size(100, 20);

            passwordTextBox = new TextBox();
            passwordTextBox.UseSystemPasswordChar = true;
            passwordTextBox.Location = new Point(120, 42);
            passwordTextBox.Size = new Size(180, 20);

            messageLabel = new Label();
            messageLabel.ForeColor = Color.Red;
            messageLabel.Location = new Point(12, 75);
            messageLabel.Size = new Size(288, 20);

            Button loginButton = new Button();
            loginButton.Text = "Anmelden";
            loginButton.Location = new Point(120, 100);
            loginButton.Size = new Size(85, 25);
            loginButton.Click += new EventHandler(LoginButton_Click);

            Button cancelButton = new Button();
            cancelButton.Text = "Abbrechen";
            cancelButton.Location = new Point(215, 100);
            cancelButton.Size = new Size(85, 25);
            cancelButton.Click += new EventHandler(CancelButton_Click);

            this.Text = Program.GetResourceManager().GetString("LONG_NAME");
            this.ClientSize = new Size(312, 137);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AcceptButton = loginButton;
            this.CancelButton = cancelButton;
            this.Controls.AddRange(new Control[] { usernameLabel, usernameTextBox, passwordLabel, passwordTextBox, messageLabel, loginButton, cancelButton });
        }

        private void LoginButton_Click(object sender, EventArgs e)
        {
            String token;
            // Any exception from the login, whatever its cause, leaves loggedIn false and the
            // context untouched.
            try
            {
                token = BackendCommunication.login(usernameTextBox.Text, passwordTextBox.Text);
            }
            catch (Exception)
            {
                // wrong password or no server: the dialog stays open
                messageLabel.Text = "Anmeldung fehlgeschlagen";
                return;
            }
            // Must be set before Close, because Close runs OnFormClosed, which reads this flag to
            // decide between a login and a cancel.
            loggedIn = true;
            appContext.setCredentials(token);
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (!loggedIn)
            {
                appContext.loginCanceled();
            }
        }
    }
}
