/*
 * Runs the program's jobs that need no backend: printer settings in the registry, the tray menu,
 * the login dialog for missing, expiring or GUI-less tokens, hand-off from later launches, Status,
 * log off, quit and session end. Parallel test runs are disabled for the assembly. All tests share
 * the current user's VelbeNo registry key and stored token, and some start several AppHosts that
 * must find each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeNo.Tests
{
    /// <summary>The jobs that need no backend, each through the program as its start joins it.</summary>
    public class Jobs
    {
        /// <summary>
        /// Has an hour left and the GUI permission, unlike the tokens in the expiry test. The log
        /// off test uses it to check that answering No leaves it stored unchanged.
        /// </summary>
        static readonly string ValidToken = Backend.Token("anna", "GUI", TimeSpan.FromHours(1));

        [Fact]
        public void Start_WritesPrinterSettingsOncePerVersionAndShowsTrayMenu()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                // A first start writes these printer settings. The output pattern lies in the temp
                // folder, the EXE value calls this exe with the file quoted, and the current
                // version is recorded.
                Assert.Equal("1", app.Driver.RegistryValue("", "BypassSaveAs"));
                Assert.Equal("1", app.Driver.RegistryValue("", "ViewPDF"));
                Assert.Equal(AppHost.Exe + " \"%1\"", app.Driver.RegistryValue("", "EXE"));
                Assert.Equal(Path.GetTempPath() + "velbeno_%d.pdf", app.Driver.RegistryValue("", "OutputFile"));
                Assert.Equal(1, app.Driver.RegistryValue("", "StartAt"));
                Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), app.Driver.RegistryValue("", "assembly_version"));
                Assert.True(app.Driver.TrayIconVisible());
                Assert.Equal(new[] { "Hilfe", "Startseite öffnen ...", "Status", "Abmelden", "Beenden" }, app.Driver.MenuItems());
                // The changed ViewPDF must survive a second start of the same version, showing
                // that settings are written once per version.
                app.Driver.SetRegistryValue("ViewPDF", "0");
            }
            using (AppHost app = new AppHost().Started())
            {
                Assert.Equal("0", app.Driver.RegistryValue("", "ViewPDF"));
            }
        }

        [Fact]
        public void Start_WithAnotherVersionRewritesPrinterSettings()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                app.Driver.SetRegistryValue("ViewPDF", "0");
                // A different stored version makes the next start rewrite the settings, so ViewPDF
                // returns to 1.
                app.Driver.SetRegistryValue("assembly_version", "0.9");
            }
            using (AppHost app = new AppHost().Started())
            {
                Assert.Equal("1", app.Driver.RegistryValue("", "ViewPDF"));
            }
        }

        [Fact]
        public void Print_LoggedOut_OpensLoginDialogAndFileWaits()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost(Backend.PrintedFile("%PDF-1.4")).Started())
            {
                Wait.Until(() => app.Driver.LoginDialogUserName() == "");
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b.EndsWith(": Warten auf upload"));
            }
        }

        [Fact]
        public void Print_WithTokenExpiringOrWithoutGuiPermission_AsksToLogIn()
        {
            // Nine minutes left counts as expiring and prefills the dialog with the token's user.
            // A token with only the API permission opens it with an empty name.
            Backend.StoreToken(Backend.Token("anna", "GUI", TimeSpan.FromMinutes(9)));
            using (AppHost app = new AppHost(Backend.PrintedFile("%PDF-1.4")).Started())
            {
                Wait.Until(() => app.Driver.LoginDialogUserName() == "anna");
            }
            Backend.StoreToken(Backend.Token("anna", "API", TimeSpan.FromHours(1)));
            using (AppHost app = new AppHost(Backend.PrintedFile("%PDF-1.4")).Started())
            {
                Wait.Until(() => app.Driver.LoginDialogUserName() == "");
            }
        }

        [Fact]
        public void SecondLaunch_HandsItsFileToTheRunningProgram()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                // Launches made while one runs hand their file over and return within 20 s. Both
                // files end up waiting in the first program.
                using (AppHost second = new AppHost(Backend.PrintedFile("%PDF-1.4")))
                using (AppHost third = new AppHost(Backend.PrintedFile("%PDF-1.4")))
                {
                    Assert.True(second.Thread.Join(20000) && third.Thread.Join(20000));
                }
                Wait.Until(() => app.Driver.LoginDialogUserName() == "");
                // A later launch without a file also returns and adds nothing, as the two-line
                // Status balloon shows.
                using (AppHost second = new AppHost())
                {
                    Assert.True(second.Thread.Join(20000));
                }
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b.Split('\n').Length == 2 && b.Split('\n').All(line => line.EndsWith(": Warten auf upload")));
            }
        }

        [Fact]
        public void Status_ShowsEachFileOrNoActivity()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                // With nothing loaded, Status shows the no-activity text. After that, each loaded
                // file adds one line to the balloon.
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b == "Keine kürzlichen Aktivitäten");
                app.Driver.LoadFile(Backend.PrintedFile("%PDF-1.4"));
                app.Driver.LoadFile(Backend.PrintedFile("%PDF-1.4"));
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b.Split('\n').Length == 2 && b.Split('\n').All(line => line.EndsWith(": Warten auf upload")));
            }
        }

        [Fact]
        public void LogOff_AfterYesDeletesTokenAndNextPrintAsksToLogIn()
        {
            Backend.StoreToken(ValidToken);
            using (AppHost app = new AppHost().Started())
            {
                app.Driver.Click("Abmelden");
                // Polled because Click only posts to the UI thread. No keeps the token, Yes
                // removes it, and the next file then asks for a login.
                Wait.Until(() => app.Driver.Answer(DialogResult.No));
                Assert.Equal(ValidToken, app.Driver.RegistryValue(@"\Client", "Token"));
                app.Driver.Click("Abmelden");
                Wait.Until(() => app.Driver.Answer(DialogResult.Yes));
                Wait.Until(() => app.Driver.RegistryValue(@"\Client", "Token") == null);
                app.Driver.LoadFile(Backend.PrintedFile("%PDF-1.4"));
                Assert.Equal("", app.Driver.LoginDialogUserName());
            }
        }

        [Fact]
        public void Quit_AfterYesExitsAndHidesTrayIcon()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                app.Driver.Click("Beenden");
                Wait.Until(() => app.Driver.Answer(DialogResult.No));
                // After No the thread must still be alive a second later.
                Assert.False(app.Thread.Join(1000));
                app.Driver.Click("Beenden");
                Wait.Until(() => app.Driver.Answer(DialogResult.Yes));
                // Yes ends the message loop, and the tray icon is hidden on the way out.
                Assert.True(app.Thread.Join(10000));
                Assert.False(app.Driver.TrayIconVisible());
            }
        }

        [Fact]
        public void SessionEnd_IsAllowedAndEndsTheProgram()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost().Started())
            {
                // A result of 1 allows the session to end, but the program keeps running until
                // WM_ENDSESSION arrives.
                Assert.Equal(1, app.Driver.SendMessage(0x0011)); // WM_QUERYENDSESSION
                Assert.False(app.Thread.Join(500));
                app.Driver.SendMessage(0x0016); // WM_ENDSESSION
                Assert.True(app.Thread.Join(10000));
            }
        }
    }
}
