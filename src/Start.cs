using System;
using System.Resources;

namespace VelbeNo
{
    /// <summary>
    /// The exe's entry point: hands its resources and version to Program before Program.Main.
    /// </summary>
    static class Start
    {
        [STAThread]
        static void Main(string[] args)
        {
            Program.SetResourceManager(new ResourceManager("VelbeNo.Resources", typeof(Start).Assembly));
            Program.SetMainAssemblyVersionString(typeof(Start).Assembly.GetName().Version.ToString());
            Program.Main(args);
        }
    }
}
