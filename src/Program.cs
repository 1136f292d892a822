using System.ServiceProcess;

namespace FenlaLor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs the single FenlaLor service under the Windows service control manager.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new FenlaLor()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
