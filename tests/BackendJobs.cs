/*
 * Starts the program in an AppHost with a printed file as its argument, so the file is handled at
 * start. Login, quick send and failed upload are then checked against the backend stub shared
 * through the Backend class fixture. Results are read from the login dialog, the Client registry
 * key, the tray balloons and whether the printed file still exists.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VelbeNo.Tests
{
    /// <summary>Log in, upload and analysis, against stubs/backend.py.</summary>
    public class BackendJobs : IClassFixture<Backend>
    {
        [Fact]
        public void Login_StoresTokenAndUploadsWaitingFile()
        {
            Backend.StoreToken(null);
            string printed = Backend.PrintedFile("%PDF-1.4");
            using (AppHost app = new AppHost(printed).Started())
            {
                Wait.Until(() => app.Driver.LoginDialogUserName() != null);
                // A wrong password must keep the dialog open and show the failure label, which the
                // next assertion confirms.
                Assert.Contains("Anmeldung fehlgeschlagen", app.Driver.LoginDialog("Anmelden", "sender", "wrong"));
                Assert.NotNull(app.Driver.LoginDialogUserName());
                app.Driver.LoginDialog("Anmelden", "sender", "pw");
                // After a good login the dialog is gone and a token is stored under Client. The
                // file that waited is then quick-sent and deleted.
                Assert.Null(app.Driver.LoginDialogUserName());
                Assert.NotNull(app.Driver.RegistryValue(@"\Client", "Token"));
                app.WaitForBalloon(b => b == "Schnellversand abgeschlossen");
                Assert.False(File.Exists(printed));
            }
        }

        [Fact]
        public void Login_CanceledKeepsFilesWaitingAndNextPrintAsksAgain()
        {
            Backend.StoreToken(null);
            using (AppHost app = new AppHost(Backend.PrintedFile("%PDF-1.4")).Started())
            {
                Wait.Until(() => app.Driver.LoginDialogUserName() != null);
                // Canceling closes the dialog but keeps the file listed as waiting. The next
                // loaded file opens a new dialog with an empty user name.
                app.Driver.LoginDialog("Abbrechen");
                Assert.Null(app.Driver.LoginDialogUserName());
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b.EndsWith(": Warten auf upload"));
                app.Driver.LoadFile(Backend.PrintedFile("%PDF-1.4"));
                Assert.Equal("", app.Driver.LoginDialogUserName());
            }
        }

        [Fact]
        public void Upload_QuickSendDeletesPrintedFileAndLeavesTheList()
        {
            // A token from a real login lets the upload start without any dialog.
            Backend.StoreToken(Backend.Login("sender", "pw"));
            string printed = Backend.PrintedFile("%PDF-1.4");
            using (AppHost app = new AppHost(printed).Started())
            {
                app.WaitForBalloon(b => b == "Schnellversand abgeschlossen");
                Assert.False(File.Exists(printed));
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b == "Keine kürzlichen Aktivitäten");
            }
        }

        [Fact]
        public void Upload_QuickSendAsDraft()
        {
            Backend.StoreToken(Backend.Login("drafter", "pw"));
            using (AppHost app = new AppHost(Backend.PrintedFile("%PDF-1.4")).Started())
            {
                app.WaitForBalloon(b => b == "Dokument wurde als Entwurf abgelegt");
            }
        }

        [Fact]
        public void Upload_NotAPdfFails()
        {
            Backend.StoreToken(Backend.Login("sender", "pw"));
            // Content without the PDF header makes the upload fail. The printed file is kept, and
            // Status lists it as failed.
            string printed = Backend.PrintedFile("not a pdf");
            using (AppHost app = new AppHost(printed).Started())
            {
                app.WaitForBalloon(b => b == "Upload/Analyse fehlgeschlagen");
                Assert.True(File.Exists(printed));
                app.Driver.Click("Status");
                app.WaitForBalloon(b => b.EndsWith(": Upload fehlgeschlagen"));
            }
        }
    }
}
