/*
 * Runs a Windows service that hosts one server per given name, each in its own AppDomain. OnStart
 * finds the server executable beside the running assembly, then starts a thread per name; each
 * thread, under a lock on runningServers, records a new domain and executes the server inside it.
 * OnStop unloads every domain under the same lock, those whose name prefix is not "System" first
 * and the "System" ones last. StartService and StopService expose start and stop for console
 * hosting.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using Ixdevex;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Ixdevex.Service
{
    public class PService : ServiceBase
    {
		/// <summary>
		/// Compared with the text before the first dot of a service name, which decides the unload
		/// pass in OnStop.
		/// </summary>
		const string systemEnvironmentName = "System";
		const string serverExecutableName = "Ixdevex.Server.exe";
		
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for designer support - do not modify 
        /// the contents of this method with the code editor. 
        /// </summary> 
		
        private void InitializeComponent()
        {
            this.ServiceName = "Ixdevex Server";
        }
        private System.ComponentModel.IContainer components = null;
		
		Dictionary<string,AppDomain> runningServers;
		string serverExecutableFile;

        public PService()
        {
            InitializeComponent();
			runningServers = new Dictionary<string, AppDomain>();
			// Set in the constructor, so it is already in place before OnStart creates any server
			// domain.
			ExecutionContext.Location = ExecutionContext.Locations.Temporary;
        }

        protected override void OnStart(string[] serviceNames)
        {
			string location = Assembly.GetExecutingAssembly().Location;
			// The server executable must sit in the same directory as this assembly; a missing
			// file aborts the start before any thread is created.
			serverExecutableFile = Path.GetDirectoryName(location) + Path.DirectorySeparatorChar + serverExecutableName;
			if(!File.Exists(serverExecutableFile))
                throw new FileNotFoundException("Ixdevex Server executable not found");
				
			// One thread per name lets OnStart return without waiting for servers to run; the name
			// is passed as the thread argument.
			foreach(var serviceName in serviceNames)
			{
				var t = new Thread(StartServer);
				t.Name = "StartService_" + serviceName;
				t.Start(serviceName);
			}
        }
		
		void StartServer (object arg)
		{
			var serviceName = (string)arg;
			lock(runningServers)
			{
				// A duplicate name starts no second server.
				if(runningServers.ContainsKey(serviceName))
					return;
				// For the name "Web" the domain is called "Ixdevex.Web".
				var domain = AppDomain.CreateDomain("Ixdevex." + serviceName);
				runningServers.Add(serviceName, domain);
				try
				{
					// The server gets its own service name as its only argument.
					domain.ExecuteAssembly(serverExecutableFile, new string[]{serviceName});
				}
				catch(AppDomainUnloadedException)
				{
					// A server that fails to start has unloaded its own domain.
					runningServers.Remove(serviceName);
				}
			}
		}

        protected override void OnStop()
        {
			lock(runningServers)
			{
				// "System.Data".Split('.')[0] is "System", so it waits for the second pass, while
				// "App.Web" gives "App" and is unloaded in the first.
				foreach(var kv in runningServers)
					if(kv.Key.Split('.')[0] != systemEnvironmentName)
						AppDomain.Unload(kv.Value);
				
				foreach(var kv in runningServers)
					if(kv.Key.Split('.')[0] == systemEnvironmentName)
						AppDomain.Unload(kv.Value);
			}
        }
		
        public void StartService(string[] serviceNames)
        {
            this.OnStart(serviceNames);
        }
        public void StopService()
        {
            this.OnStop();
        }
    }
}
