using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdevex.Tests {
	// A test database on its own port, servers in their own AppDomains, and a client that posts
	// Messages to them.
	internal static class Harness {
		internal const int Port = 18765;
		internal const string IxdevexUri = "http://localhost:18765/System/Ixdevex/";
		internal const string TestsUri = "http://localhost:18765/System/Tests/";
		internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "IxdevexTests");
		internal static readonly string Bin = Path.GetDirectoryName(typeof(Harness).Assembly.Location);

		// A new default database holding, beside what a new one holds, package Tests (this assembly)
		// and package Bare (a controller without InitController) in environment System.
		internal static void NewDatabase() {
			if (Directory.Exists(Folder))
				Directory.Delete(Folder, true);
			new ConnectParameterSet { Name = "Tests", Folder = Folder }.SaveToRegistry(true);
			InDomain(SetUpDatabase);
		}

		private static void SetUpDatabase() {
			DbaSession session = DbaSession.StartNewSession(new LoggingUserInterface(), typeof(Harness).Assembly);
			The.Domain.Internet.Port = Port;
			Module tests = new Module { FileName = typeof(Harness).Assembly.Location };
			Environment system = The.Domain.Environments["System"];
			system.AvailablePackages.Add(new Package { Name = "Tests", FriendlyName = "Tests", Model = tests, Controller = tests });
			system.AvailablePackages.Add(new Package { Name = "Bare", Model = tests, Controller = new Module { FileName = "Ixdevex.Server.exe" } });
			ExecutionResult result;
			session.StartExecution(Operation.Save, null, null, out result);
			Assert.False(result.IsException);
		}

		internal static void InDomain(CrossAppDomainDelegate action) {
			AppDomain domain = NewDomain("Ixdevex.Tests.Try");
			try {
				domain.DoCallBack(action);
			} finally {
				AppDomain.Unload(domain);
			}
		}

		internal static AppDomain NewDomain(string name) {
			return AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = Bin });
		}

		// Starts a server as the Service does: Ixdevex.Server.exe in a domain of its own.
		internal static AppDomain StartServer(string serviceName, CrossAppDomainDelegate settings = null) {
			AppDomain domain = NewDomain("Ixdevex." + serviceName);
			domain.DoCallBack(settings ?? ShortTimeouts);
			domain.ExecuteAssembly(Path.Combine(Bin, "Ixdevex.Server.exe"), new[] { serviceName });
			Reach("http://localhost:18765/" + serviceName.Replace('.', '/') + "/");
			return domain;
		}

		// A session without a callback holds a stopping server up: it waits for each one's reply.
		private static void ShortTimeouts() {
			Settings.ServerStandardTimeout = 2000;
			Settings.ServerSessionActivityTimeout = 4000;
			Settings.ServerStopDelay = 200;
		}

		// Posts a message with the session number in its header; returns the reply.
		internal static Message Post(string uri, Message message, int session = 0) {
			MemoryStream bytes = new MemoryStream();
			message.Write(bytes);
			byte[] body = bytes.ToArray();
			BitConverter.GetBytes(session).CopyTo(body, 10);
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(uri);
			request.Method = "POST";
			request.Timeout = 60000;
			using (Stream stream = request.GetRequestStream())
				stream.Write(body, 0, body.Length);
			using (WebResponse response = request.GetResponse())
			using (Stream stream = response.GetResponseStream())
				return Message.Read(stream);
		}

		// The database file as a client reads it.
		internal static List<Persistent> Stored() {
			Message message;
			using (Stream stream = File.OpenRead(Path.Combine(Folder, "Tests.ixdb")))
				message = Message.Read(stream);
			List<Persistent> stored = new List<Persistent>();
			while (message.HasAvailable)
				stored.Add(message.ReadObject(false, null, null));
			return stored;
		}

		// Asks for a session for a package of environment System.
		internal static Message StartSession(string uri, string packageName) {
			List<Persistent> stored = Stored();
			Message start = new Message(MessageType.StartSession);
			start.AppendIClassified(stored.OfType<Package>().First(p => p.Name == packageName));
			start.AppendIClassified(stored.OfType<Environment>().First(e => e.Name == "System"));
			return Post(uri, start);
		}

		internal static int OpenSession(string uri, string packageName) {
			Message reply = StartSession(uri, packageName);
			Assert.Equal(MessageType.UpdatePropagations, reply.MessageType);
			return reply.ReadInt32();
		}

		// The returned value of an operation's reply, after its execution result.
		internal static object Returned(Message reply) {
			Assert.Equal(MessageType.Logged, reply.MessageType);
			bool isException = reply.ReadBoolean();
			Assert.False(isException, reply.ReadString());
			reply.ReadString();
			return reply.ReadVariant();
		}

		internal static Message Operate(string uri, int session, string operation, object argument, bool synchronous = true) {
			Message message = new Message(MessageType.OpenContext) { Synchronous = synchronous };
			message.Append(operation);
			message.AppendIClassified(null);
			message.AppendVariant(argument);
			return Post(uri, message, session);
		}

		internal static Message Ping(string uri) {
			return Post(uri, new Message(MessageType.Null));
		}

		// Pings until the server listens.
		internal static Message Reach(string uri) {
			for (int tries = 0; ; tries++) {
				try {
					return Ping(uri);
				} catch (WebException) {
					if (tries == 50)
						throw;
					System.Threading.Thread.Sleep(200);
				}
			}
		}
	}
}
