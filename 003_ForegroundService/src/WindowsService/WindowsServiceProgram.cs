using System.ServiceProcess;
using Model;

namespace WindowsService
{
    /// <summary>
    /// The engine as a Windows service, installed by WindowsServiceInstaller.
    /// </summary>
    public class WindowsServiceProgram : ServiceBase
    {
        private ApplicationThread _applicationThread;

        public WindowsServiceProgram()
        {
            ServiceName = "Print Distributor";
        }

        protected override void OnStart(string[] args)
        {
            _applicationThread = new ApplicationThread();
        }

        protected override void OnStop()
        {
            _applicationThread?.Stop();
        }

        public static void Main()
        {
            Run(new WindowsServiceProgram());
        }
    }
}
