using System;

namespace Ixdevex.Tests {
	// This assembly is package Tests too: the server runs this controller for each new session.
	public static class InitialiseController {
		public static void InitController(Session session) {
			new Operation("Greet", (target, context, argument) => "Hello " + argument);
			new Operation("Fail", (target, context, argument) => { throw new InvalidOperationException("Failed on purpose"); });
		}
	}
}
