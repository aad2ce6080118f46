/*
 * Tests the server executable and the Windows service that hosts it: a started server answers a
 * ping, starts with bad service names fail and are written to Server.log, the service runs servers
 * until it is stopped, and the installer's settings are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using Ixdevex.Service;
using Xunit;

namespace Ixdevex.Tests {
	public class ServerTests {
		[Fact]
		public void ServerListensOnItsUriAndAnswersPing() {
			Harness.NewDatabase();
			AppDomain server = Harness.StartServer("System.Ixdevex");
			try {
				Message reply = Harness.Ping(Harness.IxdevexUri);
				Assert.Equal(MessageType.Logged, reply.MessageType);
			} finally {
				AppDomain.Unload(server);
			}
		}

		[Fact]
		public void FailedStartsAreLogged() {
			Harness.NewDatabase();
			string log = Path.Combine(Harness.Bin, "Server.log");
			File.Delete(log);
			// An empty name, a name without a dot, an unknown environment and an unknown package.
			foreach (string name in new[] { "", "SystemIxdevex", "Nowhere.Ixdevex", "System.Nothing" }) {
				try {
					Harness.NewDomain("Ixdevex." + name).ExecuteAssembly(Path.Combine(Harness.Bin, "Ixdevex.Server.exe"), new[] { name });
				} catch (Exception) {
					// the failed server unloads its own domain
				}
			}
			string text = File.ReadAllText(log);
			// For the empty name the log is expected to read ": .".
			foreach (string name in new[] { ": .", "SystemIxdevex", "Nowhere.Ixdevex", "System.Nothing" })
				Assert.Contains("Failed to start Ixdevex Server" + (name == ": ." ? ": ." : ": " + name), text);
			Assert.Throws<WebException>(() => Harness.Ping(Harness.IxdevexUri));
		}

		[Fact]
		public void ServiceRunsServersInTheirOwnDomainsUntilStopped() {
			Harness.NewDatabase();
			PService service = new PService();
			// The service keeps going after Nowhere.Ixdevex fails to start, so the System.Ixdevex
			// server can still be reached.
			service.StartService(new[] { "Nowhere.Ixdevex", "System.Ixdevex" });
			Assert.Equal(MessageType.Logged, Harness.Reach(Harness.IxdevexUri).MessageType);
			service.StopService();
			// Stopping the service closes its servers, so a ping afterwards fails.
			Assert.Throws<WebException>(() => Harness.Ping(Harness.IxdevexUri));
		}

		[Fact]
		public void InstallerInstallsTheServiceAsLocalSystem() {
			ProjectInstaller installer = new ProjectInstaller();
			ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
			Assert.Contains("Ixdevex servers", service.Description);
			Assert.Equal(new PService().ServiceName, service.ServiceName);
			Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
		}
	}
}
