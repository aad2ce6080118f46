/*
 * Drives servers over HTTP the way a client would. Each test starts a new database and a server in
 * a domain of its own, which Dispose unloads. The tests cover opening an Ixdevex session and the
 * objects its reply carries; retrieving objects, associations, members, classes and packages;
 * saving updates sent as UpdatePropagations and checking them from a fresh domain; running a
 * package's operations synchronously, asynchronously and after exit; and the errors returned for
 * refused sessions and messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Ixdevex.Tests {
	// A client over HTTP: sessions, retrieval, operations and updates.
	public class ClientTests : IDisposable {
		/// <summary>
		/// Set by Start; the refusal test replaces it, so Dispose unloads whichever server was
		/// started last.
		/// </summary>
		private AppDomain server;

		public void Dispose() {
			AppDomain.Unload(server);
		}

		private void Start(string serviceName) {
			Harness.NewDatabase();
			server = Harness.StartServer(serviceName);
		}

		private int StartIxdevex() {
			Start("System.Ixdevex");
			return Harness.OpenSession(Harness.IxdevexUri, "Ixdevex");
		}

		/// <summary>
		/// Strings are appended as strings and every other item is cast to IClassified, so an item
		/// of any other type throws InvalidCastException.
		/// </summary>
		private Message Ask(MessageType type, int session, params object[] items) {
			Message message = new Message(type);
			foreach (object item in items) {
				if (item is string)
					message.Append((string) item);
				else
					message.AppendIClassified((IClassified) item);
			}
			return Harness.Post(Harness.IxdevexUri, message, session);
		}

		[Fact]
		public void IxdevexSessionHoldsEnvironmentDomainAndInternet() {
			Start("System.Ixdevex");
			Message reply = Harness.StartSession(Harness.IxdevexUri, "Ixdevex");
			Assert.Equal(MessageType.UpdatePropagations, reply.MessageType);
			// The reply carries the session number first, then the System environment, the domain
			// and its Internet, and must be read in that order.
			int session = reply.ReadInt32();
			Environment system = (Environment) reply.ReadObject(false, null, null);
			Domain domain = (Domain) reply.ReadObject(false, null, null);
			Assert.Equal(Harness.Port, ((Internet) reply.ReadObject(false, null, null)).Port);
			// The session's environment is the domain's first environment, compared by object
			// number because each read produces a new instance.
			Assert.Equal(system.ObjectNumber, domain.Environments[0].ObjectNumber);
			Assert.Equal("System", ((Environment) Ask(MessageType.ObjectRetrieval, session, system).ReadObject(false, null, null)).Name);
		}

		[Fact]
		public void RetrievalsAnswerTheObjectsAsked() {
			int session = StartIxdevex();
			// Reads the database file directly, independent of the server.
			Domain domain = Harness.Stored().OfType<Domain>().Single();
			Assert.Equal(domain.Internet.ObjectNumber, ((Domain) Ask(MessageType.ObjectRetrieval, session, domain).ReadObject(false, null, null)).Internet.ObjectNumber);
			Package ixdevex = (Package) Ask(MessageType.RetrieveAssociation, session, domain, "IxdevexPackage").ReadObject(false, null, null);
			Assert.Equal("Ixdevex", ixdevex.Name);
			// The environments collection itself is sent as the IClassified; the reply holds the
			// single System environment and nothing after it.
			Message members = Ask(MessageType.RetrieveMembers, session, domain.Environments);
			Assert.Equal("System", ((Environment) members.ReadObject(false, null, null)).Name);
			Assert.False(members.HasAvailable);
			Assert.Equal("Package", ((ObjectClass) Ask(MessageType.RetrieveClass, session, "Package").ReadObject(false, null, null)).Name);
			Message package = Ask(MessageType.RetrievePackage, session, ixdevex);
			Assert.Equal("Ixdevex", ((Package) package.ReadObject(false, null, null)).Name);
			// The package is followed by two modules, both with file name Ixdevex.dll.
			Assert.Equal("Ixdevex.dll", ((Module) package.ReadObject(false, null, null)).FileName);
			Assert.Equal("Ixdevex.dll", ((Module) package.ReadObject(false, null, null)).FileName);
		}

		[Fact]
		public void UpdatesAreSavedToTheDatabase() {
			int session = StartIxdevex();
			List<Persistent> stored = Harness.Stored();
			Domain domain = stored.OfType<Domain>().Single();
			Environment system = stored.OfType<Environment>().Single();
			Environment staging = new Environment { Name = "Staging" };
			// Sets ObjectNumber to 1000 through reflection.
			typeof(Persistent).GetProperty("ObjectNumber").SetValue(staging, 1000, null);
			domain.Environments.Add(staging);
			system.Name = "Main";
			Message update = new Message(MessageType.UpdatePropagations);
			update.Append(domain);
			update.Append(system);
			update.Append(staging);
			// The reply is Logged with a false exception flag when the update was accepted.
			Message reply = Harness.Post(Harness.IxdevexUri, update, session);
			Assert.Equal(MessageType.Logged, reply.MessageType);
			Assert.False(reply.ReadBoolean());
			// Checks from a fresh AppDomain, so a new DbaSession loads the domain from the
			// database file.
			Harness.InDomain(SeesUpdate);
		}

		private static void SeesUpdate() {
			DbaSession.StartNewSession(new LoggingUserInterface(), typeof(Persistent).Assembly);
			// The renamed System environment stays first and Staging follows it.
			Assert.Equal(new[] { "Main", "Staging" }, The.Domain.Environments.Select(e => e.Name));
		}

		[Fact]
		public async Task PackageSessionRunsItsControllerAndOperations() {
			Start("System.Tests");
			int session = Harness.OpenSession(Harness.TestsUri, "Tests");
			// A synchronous Greet returns "Hello " followed by its argument.
			Assert.Equal("Hello you", Harness.Returned(Harness.Operate(Harness.TestsUri, session, "Greet", "you")));
			// A failing operation still gets a normal reply, with the exception flag set and its
			// message.
			Message failed = Harness.Operate(Harness.TestsUri, session, "Fail", null);
			Assert.True(failed.ReadBoolean());
			Assert.Equal("Failed on purpose", failed.ReadString());

			// The callback is started before the asynchronous Greet, so a held callback can
			// receive "Hello later" as the operation's result.
			Task<Message> callback = Task.Run(() => Harness.Post(Harness.TestsUri, new Message(MessageType.RecordClientCallback), session));
			Assert.Equal(MessageType.RunningProcess, Harness.Operate(Harness.TestsUri, session, "Greet", "later", false).MessageType);
			Assert.Equal("Hello later", Harness.Returned(await callback));

			// After OpenContextExit the session is gone, so the next operation on it gets an
			// Error.
			Assert.Equal(MessageType.Logged, Harness.Post(Harness.TestsUri, new Message(MessageType.OpenContextExit), session).MessageType);
			Assert.Equal(MessageType.Error, Harness.Operate(Harness.TestsUri, session, "Greet", "again").MessageType);
		}

		[Fact]
		public void RefusedSessionsAndMessagesGetErrors() {
			Start("System.Tests");
			// A server for package Tests refuses a session for package Ixdevex.
			Message reply = Harness.StartSession(Harness.TestsUri, "Ixdevex");
			Assert.Equal(MessageType.Error, reply.MessageType);
			Assert.Equal("This server does not service the requested package.", reply.ReadString());
			// Beep is not a type this server accepts from a client.
			reply = Harness.Post(Harness.TestsUri, new Message(MessageType.Beep));
			Assert.Equal(MessageType.Error, reply.MessageType);
			Assert.StartsWith("Invalid message type received by server", reply.ReadString());
			AppDomain.Unload(server);
			server = Harness.StartServer("System.Bare");
			// Bare's controller module is Ixdevex.Server.exe, which has no InitController method.
			reply = Harness.StartSession("http://localhost:18765/System/Bare/", "Bare");
			Assert.Equal(MessageType.Error, reply.MessageType);
			Assert.Equal("No 'InitController' method could be found for the package", reply.ReadString());
		}
	}
}
