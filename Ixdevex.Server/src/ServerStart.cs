/*
 * Starts and runs the server process. Main turns a service name into an environment and a package,
 * opens a logged-in system session and loads the package's assemblies. It then gives an
 * HttpServerConnection the Receive delegate. Each incoming message passes through Receive, which
 * dispatches on message type and turns any exception into an error reply; StartSession requests
 * create a separate session for each client. The static fields set in Main are read by every later
 * handler. Domain unload ends user sessions in two passes before closing the connection, and an
 * unhandled exception rebuilds the connection unless a stop is already under way.
 */
using System;

namespace Ixdevex.Server {
	// The ServerStart class is startup class for the Ixdevex Server,
	// which is usually loaded at sytem boot time by the operating system.
	// The parameters passed to the Main method should be the topic of the
	// server connection, such as production.ixdevex.
	public class ServerStart {
		private static HttpServerConnection connection;
		private static DbaSession systemSession;
		/// <summary>
		/// True while the domain unloads or while the connection is being rebuilt. While it is set,
		/// CreateSession refuses new sessions and an unhandled exception starts no further rebuild.
		/// </summary>
		private static bool serviceStopping = false;

		// these objects are all set once immediately on startup
		private static Environment serviceEnvironment;
		private static Package servicePackage;
		private static System.Reflection.Assembly serviceModelAssembly;
		private static bool servicingIxdevexPackage;

		// The Main method is the real entry point of the server, so
		// that is where Main begins execution.  
		public static void Main(string[] args) {
			string serviceName = args.Length > 0 ? args[0] : String.Empty;
			try {
				ExecutionContext.Location = ExecutionContext.Locations.Server;
				Logger.LoggerLevel = System.Diagnostics.TraceLevel.Verbose;
				Logger.LogInfo("Starting Ixdevex Server: " + serviceName);
				// Both handlers are attached before any startup step that can throw.
				AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
				AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);

				// start establishing the server
				if (String.IsNullOrEmpty(serviceName))
					throw new ArgumentException("No service name supplied");
				// The split is at the first dot, so "a.b.c" gives environment "a" and package name
				// "b.c". A name with no dot is rejected.
				int index = serviceName.IndexOf(".");
				if (index < 0)
					throw new ArgumentException("Service name has incorrect format");
				string environmentName = serviceName.Substring(0, index);
				string packageName = serviceName.Substring(index + 1);
				System.Reflection.Assembly pAssembly = typeof(Persistent).Assembly;
				UserInterface ui = new LoggingUserInterface();
				// The system session is created with the Persistent assembly and a logging UI,
				// then logged in with the current user's credentials before the environment is
				// looked up.
				systemSession = DbaSession.StartNewSession(ui, pAssembly);
				Operation.Login.Execute(null, null, Credentials.CurrentUserCredentials());
				serviceEnvironment = The.Domain.Environments[environmentName];
				// A missing environment and a missing package both leave servicePackage null, so
				// both give the same error.
				servicePackage = serviceEnvironment == null ? null : serviceEnvironment.AvailablePackages[packageName];
				if (servicePackage == null) 
					throw new ArgumentException("Service name does not indicate available package");

				systemSession.CurrentEnvironment = serviceEnvironment;
				// The built-in package uses the Persistent assembly as its model, so only other
				// packages have their model and controller loaded. The model assembly chosen here
				// is the one each client session is later started with.
				servicingIxdevexPackage = (servicePackage == The.Domain.IxdevexPackage);
				if (servicingIxdevexPackage)
					serviceModelAssembly = pAssembly;
				else {
					serviceModelAssembly = servicePackage.Model.Load();
					servicePackage.Controller.Load();
				}
				string prefix = Utl.ServerUri(null, serviceEnvironment, servicePackage);
				connection = new HttpServerConnection(prefix, new Receive(Receive), systemSession.StartContext);
			} catch (Exception exception) {
				Logger.LogError("Failed to start Ixdevex Server: {0}.\n{1}\n", serviceName, Utl.ExceptionText(exception, true));
				// On failure the connection is closed only if its constructor had returned. The
				// log is then written to file and the domain is unloaded.
				if (connection != null)
					connection.Close();
				Logger.WriteLogToFile();
				AppDomain.Unload(System.Threading.Thread.GetDomain());
			}
		}

		private static void CurrentDomain_DomainUnload(object sender, EventArgs e) {
			serviceStopping = true;
			if (systemSession != null)
				systemSession.SessionIsEnding = true;

			Logger.LogInfo("Stopping Ixdevex Server: " 
				+ (connection == null ? "<no connection>" : connection.Name));
			// The running sessions are read once, and both loops below walk this same list.
			System.Collections.Generic.List<Session> sessions = Session.RunningSessions;

			// first loop - set messages in all user sessions, disable them
			foreach (DbaSession session in sessions) {
				// ignore system session
				if (session == systemSession)
					continue;
				// Each session's own context is made current before that session is preempted. An
				// exception from one session is swallowed so the rest still get the message.
				Session.SessionThreadContext = session.StartContext;
				// give sessions that have active server connections a chance to end nicely
				try {
					session.PreemptEndSession("The server is stopping.  "
						+ "Unfortunately, this '" + servicePackage.FriendlyName + "' session must terminate.");
				} catch {
				}
			}

			// wait for the sessions to end
			System.Threading.Thread.Sleep(Settings.ServerStopDelay);

			// second loop - now force close all user sessions
			foreach (DbaSession session in sessions) {
				// ignore system session
				if (session == systemSession)
					continue;
				// After the ServerStopDelay pause, any long-poll contexts a user session still
				// holds are answered with exit responses.
				try {
					connection.CloseOpenContexts(session);
				} catch {
				}
			}
			// close the system session as well, now all others are gone
			if (systemSession != null) {
				// The system session ends last, with no message, once the user sessions have been
				// dealt with.
				Session.SessionThreadContext = systemSession.StartContext;
				try {
					systemSession.PreemptEndSession(null);
				} catch {
				}
			}

			if (connection != null)
				connection.Close();
		}

		/// <summary>
		/// Any exception from dispatching becomes an error Message, so the connection always gets a
		/// reply back.
		/// </summary>
		private static Message Receive(Message message) {
			Message response;
			try {
				response = HandleMessage(message);
			} catch (Exception ex) {
				response = connection.ErrorMessage(ex, ErrorLocation.Server);
			}
			return response;
		}

		private static Message HandleMessage(Message message) {
			Message response;
			// Message types not listed here fall to the default branch and get an error reply
			// rather than an exception. A Null message is a ping and is answered with a bare
			// Logged message.
			switch (message.MessageType) {
				case MessageType.ObjectRetrieval:
				case MessageType.RetrieveAssociation:
				case MessageType.RetrieveMembers:
				case MessageType.RetrieveClass:
				case MessageType.RetrievePackage:
					response = ObjectRetriever.HandleMessage(message);
					break;
				case MessageType.OpenContext:
				case MessageType.OpenContextExit:
					response = Operation.HandleOperationMessage(message);
					break;
				case MessageType.Null: // ping
					response = new Message(MessageType.Logged);
					break;
				case MessageType.StartSession:
					response = CreateSession(message);
					break;
				case MessageType.UpdatePropagations:
					response = UpdateObjects(message);
					break;
				default:
					response = connection.ErrorMessage("Invalid message type received by server: ", "" + message, ErrorLocation.Server);
					break;
			}
			return response;
		}

		/// <summary>
		/// Reads every object left in the message, then runs a Save in the active session. The
		/// save's ExecutionResult is appended to a Logged reply, so its outcome reaches the client
		/// inside the reply.
		/// </summary>
		private static Message UpdateObjects(Message message) {
			DbaSession session = DbaSession.ActiveDbaSession;
			while (message.HasAvailable) {
				message.ReadObject(true, null, null, null, true);
			}
			ExecutionResult result;
			session.StartExecution(Operation.Save, null, null, out result);
			Message response = new Message(MessageType.Logged);
			result.AppendToMessage(response);
			return response;
		}

		/// <summary>
		/// Logs the exception and, unless a stop or a rebuild is already under way, rebuilds the
		/// connection.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			System.Exception exception = e.ExceptionObject as System.Exception;
			Logger.LogError("Unhandled exception in Server: {0}\n{1}",
				connection == null ? "<no connection>" : connection.Name,
				Utl.ExceptionText(exception, true));
			if (!serviceStopping) {
				RecreateConnection();
			}
		}

		private static void RecreateConnection() {
			// The rebuild is handed to systemSession.CallConcurrent. serviceStopping is set at its
			// start and cleared only after the old connection is closed, so StartSession requests
			// arriving in between are refused.
			systemSession.CallConcurrent(new Work(
				delegate() {
					Logger.LogInfo("Recreating Server connection.");
					serviceStopping = true;

					// first loop in this thread so we finish sessing out user sessions
					foreach (DbaSession session in Session.RunningSessions) {
						// ignore system session
						if (session == systemSession)
							continue;
						Session.SessionThreadContext = session.StartContext;
						// give sessions that have active server connections a chance to end nicely
						try {
							session.PreemptEndSession("The server has encountered a problem and must restart.  "
								+ "This session must terminate, but you can try and connect again in a few seconds");
						} catch {
						}
					}

					// second we then finish the system session
					Session.SessionThreadContext = systemSession.StartContext;
					if (connection != null)
						connection.Close();
					serviceStopping = false;
					// The new connection is built with the same prefix, worked out from the fields
					// Main set, and with the same Receive delegate.
					string prefix = Utl.ServerUri(null, serviceEnvironment, servicePackage);
					connection = new HttpServerConnection(prefix, new Receive(Receive), systemSession.StartContext);
					Logger.LogInfo("Server connection recreated");
				}
			));
		}

		private static Message CreateSession(Message message) {
			// Refused outright while serviceStopping is set.
			if (serviceStopping)
				return connection.ErrorMessage("Ixdevex Server is not accepting new connections", ErrorLocation.Server);
			Session.SessionThreadContext = systemSession.StartContext;
			// Both references are always read. They are resolved and compared with the serviced
			// package and environment only when serving a package other than the built-in one.
			Reference packageReference = message.ReadIReference();
			Reference environmentReference = message.ReadIReference();
			Package package;
			Environment environment;
			if (servicingIxdevexPackage) {
				package = servicePackage;
				environment = serviceEnvironment;
			} else {
				package = (Package) packageReference.DeReference(null);
				environment = (Environment) environmentReference.DeReference(null);
				if (package != servicePackage || environment != serviceEnvironment)
					return connection.ErrorMessage("This server does not service the requested package.", ErrorLocation.Server);
			}
			UserInterface ui = new ProxyUserInterface();
			// StartNewSession returns either a DbaSession or a string saying why it failed. That
			// string goes into the error reply.
			Object sessionOrString = DbaSession.StartNewSession(connection, ui, serviceModelAssembly, serviceEnvironment.Name);
			DbaSession session = sessionOrString as DbaSession;
			Message response = null;
			if (session != null) {
				// For packages other than the built-in one, the controller is initialised first. A
				// non-null reply from InitController is an error, and the new session is then
				// discarded instead of being returned.
				if (!servicingIxdevexPackage)
					response = InitController(servicePackage, session);
				if (response != null)
					session.DiscardSession();
				else {
					// On success the reply carries the session's saved state, plus the live
					// Internet publication when serving the built-in package. The system context
					// is then made current again.
					response = new Message(MessageType.UpdatePropagations);
					session.SaveToMessage(response);
					if (servicingIxdevexPackage) {
						// Send Publications for InternetMappingRoot / Internet classes.
						response.Append(Internet.LiveInternet);
					}
					Session.SessionThreadContext = systemSession.StartContext;
				}
			} else {
				response = connection.ErrorMessage("Could not create the new session in the Server",
					(string) sessionOrString, ErrorLocation.Server);
			}
			return response;
		}

		/// <summary>
		/// Looks up a type named InitialiseController in the package's controller and calls its
		/// static InitController with the session. It returns null on success, and an error Message
		/// when the type or method is missing or the call throws. An exception thrown inside
		/// InitController reaches the catch wrapped by reflection in a TargetInvocationException.
		/// </summary>
		private static Message InitController(Package package, Session session) {
			System.Reflection.MethodInfo initControllerMethod = null;
			System.Type initialiseControllerType = package.Controller.FindType("InitialiseController");
			if (initialiseControllerType != null)
				initControllerMethod = initialiseControllerType.GetMethod("InitController");
			if (initControllerMethod == null)
				return connection.ErrorMessage("No 'InitController' method could be found for the package", ErrorLocation.Server);
			try {
				initControllerMethod.Invoke(null, new object[] { session });
				return null;
			} catch (Exception ex) {
				return connection.ErrorMessage(ex, ErrorLocation.Server);
			}
		}

		private static bool InternetSerialiserFilter(bool association, IClassified target, Persistent parent, Persistent root) {
			if (association)
				return true;
			bool include = (target is Domain && target != The.Domain)
			             || target.Class.ClassFlagSet.AnyClear(ModelFlags.BuiltInClass)
			             || target is EntryPoint || target is Module;
			return !include;
		}

		private static bool PackageSerialiserFilter(bool association, IClassified target, Persistent parent) {
			return association
			    || target.Class.ClassFlagSet.AllSet(ModelFlags.BuiltInClass);
		}

	}
}
