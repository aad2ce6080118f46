/*
 * Tracks sessions and which one each thread runs under. The current session lives in a
 * thread-static context, so each thread, including those CallConcurrent starts, must have it set
 * before session-aware code runs. DbaSession ties a session to a database and user interface and
 * runs operations as executions whose end saves the database unless the operation failed. Running
 * sessions sit in a shared list that messages search by session number.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Ixdevex {
	// What a thread runs under: its session.
	public class SessionThreadContext {
		internal SessionThreadContext(Session session) { Session = session; }

		public Session Session { get; private set; }
	}

	public class Session {
		[ThreadStatic]
		private static SessionThreadContext threadContext;
		private static readonly List<Session> running = new List<Session>();
		private static int lastNumber;

		public static SessionThreadContext SessionThreadContext {
			get { return threadContext; }
			set { threadContext = value; }
		}

		public static List<Session> RunningSessions {
			// A copy, so callers can search it without holding the lock.
			get { lock (running) return new List<Session>(running); }
		}

		protected Session(UserInterface ui, Connection connection) {
			// Numbers start at 1, leaving 0 for no session in message headers.
			ObjectNumber = Interlocked.Increment(ref lastNumber);
			StartContext = new SessionThreadContext(this);
			UI = ui;
			Connection = connection;
			Running = true;
			LastActivity = DateTime.Now;
			lock (running)
				running.Add(this);
		}

		public SessionThreadContext StartContext { get; private set; }
		public int ObjectNumber { get; private set; }
		public bool Running { get; private set; }
		public DateTime LastActivity { get; set; }
		public UserInterface UI { get; private set; }
		public Connection Connection { get; private set; }
		public bool SessionIsEnding { get; set; }
		public string User { get; set; }

		public void CallConcurrent(Work work) {
			CallConcurrent<Work>(w => w(), work);
		}

		public void CallConcurrent<T>(Action<T> action, T argument) {
			Thread thread = new Thread(() => {
				// The new thread has no context of its own, so it gets the session's before the
				// action runs.
				SessionThreadContext = StartContext;
				action(argument);
			});
			// Background, so it does not keep the process alive.
			thread.IsBackground = true;
			thread.Start();
		}

		public Execution StartExecution() {
			return new Execution();
		}

		// Ending an execution that did not fail saves the database.
		public ExecutionResult EndExecution(Execution execution) {
			try {
				// A failed execution is not saved; a save that throws becomes the execution's
				// exception.
				if (execution.Exception == null)
					Save();
			} catch (Exception exception) {
				execution.Exception = exception;
			}
			return new ExecutionResult(execution.Exception);
		}

		internal virtual void Save() {
		}

		public void DiscardSession() {
			Running = false;
			lock (running)
				running.Remove(this);
		}

		public void PreemptEndSession(string text) {
			SessionIsEnding = true;
			try {
				if (UI != null)
					UI.Exit(text);
			} finally {
				// Runs even when Exit throws, so the session always leaves the running list.
				DiscardSession();
			}
		}
	}

	public class DbaSession : Session {
		private DbaSession(Database database, UserInterface ui, Assembly model, Connection connection) : base(ui, connection) {
			Database = database;
			Model = model;
			MutationPropagator = new MutationPropagator();
			// Makes the new session current on the thread that creates it; ui must not be null.
			SessionThreadContext = StartContext;
			ui.Session = this;
		}

		internal Database Database { get; private set; }
		public Assembly Model { get; private set; }
		public Environment CurrentEnvironment { get; set; }
		public MutationPropagator MutationPropagator { get; private set; }

		public static DbaSession ActiveDbaSession {
			get { return SessionThreadContext == null ? null : SessionThreadContext.Session as DbaSession; }
		}

		// Opens the database that the registry names for the name (the default one for none),
		// creating a new one, and makes the session current on this thread.
		public static DbaSession StartNewSession(UserInterface ui, Assembly model, string database = null) {
			return new DbaSession(Database.Open(ConnectParameterSet.CreateFromRegistry(database)), ui, model, null);
		}

		// A client's session on the database this process has open; a string says why there is none.
		public static object StartNewSession(Connection connection, UserInterface ui, Assembly model, string environmentName) {
			Database database = Database.First;
			// A client asking before any database was opened gets this text instead of a session.
			if (database == null)
				return "No database is open in the server";
			Environment environment = database.Domain.Environments[environmentName];
			if (environment == null)
				return "No environment named " + environmentName;
			return new DbaSession(database, ui, model, connection) { CurrentEnvironment = environment };
		}

		public void SaveToMessage(Message message) {
			message.Append(ObjectNumber);
			// Session number, then the environment and the domain in full; a null environment
			// writes a null reference.
			message.Append(CurrentEnvironment);
			message.Append(Database.Domain);
		}

		public object StartExecution(Operation operation, object target, object argument, out ExecutionResult result) {
			Execution execution = StartExecution();
			object returned = null;
			try {
				// The execution object is passed as the operation's context.
				returned = operation.Execute(target, execution, argument);
			} catch (Exception exception) {
				// On failure returned stays null and the exception goes into the result.
				execution.Exception = exception;
			}
			result = EndExecution(execution);
			return returned;
		}

		internal override void Save() {
			Database.Save();
		}
	}

	public class Execution {
		internal Exception Exception { get; set; }
	}

	public class ExecutionResult {
		internal ExecutionResult(Exception exception) {
			// With no exception, IsException is false and both messages stay null.
			if (exception == null)
				return;
			IsException = true;
			SimpleMessage = exception.GetBaseException().Message;
			DetailMessage = Utl.ExceptionText(exception, true);
		}

		public bool IsException { get; private set; }
		public string SimpleMessage { get; private set; }
		public string DetailMessage { get; private set; }

		public void AppendToMessage(Message message) {
			message.Append(IsException);
			message.Append(SimpleMessage);
			message.Append(DetailMessage);
		}
	}

	// Keeps what the client says it shows.
	public class MutationPropagator {
		public List<IClassified> Visibles { get; private set; }

		public void ExtractVisiblesFrom(Message message) {
			List<IClassified> visibles = new List<IClassified>();
			while (message.HasAvailable)
				visibles.Add(message.ReadIClassified());
			// Replaces the whole list; null until the first message.
			Visibles = visibles;
		}
	}
}
