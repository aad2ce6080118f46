/*
 * Carries requests and replies over a connection whose transport a subclass supplies through
 * DoSend. Send numbers each outgoing request, parks a Waiter under that number and blocks until
 * ReceiveResponse finds the Waiter, stores the reply and signals it. Incoming requests go through
 * Receive, which sets the thread's session context before calling the handler, and ReceiveRequest
 * sends the handler's result back under the request's number and session.
 */
using System;
using System.Collections.Generic;
using Ixdevex.Util;

namespace Ixdevex {
	public abstract class Connection {
		private readonly Receive receive;
		/// <summary>
		/// Waiters by request number; only Send adds and removes them.
		/// </summary>
		private readonly Dictionary<int, Waiter> waiting = new Dictionary<int, Waiter>();
		private int lastRequestNumber;

		private class Waiter {
			internal readonly Sync Sync = new Sync();
			internal Message Reply;
		}

		protected Connection(string address, Receive receive, SessionThreadContext sessionThreadContext) {
			Address = address;
			this.receive = receive;
			SessionThreadContext = sessionThreadContext;
		}

		public string Address { get; private set; }
		public string Name { get { return Address; } }
		public ConnectionState State { get; protected set; }
		public SessionThreadContext SessionThreadContext { get; private set; }
		public Session Session { get { return SessionThreadContext.Session; } }

		// Handles a message under its session's context (none for a message of no session).
		public Message Receive(Message message) {
			Session session = message.Session;
			// The context is thread-static, so the handler runs as the message's session, and a
			// session-less message clears whatever an earlier message left on this thread.
			Session.SessionThreadContext = session == null ? null : session.StartContext;
			return receive(message);
		}

		// A request to the client of the current session; returns its reply.
		public Message Send(Message message) {
			Waiter waiter = new Waiter();
			lock (waiting) {
				// Numbered under the lock so concurrent sends on one connection never share a
				// number.
				message.RequestNumber = ++lastRequestNumber;
				waiting[message.RequestNumber] = waiter;
			}
			// The session comes from the calling thread's context, not from this connection's
			// Session property.
			message.Session = Session.SessionThreadContext.Session;
			try {
				DoSend(message);
				if (!waiter.Sync.Wait(Settings.ServerSessionActivityTimeout))
					throw new TimeoutException("No reply from the client to " + message);
				return waiter.Reply;
			} finally {
				lock (waiting)
					waiting.Remove(message.RequestNumber);
			}
		}

		protected void ReceiveResponse(Message message) {
			Waiter waiter;
			lock (waiting)
				waiting.TryGetValue(message.RequestNumber, out waiter);
			if (waiter == null) {
				Logger.LogError("No request waits for {0}", message);
				return;
			}
			// Reply is set before Signal so that Send, once woken, returns it.
			waiter.Reply = message;
			waiter.Sync.Signal();
		}

		// A request that was answered RunningProcess: its response goes through a callback.
		protected void ReceiveRequest(Message message) {
			Message response = Receive(message);
			response.IsResponse = true;
			response.RequestNumber = message.RequestNumber;
			response.Session = message.Session;
			response.Context = null;
			DoSend(response);
		}

		public void CheckForError(string what, Message reply) {
			// Reads the simple and detail strings that ErrorMessage writes first, so call this
			// before reading anything else from the reply.
			if (reply.MessageType == MessageType.Error)
				throw new InvalidOperationException(what + " failed at the client: " + reply.ReadString() + "\n" + reply.ReadString());
		}

		public Message ErrorMessage(Exception exception, ErrorLocation location) {
			return ErrorMessage(exception.GetBaseException().Message, Utl.ExceptionText(exception, true), location);
		}

		public Message ErrorMessage(string simple, ErrorLocation location) {
			return ErrorMessage(simple, null, location);
		}

		public Message ErrorMessage(string simple, string detail, ErrorLocation location) {
			Message message = new Message(MessageType.Error);
			message.Append(simple);
			message.Append(detail);
			// Body layout: simple text, detail (may be null), then the location as an int.
			message.Append((int) location);
			return message;
		}

		internal abstract void DoSend(Message message);

		internal virtual void Close() {
			State = ConnectionState.Shutdown;
		}
	}
}
