using System.ServiceProcess;

namespace SCOMMonitorReset
{
    static class Program
    {
        // The main entry point for the process
        static void Main()
        {

            

            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[]{new SCOMMonitorReset()};

            // This call blocks until the service stops and works only when the service control
            // manager launches the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
