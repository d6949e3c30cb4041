using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Microsoft.Win32;

namespace VelbeNo
{
    /// <summary>
    /// Keeps one running instance per user; later launches forward their file to it over IPC and
    /// exit.
    /// </summary>
    public static class Program
    {
        // variables that must be initialized while starting
        private static ResourceManager _resource_manager;
        /// <summary>
        /// Stored in the registry so the printer settings are rewritten only when this version
        /// changes.
        /// </summary>
        private static String _main_assembly_version_string;

        // program state variables
        private static Mutex mutex;
        public static String remoting_channel_name;
        public static GlobalForm globalForm;
        public static MyApplicationContext appContext;

        /// <summary>
        /// Must be called before Main, which reads resource strings for the mutex, channel and
        /// registry names.
        /// </summary>
        public static void SetResourceManager(ResourceManager resource_manager)
        {
            _resource_manager = resource_manager;
            BackendCommunication.setupResources(resource_manager);
        }

        public static void SetMainAssemblyVersionString(String version_string)
        {
            _main_assembly_version_string = version_string;
            BackendCommunication.setupMainAssemblyVersionString(version_string);
        }

        public static ResourceManager GetResourceManager()
        {
            return _resource_manager;
        }

        private static String mutex_suffix()
        {
            String s = WindowsIdentity.GetCurrent().Name;
            Regex rgx = new Regex("[^a-zA-Z0-9_]");
            return rgx.Replace(s, "_");
        }

        /// <summary>
        /// Runs only in the first instance; returns early when the stored version equals the
        /// current one.
        /// </summary>
        private static void SetupRegistry()
        {
            String subKey = @"Software\" + _resource_manager.GetString("REGISTRY_KEY");

            RegistryKey reg = Registry.CurrentUser.OpenSubKey(subKey, true);

            if (reg != null && reg.GetValue("assembly_version", "").ToString().Equals(_main_assembly_version_string))
            {
                reg.Close();
                return;
            }

            if (reg == null)
            {
                reg = Registry.CurrentUser.CreateSubKey(subKey);
            }

            // activate printing with no dialog
            reg.SetValue("BypassSaveAs", "1", RegistryValueKind.String);
            // no print or view dialog
            reg.SetValue("ViewPDF", "1", RegistryValueKind.String);
            //activate command line interface
            reg.SetValue("EXE", Assembly.GetEntryAssembly().Location + " \"%1\"");
            //sets the location where the program creates temp files that it reads after executing as printer
            String tmpdir = Path.GetTempPath() + _resource_manager.GetString("TMP_FILE_PREFIX") + "_%d." + _resource_manager.GetString("TMP_FILE_EXTENSION");
            reg.SetValue("OutputFile", tmpdir);
            // sets the first tmp_%d to 1 so that the program doesnt create an additional tmp_0.pdf
            if (Convert.ToInt32(reg.GetValue("StartAt", -1)) == -1) { 
                reg.SetValue("StartAt", 1, RegistryValueKind.DWord);
            }

            // set version so that we do not re do this on every launch
            reg.SetValue("assembly_version", _main_assembly_version_string);
            reg.Close();
        }


        /// <summary>
        /// Starts a Windows Forms application
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // allow only one instance of this application per user
            mutex = new Mutex(true, @"Local\" + _resource_manager.GetString("MUTEX_PREFIX") + "_" + mutex_suffix());

            // Built from the same user suffix as the mutex, so every launch by one user finds the
            // same channel.
            remoting_channel_name = _resource_manager.GetString("IPC_CHANNEL_PREFIX") + "_" + mutex_suffix();

            // A zero timeout makes this a non-blocking check; false means another instance of this
            // user holds the mutex.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                SetupRegistry();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                MyApplicationContext appContext = new MyApplicationContext(@"Software\" + _resource_manager.GetString("REGISTRY_KEY"));

                globalForm = new GlobalForm();
                // Show then Hide forces the form's handle to be created so it can be used before
                // anything is displayed.
                globalForm.Show();
                globalForm.Hide();

                // set it the very to avoid nullpointer exceptions
                Program.appContext = appContext;

                // Only the first argument is used; further arguments are ignored.
                if (args.Length > 0)
                {
                    appContext.loadFile(args[0]);
                }

                Application.Run(appContext);
            }
            else
            {
                // dont do anything if the application was not actually called with a file
                if (args.Length == 0)
                {
                    return;
                }

                // A second launch registers its own client channel before calling the running
                // instance.
                IpcChannel channel = new IpcChannel();
                ChannelServices.RegisterChannel(channel, false);

                string uriString = @"ipc://" + remoting_channel_name + @"/EnqueueFile";

                IEnqueueFile runningInstance = (IEnqueueFile)Activator.GetObject(typeof(IEnqueueFile), uriString);
                // Throws if the first instance has not registered the EnqueueFile service yet.
                runningInstance.enqueueFile(args[0]);
            }

        }
    }
}
