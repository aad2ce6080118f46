using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace Ixdevex.Server {
	// The HttpServerConnection class uses the .NET library support for Hypertext Transfer
	// Protocol listeners.  This is a nice powerful feature that provides for a lot of the
	// low level TCP/IP stuff and maintaining connections, etc.  One thing is doesn't support
	// is Microsoft Windows before XP SP2 and Windows Server 2003, or the equivalents from
	// other vendors.
	internal class HttpServerConnection : Connection {
		private const int ConnectionInvalid = 1229;
		private HttpListener listener;
		private Thread listenerThread;
		private Thread expiryThread;
		private static MessageType lastMessageType;

		internal HttpServerConnection(string prefix, Receive receive, SessionThreadContext threadContext) : 
				base(prefix, receive, threadContext) {
			if (!HttpListener.IsSupported)
				throw new NotSupportedException("Windows XP SP2, Server 2003 or later is required for Ixdevex Servers.");
			Logger.LogInfo("Creating server connection: " + prefix);
			// The .NET HttpListener class is somewhat lot fancier than the TCP/IP support we
			// had built, but still mostly has to be set up from the main thread.  Therefore,
			// we create our own thread and send it off to handle the listening to HTTP messages.
			// Since thread have a name and this class can create two - a listener and an expiry
			// thread - we want to make naming easier, so create a short name.
			string shortName = GetShortName(prefix);
			listenerThread = new System.Threading.Thread(new ThreadStart(ListenForRequests));
			listenerThread.Name = shortName + "Listen";
			listenerThread.Start();
			// We also set up a thread for checking for inactive sessions (ones where the client
			// side has died without telling us.  Sockets would sense this, but not HTTP
			expiryThread = new System.Threading.Thread(new ThreadStart(ExpiryChecker));
			expiryThread.IsBackground = true;
			expiryThread.Name = shortName + "Expiry";
			expiryThread.Start();
		}

		// We are going to make a short string of the topic and environment parts of the
		// string.  This should be enough to identify the issue in the debugger threads pane.
		private string GetShortName(string prefix) {
			int lastSlash = prefix.LastIndexOf("/", prefix.Length - 2);
			int prevSlash = prefix.LastIndexOf("/", lastSlash - 1);
			return prefix.Substring(prevSlash + 1, 4) + "_" + prefix.Substring(lastSlash + 1, 4) + "_";
		}

		// Loop around, reading one message at a time, handling it and starting to listen for the
		// next request again.
		private void ListenForRequests() {
			Session.SessionThreadContext = SessionThreadContext;
			do {
				try {
					// new listener, because once it has stopped it won't restert
					listener = new HttpListener();
					listener.Prefixes.Add(Address);
					listener.Start();
					State = ConnectionState.Listening;
					Logger.LogInfo("Server Listening to " + Address);
					Ixdevex.Util.Sync sync = new Ixdevex.Util.Sync();
					while (State != ConnectionState.Shutdown) {
						try {
							sync.Reset();
							listener.BeginGetContext(new AsyncCallback(ListenerCallBack), sync);
							sync.Wait();
						} catch (HttpListenerException ex) {
							if (State == ConnectionState.Shutdown) {
								break;
							}
							if (ex.ErrorCode == ConnectionInvalid)
								Logger.LogVerbose("Server Request Aborted.");
							else
								throw;
						}
					}  // end of the listen loop for this listener
				} catch (Exception ex) {
					Logger.LogError("ListenForRequests exception:\n\n{0}", Utl.ExceptionText(ex, true));
				} finally {
					try {
						if (listener.IsListening)
							listener.Stop();
						listener.Close();
					} catch {
					}
				}
			} while (State == ConnectionState.Listening); // try again unless shutting down
		}

		private void ListenerCallBack(IAsyncResult asynchronousResult) {
			// 1 - EndGetContext, and signal our outer looping process to wait for another message
			HttpListenerContext context = null;
			try {
				context = listener.EndGetContext(asynchronousResult);
			} catch (ObjectDisposedException) {
				// OK! - listener.Abort/Close() called in main thread
				return;
			} catch (Exception ex) {
				Logger.LogError("ListenerCallBack exception:\n\n{0}", Utl.ExceptionText(ex, true));
				return;
			} finally {
				((Ixdevex.Util.Sync) asynchronousResult.AsyncState).Signal();
			}
			// 2 - try to create a Message and handle it, but not inside finally
			try {
				HandleMessage(context);
			} catch (Exception ex) {
				Logger.LogError("HandleMessage exception:\n\n{0}", Utl.ExceptionText(ex, true));
			}
		}

		private void HandleMessage(HttpListenerContext context) {
			Stream stream = null;
			Message message = null;
			Session session = null;
			bool running = true;
			HttpListenerRequest request = null;
			try {
				request = context.Request;
				stream = request.InputStream;
				message = Message.Read(stream);
				stream.Close();
				stream = null;
				session = message.Session;
				if (session != null) {
					Session.SessionThreadContext = session.StartContext;
					running = session.Running;
					session.LastActivity = DateTime.Now;
				}
				Logger.LogVerbose("    -> S {0}  {1}", message, context.GetHashCode());
				if (message.IsRequest && State == ConnectionState.PerformingCleanup)	{
						SendExitResponse(context, session);
					return;
				}
			} catch (Exception ex) {
				Logger.LogError("Message read exception:\n{0}:\n\n{1}", message == null ? String.Empty : "" + message, 
					Utl.ExceptionText(ex, true));
				message = null;
				try {
					context.Response.Abort();
				} catch {}
			} finally {
				try {
					if (stream != null)
						stream.Close();
					stream = null;
				} catch {}
			}
			if (message == null)
				return;
			MessageType messageType = message.MessageType;
			lastMessageType = messageType;
			if (messageType == MessageType.RecordClientCallback) {
				OpenContext.CreateContext(context, session);
				// we won't send any reply til later
				return;  
			}
			bool reply = (session == null); // startSession special case
			Message responseMessage = null;
			bool postPone = false;
			if (message.IsResponse) {
				ReceiveResponse(message);
			} else {
				if (reply || message.Synchronous) {
					responseMessage = Receive(message);
					responseMessage.IsResponse = true;
				} else
					postPone = true;
			}
			if (responseMessage == null)
				responseMessage = new Message(MessageType.RunningProcess);
			responseMessage.RequestNumber = message.RequestNumber;
			responseMessage.Session = session;
			responseMessage.Context = context;
			DoSend(responseMessage);
			if (postPone)
				ReceiveRequest(message);

			if (!reply && !session.Running) {
				// To avoid dropping the connection ungracefully (with errors) to the client,
				// wait for a default time, then close any waiting long-poll requests which
				// are still pending on the multithread server over HTTP.
				System.Threading.Thread.Sleep(Settings.ServerStandardTimeout);
				CloseOpenContexts(session);
			}
		}

		internal void CloseOpenContexts(Session closingSession) {
			List<OpenContext> contextList = OpenContext.DiscardSession(closingSession);
			foreach (OpenContext context in contextList)
				SendExitResponse(context.Context, closingSession);
		}

		private void SendExitResponse(HttpListenerContext context, Session session) {
			Message responseMessage = new Message(MessageType.OpenContextExit);
			responseMessage.Session = session;
			responseMessage.IsResponse = true; // because sending a Send().
			responseMessage.Context = context;
			DoSend(responseMessage);
		}

		private void ExpiryChecker() {
			Session.SessionThreadContext = Session.StartContext;
			while (State != ConnectionState.Shutdown) {
				Thread.Sleep(1000);
				List<Session> sessions = Session.RunningSessions;
				List<Session> sessionsToClose = null;
				foreach (Session session in sessions) {
					if (session == Session) // system session
						continue;
					HttpListenerContext expired = OpenContext.FindExpired(session);
					if (expired != null) {
						MutationMessage message = new MutationMessage(MessageType.OpenContextExit);
						message.Session = session;
						message.IsResponse = false; // because sending a Send().
						message.Context = expired;
						session.CallConcurrent<Message>(DoSend, message);
					}
					int noActivity = (int) (DateTime.Now - session.LastActivity).TotalMilliseconds;
					if (!OpenContext.ContainsContext(session) 
							&& noActivity > Settings.ServerSessionActivityTimeout) {
						if (sessionsToClose == null)
							sessionsToClose = new List<Session>();
						sessionsToClose.Add(session);
					}
				}
				Execution execution;
				if (sessionsToClose != null) {
					execution = Session.StartExecution();
					foreach (Session session in sessionsToClose)
						session.DiscardSession();
					ExecutionResult result = Session.EndExecution(execution);
					if (result.IsException)
						Session.UI.ReportError(result.SimpleMessage, result.DetailMessage);
				}
			}
		}

		internal override void DoSend(Message message) {
			HttpListenerContext context = (HttpListenerContext) message.Context;
			// Some responses are generated in a separate Thread (such as continuations
			// of Async messages like timers, which would block forever if they used the
			// main processing thread), which therefore call send, but without this 
			// stuff set in the response.
			if (context == null)
				context = OpenContext.FindContext(message.Session, Settings.ServerStandardTimeout);
			if (context == null) {
				Logger.LogError("No context found to send: {0}", message);
				return;
			}
			Logger.LogVerbose("    <- S {0}", message);
			Stream stream = null;
			HttpListenerResponse response = null;
			try {
				response = context.Response;
				response.ContentType = "application/octet-stream";
				response.ContentLength64 = message.Length;
				stream = response.OutputStream;
				message.Write(stream);
				stream.Close();
				stream = null;
				response.Close();
				response = null;
			} catch (Exception ex) {
				if (ex is HttpListenerException && ((HttpListenerException) ex).ErrorCode == ConnectionInvalid) {
					if (message.MessageType != MessageType.OpenContextExit)
						Logger.LogError("Connection invalid at server for session: {0}", 
							message.Session == null ? 0 : message.Session.ObjectNumber);
				} else if (State == ConnectionState.Listening) {
					Logger.LogError("Server sender exception:\n{0}:\n\n{1}", message == null ? String.Empty : "" + message, 
						Utl.ExceptionText(ex, true));
				}
				try {
					response.Abort();
				} catch {}
			} finally {
				try {
					if (stream != null)
						stream.Close();
					if (response != null)
						response.Close();
				} catch {}
			}
		}

		internal override void Close() {
			State = ConnectionState.PerformingCleanup;
			Logger.LogInfo("Closing server connection: " + Name);
			foreach (Session session in Session.RunningSessions)
				CloseOpenContexts(session);
			State = ConnectionState.Shutdown;
			listener.Close();
			Thread.Sleep(Settings.ServerStopDelay);
			listenerThread.Join(100);
			if (listenerThread.IsAlive)
				listenerThread.Abort();
			expiryThread.Join(100);
			if (expiryThread.IsAlive)
				expiryThread.Abort();
			base.Close();
			Logger.LogInfo("Closed server connection: " + Name);
		}
	}
}
