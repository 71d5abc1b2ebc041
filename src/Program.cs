using System.ServiceProcess;

namespace ElsaNor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The service is built with the command-line arguments.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ElsaNor(args)
            };
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(ServicesToRun);


        }


    }
}
