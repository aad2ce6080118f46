using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Ixdevex.Server {
	// The callback requests clients hold open, each with its session and the time it came.
	internal class OpenContext {
		private static readonly List<OpenContext> contexts = new List<OpenContext>();
		private readonly Session session;
		private readonly DateTime time = DateTime.Now;

		private OpenContext(HttpListenerContext context, Session session) {
			Context = context;
			this.session = session;
		}

		internal HttpListenerContext Context { get; private set; }

		internal static void CreateContext(HttpListenerContext context, Session session) {
			lock (contexts) {
				contexts.Add(new OpenContext(context, session));
				Monitor.PulseAll(contexts);
			}
		}

		// Takes one of the session's contexts, waiting up to the timeout for one to come.
		internal static HttpListenerContext FindContext(Session session, int timeout) {
			DateTime until = DateTime.Now.AddMilliseconds(timeout);
			lock (contexts) {
				OpenContext found;
				while ((found = contexts.Find(c => c.session == session)) == null) {
					int left = (int) (until - DateTime.Now).TotalMilliseconds;
					if (left <= 0)
						return null;
					Monitor.Wait(contexts, left);
				}
				contexts.Remove(found);
				return found.Context;
			}
		}

		// Takes one of the session's contexts held longer than the standard timeout.
		internal static HttpListenerContext FindExpired(Session session) {
			lock (contexts) {
				OpenContext found = contexts.Find(c => c.session == session 
					&& (DateTime.Now - c.time).TotalMilliseconds > Settings.ServerStandardTimeout);
				contexts.Remove(found);
				return found == null ? null : found.Context;
			}
		}

		internal static bool ContainsContext(Session session) {
			lock (contexts)
				return contexts.Exists(c => c.session == session);
		}

		internal static List<OpenContext> DiscardSession(Session session) {
			lock (contexts) {
				List<OpenContext> found = contexts.FindAll(c => c.session == session);
				contexts.RemoveAll(c => c.session == session);
				return found;
			}
		}
	}
}
