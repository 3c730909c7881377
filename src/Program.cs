/*
 * Hosts the process as a Windows service by handing one Service1 instance to the service control
 * manager, which then calls its start, stop, pause and continue handlers.
 */
using System.ServiceProcess;

namespace WhertherServer1
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
             	new Service1() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
