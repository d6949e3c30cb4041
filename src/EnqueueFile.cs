using System;

namespace VelbeNo
{
    class EnqueueFile : MarshalByRefObject, IEnqueueFile
    {

        public static MyApplicationContext appContext;

        public EnqueueFile()
        {
        }

        public void enqueueFile(string filepath)
        {
            appContext.loadFile(filepath);

        }
    }
}
