/*
 * Tests the server's callback path, the server for package Tests running in an AppDomain of its
 * own. The test opens a session, starts an operation asynchronously, then keeps posting
 * RecordClientCallback to collect each request the server sends to the client, answering each by
 * posting a reply that is marked as a response and carries the request's number. The loop ends
 * when a callback post returns a response, which is the operation's result. LifetimeTests covers
 * how sessions end: a held callback and an idle session under the harness's shortened timeouts,
 * and an Exit request sent to a session when its server's domain is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ixdevex.Tests {
	/// <summary>
	/// An xUnit class fixture: one fresh database and one server for all tests of the class,
	/// unloaded on Dispose after the last of them.
	/// </summary>
	public class RemoteServer : IDisposable {
		private readonly AppDomain server;

		public RemoteServer() {
			Harness.NewDatabase();
			server = Harness.StartServer("System.Tests");
		}

		public void Dispose() {
			AppDomain.Unload(server);
		}
	}

	// The remote user interface: the test is the client, answering through the callbacks it holds.
	public class CallbackTests : IClassFixture<RemoteServer>, IDisposable {
		/// <summary>
		/// Field initialisers run for each test instance, so every test gets its own session on the
		/// shared server.
		/// </summary>
		private readonly int session = Harness.OpenSession(Harness.TestsUri, "Tests");
		private readonly List<MessageType> requests = new List<MessageType>();

		public CallbackTests(RemoteServer server) {
		}

		public void Dispose() {
			// Ends the test's session so sessions do not pile up on the shared server.
			Harness.Post(Harness.TestsUri, new Message(MessageType.OpenContextExit), session);
		}

		// Runs an operation asynchronously, answering each request it sends; returns its result.
		private Message Run(string operation, Func<Message, Message> answer) {
			// Passing false makes the operation run asynchronously: the server answers
			// RunningProcess at once and the result arrives later through a callback.
			Assert.Equal(MessageType.RunningProcess, Harness.Operate(Harness.TestsUri, session, operation, null, false).MessageType);
			while (true) {
				// Each post either returns the next request for the client or, once the operation
				// has finished, its final reply flagged as a response.
				Message request = Harness.Post(Harness.TestsUri, new Message(MessageType.RecordClientCallback), session);
				if (request.IsResponse)
					return request;
				requests.Add(request.MessageType);
				Message reply = answer(request);
				// The copied request number lets the server match this reply to the request it
				// answers.
				reply.IsResponse = true;
				reply.RequestNumber = request.RequestNumber;
				Harness.Post(Harness.TestsUri, reply, session);
			}
		}

		/// <summary>
		/// Answers each request type with the Logged payload the tests expect; any type not listed
		/// gets an empty Logged reply.
		/// </summary>
		private static Message Answer(Message request) {
			Message reply = new Message(MessageType.Logged);
			switch (request.MessageType) {
				// the client's own main window is 0, the server's first one 1
				case MessageType.CreateWindow:
					reply.Append(1);
					break;
				case MessageType.MainWindowGet:
					reply.Append(0);
					break;
				case MessageType.ShowWindowModal:
					reply.Append(1);
					break;
				case MessageType.Show:
					// Echoes back the object it was asked to show.
					reply.AppendIClassified(request.ReadIClassified());
					break;
				case MessageType.ShowModal:
					reply.Append(1);
					// The name "Edited" is what the "Showing" case expects to come back first in
					// "Edited 1 1 Answer".
					reply.Append(new Environment { Name = "Edited" });
					break;
				case MessageType.GetStatus:
				case MessageType.AskString:
				case MessageType.WindowSplitUnnamedPane:
					reply.Append("Answer");
					break;
				case MessageType.MessageBox:
					reply.Append(true);
					break;
				case MessageType.ChooseOne:
				case MessageType.ChooseSeveral:
					// Skips the prompt and reads the count; ChooseOne echoes only the first item,
					// while ChooseSeveral echoes the count and then every item, so a count of 3
					// gives 3, v1, v2, v3.
					request.ReadString();
					int count = request.ReadInt32();
					if (request.MessageType == MessageType.ChooseSeveral)
						reply.Append(count);
					for (int i = 0; i < (request.MessageType == MessageType.ChooseOne ? 1 : count); i++)
						reply.AppendVariant(request.ReadVariant());
					break;
				case MessageType.GetFile:
					// Answers with a file of three zero bytes.
					reply.Append(new byte[3]);
					break;
			}
			return reply;
		}

		[Theory]
		[InlineData("Windows", "1 1 0 1")]
		[InlineData("Showing", "Edited 1 1 Answer")]
		[InlineData("Boxes", "True True")]
		[InlineData("Asking", "Answer a 3 3")]
		[InlineData("Panes", "Answer")]
		public void OperationsAskTheClientAndGetItsAnswers(string operation, string expected) {
			Assert.Equal(expected, Harness.Returned(Run(operation, Answer)));
			// Only the Panes case also checks the exact order of the requests the client received.
			if (operation == "Panes")
				Assert.Equal(new[] { MessageType.CreateWindow, MessageType.WindowAddTab, MessageType.WindowSplitUnnamedPane,
					MessageType.WindowSplitNamedPane, MessageType.WindowSetPaneFocus }, requests.ToArray());
		}

		[Fact]
		public void AnErrorReplyThrowsInTheOperation() {
			// Every request is refused with an Error carrying two strings, which the operation
			// reports joined by a line break after "AskString failed at the client: ".
			Message result = Run("Asking", request => {
				Message error = new Message(MessageType.Error);
				error.Append("Refused");
				error.Append("By the client");
				return error;
			});
			// The first boolean of the result is its exception flag, as Harness.Returned reads it.
			Assert.True(result.ReadBoolean());
			Assert.Equal("AskString failed at the client: Refused\nBy the client", result.ReadString());
		}
	}

	// Sessions end when their callbacks or they themselves are idle too long, or the server stops.
	public class LifetimeTests {
		[Fact]
		public void HeldCallbacksExpireAndIdleSessionsAreDiscarded() {
			Harness.NewDatabase();
			AppDomain server = Harness.StartServer("System.Tests");
			try {
				int session = Harness.OpenSession(Harness.TestsUri, "Tests");
				Message callback = Harness.Post(Harness.TestsUri, new Message(MessageType.RecordClientCallback), session);
				// With no operation running, a held callback comes back as OpenContextExit instead
				// of waiting without end.
				Assert.Equal(MessageType.OpenContextExit, callback.MessageType);
				// Sleeps as long as the harness's session activity timeout of 4000, after which
				// the idle session has been discarded and an operation on it gets an Error.
				Thread.Sleep(4000);
				Assert.Equal(MessageType.Error, Harness.Operate(Harness.TestsUri, session, "Greet", "late").MessageType);
			} finally {
				AppDomain.Unload(server);
			}
		}

		[Fact]
		public async Task StoppingTellsSessionsAndClosesTheConnection() {
			Harness.NewDatabase();
			AppDomain server = Harness.StartServer("System.Tests");
			int session = Harness.OpenSession(Harness.TestsUri, "Tests");
			// Holds a callback on another thread and answers the Exit it receives, since a
			// stopping server waits for each session's reply.
			Task<Message> callback = Task.Run(() => {
				Message exit = Harness.Post(Harness.TestsUri, new Message(MessageType.RecordClientCallback), session);
				Message reply = new Message(MessageType.Logged) { IsResponse = true, RequestNumber = exit.RequestNumber };
				Harness.Post(Harness.TestsUri, reply, session);
				return exit;
			});
			// Gives the callback time to be posted before the server is unloaded.
			Thread.Sleep(500);
			AppDomain.Unload(server);
			Message request = await callback;
			Assert.Equal(MessageType.Exit, request.MessageType);
			Assert.StartsWith("The server is stopping.", request.ReadString());
			// Once the domain is unloaded nothing listens on the port, so a ping fails with
			// WebException.
			Assert.Throws<System.Net.WebException>(() => Harness.Ping(Harness.TestsUri));
		}
	}
}
