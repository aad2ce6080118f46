/*
 * Entry point that either hosts the service in a console on Unix or hands it to the service
 * control manager elsewhere.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Threading;

namespace Ixdevex.Service
{
    public static class StartUp
    {
		/// <summary>
		/// MultiDomain loading lets assemblies be shared across the many server domains PService
		/// creates.
		/// </summary>
		[System.LoaderOptimizationAttribute(System.LoaderOptimization.MultiDomain)]
        static void Main(string[] args)
        {
            // On Unix the command-line arguments are the service names; input is read until a line
            // equal to "stop" after trimming and lowercasing, and a null read sleeps a second and
            // retries.
            if(ExecutionContext.IsUnix)
            {
                PService testService = new PService();
                testService.StartService(args);
                while(true)
                {
                    string line = Console.In.ReadLine();
                    if(line == null)
                        Thread.Sleep(1000);
                    else if(line.ToLower().Trim() == "stop")
                    {
                        testService.StopService();
                        break;
                    }
                }
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new PService() }; 

                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
