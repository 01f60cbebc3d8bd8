using System.ServiceProcess;

namespace BelvoRia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
		    new BelvoRia()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
