using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelbeNo.Tests
{
    /// <summary>
    /// Runs VelbeNo.exe as its start does, in an AppDomain of its own on an STA thread of its own
    /// (Mono's named mutexes are per process, so AppDomains stand in for processes here).
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Exe = Path.Combine(Dir, "VelbeNo.exe");
        static int count;

        readonly AppDomain domain;
        public readonly Thread Thread;
        public readonly Driver Driver;

        public AppHost(params string[] args)
        {
            domain = AppDomain.CreateDomain("VelbeNo" + Interlocked.Increment(ref count), null,
                new AppDomainSetup { ApplicationBase = Dir, ConfigurationFile = Exe + ".config" });
            Thread = new Thread(() => domain.ExecuteAssembly(Exe, args));
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
            Driver = (Driver)domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
        }

        /// <summary>Waits until the launch is running its message loop, or has returned.</summary>
        public AppHost Started()
        {
            Wait.Until(() => Driver.Running() || !Thread.IsAlive);
            return this;
        }

        public void WaitForBalloon(Func<string, bool> text)
        {
            Wait.Until(() => Driver.Balloons().Any(text));
        }

        public void Dispose()
        {
            if (Thread.IsAlive) Driver.Exit();
            Thread.Join(10000);
            AppDomain.Unload(domain);
        }
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Lives in the program's AppDomain and acts on its UI thread as a user would.</summary>
    public class Driver : MarshalByRefObject
    {
        T OnUi<T>(Func<T> f)
        {
            T result = default(T);
            Program.globalForm.Invoke(new MethodInvoker(delegate { result = f(); }));
            return result;
        }

        NotifyIcon Icon()
        {
            return (NotifyIcon)typeof(MyApplicationContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.appContext);
        }

        IEnumerable<Form> Forms(string typeName)
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == typeName).ToList();
        }

        public bool Running()
        {
            return Program.appContext != null && OnUi(() => true);
        }

        public void Exit()
        {
            Program.globalForm.BeginInvoke(new MethodInvoker(Application.Exit));
        }

        public bool TrayIconVisible()
        {
            return Icon().Visible;
        }

        public string[] MenuItems()
        {
            return OnUi(() => Icon().ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
        }

        /// <summary>Clicks a tray menu item; does not wait, as the item may open a modal box.</summary>
        public void Click(string text)
        {
            Program.globalForm.BeginInvoke(new MethodInvoker(delegate
            {
                Icon().ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
            }));
        }

        /// <summary>Answers the open confirmation box; false when none is open.</summary>
        public bool Answer(DialogResult answer)
        {
            return OnUi(() =>
            {
                Button button = Forms("MessageBoxForm").SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.DialogResult == answer || b.Text == answer.ToString());
                if (button == null) return false;
                button.PerformClick();
                return true;
            });
        }

        /// <summary>Texts of the balloons on screen.</summary>
        public string[] Balloons()
        {
            return OnUi(() => Forms("BalloonWindow").Select(f => f.Text).ToArray());
        }

        public void LoadFile(string path)
        {
            OnUi(() => { Program.appContext.loadFile(path); return 0; });
        }

        /// <summary>Hands a window message to the hidden form, as Windows does at session end.</summary>
        public long SendMessage(int msg)
        {
            return OnUi(() =>
            {
                object[] args = { Message.Create(Program.globalForm.Handle, msg, IntPtr.Zero, IntPtr.Zero) };
                typeof(GlobalForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Program.globalForm, args);
                return ((Message)args[0]).Result.ToInt64();
            });
        }

        /// <summary>The login dialog's user name field, or null while no dialog is open.</summary>
        public string LoginDialogUserName()
        {
            return OnUi(() => Forms("PasswordForm").SelectMany(f => f.Controls.OfType<TextBox>()).Select(t => t.Text).FirstOrDefault());
        }

        /// <summary>Fills in the login dialog and clicks a button; returns the dialog's labels.</summary>
        public string LoginDialog(string button, string user = null, string password = null)
        {
            return OnUi(() =>
            {
                Form form = Forms("PasswordForm").Single();
                TextBox[] fields = form.Controls.OfType<TextBox>().ToArray();
                fields[0].Text = user;
                fields[1].Text = password;
                form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                return String.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
            });
        }

        public object RegistryValue(string subKey, string name)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VelbeNo" + subKey);
            return key == null ? null : key.GetValue(name);
        }

        /// <summary>Changes a printer setting and saves it at once (Mono saves the registry late).</summary>
        public void SetRegistryValue(string name, string value)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VelbeNo", true);
            key.SetValue(name, value);
            key.Flush();
        }
    }
}
