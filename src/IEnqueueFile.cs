/*
 * Remoting contract letting a second launch pass a file path to the running instance.
 */
using System;

namespace VelbeNo
{
    interface IEnqueueFile
    {
        void enqueueFile(String filepath);
    }
}
