/*
 * Runs named operations from messages and answers object requests. Each Operation registers itself
 * by name when constructed; HandleOperationMessage reads an operation name, target and argument,
 * runs the operation inside a session execution and answers with the result and the return value.
 * ObjectRetriever answers retrieval requests with objects in full, and TreeDeserialiser reads one
 * object from a message.
 */
using System;
using System.Collections.Generic;

namespace Ixdevex {
	// A named piece of work; a package's controller makes its own.
	public class Operation {
		private static readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();
		private readonly Func<object, object, object, object> body;

		public static readonly Operation Login = new Operation("Login", (target, context, argument) => {
			// The argument must be Credentials; the user name goes to the thread's current
			// session.
			DbaSession.ActiveDbaSession.User = ((Credentials) argument).UserName;
			return null;
		});
		// The work is done by the end of the execution, which saves.
		public static readonly Operation Save = new Operation("Save", (target, context, argument) => null);

		public Operation(string name, Func<object, object, object, object> body) {
			Name = name;
			this.body = body;
			// A later operation with the same name replaces the earlier one in the table.
			lock (operations)
				operations[name] = this;
		}

		public string Name { get; private set; }

		public object Execute(object target, object context, object argument) {
			return body(target, context, argument);
		}

		// OpenContext: the operation's name, its target and argument; OpenContextExit ends the session.
		public static Message HandleOperationMessage(Message message) {
			DbaSession session = DbaSession.ActiveDbaSession;
			if (message.MessageType == MessageType.OpenContextExit) {
				session.DiscardSession();
				// The exit answer carries an empty body.
				return new Message(MessageType.Logged);
			}
			string name = message.ReadString();
			Operation operation;
			lock (operations)
				operations.TryGetValue(name, out operation);
			if (operation == null)
				throw new ArgumentException("No operation named " + name);
			// Read in the order the message holds them: name, target reference, argument variant.
			IClassified target = message.ReadIClassified();
			object argument = message.ReadVariant();
			ExecutionResult result;
			object returned = session.StartExecution(operation, target, argument, out result);
			Message response = new Message(MessageType.Logged);
			result.AppendToMessage(response);
			// The return value must be a type that AppendVariant accepts.
			response.AppendVariant(returned);
			return response;
		}
	}

	public static class ObjectRetriever {
		public static Message HandleMessage(Message message) {
			// The response takes the request's type; a type not handled below gets an empty body.
			Message response = new Message(message.MessageType);
			switch (message.MessageType) {
				case MessageType.ObjectRetrieval:
					while (message.HasAvailable)
						response.Append((Persistent) message.ReadIClassified());
					break;
				case MessageType.RetrieveAssociation:
					IClassified owner = message.ReadIClassified();
					// The owner's property named next in the body; a null value writes a null
					// reference.
					response.Append((Persistent) owner.GetType().GetProperty(message.ReadString()).GetValue(owner, null));
					break;
				case MessageType.RetrieveMembers:
					foreach (IClassified member in (IIxdevexList) message.ReadIClassified())
						response.Append((Persistent) member);
					break;
				case MessageType.RetrieveClass:
					// An unknown class name gives a null reference.
					response.Append(ObjectClass.Find(message.ReadString()));
					break;
				case MessageType.RetrievePackage:
					Package package = (Package) message.ReadIClassified();
					response.Append(package);
					response.Append(package.Model);
					response.Append(package.Controller);
					break;
			}
			return response;
		}
	}

	public static class TreeDeserialiser {
		public static object Deserialise(Message message) {
			return message.ReadObject(false, null, null);
		}
	}
}
