using System;
using System.Windows.Forms;

namespace VelbeNo
{
    /// <summary>
    /// Remoting singleton that receives file paths from other processes. appContext must be
    /// assigned before the channel is registered.
    /// </summary>
    class EnqueueFile : MarshalByRefObject, IEnqueueFile
    {

        public static MyApplicationContext appContext;

        public EnqueueFile()
        {
        }

        public void enqueueFile(string filepath)
        {
            // Called on a remoting thread; the list of files belongs to the UI thread.
            Program.globalForm.Invoke(new MethodInvoker(delegate { appContext.loadFile(filepath); }));

        }
    }
}
