/*
 * Builds and reads the messages that travel between client and server and that make up the
 * database file. A message is a header plus a memory-stream body: Append methods add typed values,
 * Read methods take them back in the same order, and Write and Read move the whole message to and
 * from a stream. Objects go as references (class name and number) or in full (reference, then each
 * stored property), and reading resolves references against the session's database, creating
 * objects that are not there yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Ixdevex {
	// A header (type, response flag, request number, synchronous flag, session number) and a body
	// that the handlers read once the session's context is set.
	public class Message {
		/// <summary>
		/// Type, request number, session number and body length take 4 bytes each and the two flags
		/// 1 byte each: 4+1+4+1+4+4 = 18.
		/// </summary>
		private const int HeaderLength = 18;
		/// <summary>
		/// Writer and reader share this stream's position, so a message is either built by
		/// appending or read from the start, not both at once.
		/// </summary>
		private readonly MemoryStream body = new MemoryStream();
		private readonly BinaryWriter writer;
		private readonly BinaryReader reader;
		private int sessionNumber;

		public Message(MessageType messageType) {
			MessageType = messageType;
			Synchronous = true;
			writer = new BinaryWriter(body);
			reader = new BinaryReader(body);
		}

		public MessageType MessageType { get; private set; }
		public bool IsResponse { get; set; }
		public bool IsRequest { get { return !IsResponse; } }
		public int RequestNumber { get; set; }
		public bool Synchronous { get; set; }
		// The HttpListenerContext that answers this message; not sent.
		public object Context { get; set; }

		public Session Session {
			// Zero means no session; the number of a session no longer running also gives null.
			get { return sessionNumber == 0 ? null : Session.RunningSessions.Find(s => s.ObjectNumber == sessionNumber); }
			set { sessionNumber = value == null ? 0 : value.ObjectNumber; }
		}

		public long Length { get { return HeaderLength + body.Length; } }
		public bool HasAvailable { get { return body.Position < body.Length; } }

		public static Message Read(Stream stream) {
			BinaryReader input = new BinaryReader(stream);
			Message message = new Message((MessageType) input.ReadInt32());
			message.IsResponse = input.ReadBoolean();
			message.RequestNumber = input.ReadInt32();
			message.Synchronous = input.ReadBoolean();
			message.sessionNumber = input.ReadInt32();
			int length = input.ReadInt32();
			byte[] bytes = input.ReadBytes(length);
			// ReadBytes returns fewer bytes at the end of the stream, which is caught here.
			if (bytes.Length != length)
				throw new EndOfStreamException("Message cut short");
			message.body.Write(bytes, 0, length);
			// Rewound so the first read starts at the body's first byte.
			message.body.Position = 0;
			return message;
		}

		public void Write(Stream stream) {
			BinaryWriter output = new BinaryWriter(stream);
			output.Write((int) MessageType);
			output.Write(IsResponse);
			output.Write(RequestNumber);
			output.Write(Synchronous);
			output.Write(sessionNumber);
			output.Write((int) body.Length);
			// GetBuffer with the body length writes only what was appended, whatever the stream's
			// position.
			output.Write(body.GetBuffer(), 0, (int) body.Length);
			output.Flush();
		}

		public override string ToString() {
			return MessageType + (IsResponse ? " response " : " request ") + RequestNumber + " session " + sessionNumber;
		}

		public void Append(string value) {
			// A leading flag tells null from an empty string.
			writer.Write(value != null);
			if (value != null)
				writer.Write(value);
		}

		public void Append(int value) { writer.Write(value); }
		public void Append(float value) { writer.Write(value); }
		public void Append(bool value) { writer.Write(value); }

		public void Append(byte[] value) {
			// Length -1 stands for null, 0 for an empty array.
			writer.Write(value == null ? -1 : value.Length);
			if (value != null)
				writer.Write(value);
		}

		public string ReadString() { return reader.ReadBoolean() ? reader.ReadString() : null; }
		public int ReadInt32() { return reader.ReadInt32(); }
		public float ReadSingle() { return reader.ReadSingle(); }
		public bool ReadBoolean() { return reader.ReadBoolean(); }

		public byte[] ReadBytes() {
			int length = reader.ReadInt32();
			return length < 0 ? null : reader.ReadBytes(length);
		}

		public void AppendSerialised(object value) {
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, value);
			Append(stream.ToArray());
		}

		// A reference: the class name (null for none) and the object number.
		public void AppendIClassified(IClassified value) {
			// A null object is only the false flag, with no number; a provisional object goes with
			// number 0.
			Append(value == null ? null : value.Class.Name);
			if (value != null)
				Append(value.ObjectNumber);
		}

		public IClassified ReadIClassified() {
			// Reads against the current thread's database without registering anything new.
			return ReadReference(DatabaseOf(null), false);
		}

		public Reference ReadIReference() {
			string className = ReadString();
			// Names the object without resolving it.
			return className == null ? null : new Reference(className, ReadInt32());
		}

		public void AppendVariant(object value) {
			// One tag byte, then the value: 0 null, 1 string, 2 int, 3 bool, 4 float, 5 reference.
			// Any other type must be IClassified, else the cast throws.
			if (value == null)
				writer.Write((byte) 0);
			else if (value is string) {
				writer.Write((byte) 1);
				Append((string) value);
			} else if (value is int) {
				writer.Write((byte) 2);
				Append((int) value);
			} else if (value is bool) {
				writer.Write((byte) 3);
				Append((bool) value);
			} else if (value is float) {
				writer.Write((byte) 4);
				Append((float) value);
			} else {
				writer.Write((byte) 5);
				AppendIClassified((IClassified) value);
			}
		}

		public object ReadVariant() {
			return ReadVariant(DatabaseOf(null), false);
		}

		// The object in full: its reference, then its values in its class's order; a list is its
		// reference, its count and its members' references.
		public void Append(Persistent value) {
			AppendIClassified(value);
			if (value == null)
				return;
			// Properties go in Class.Properties order, which the reader must follow exactly.
			foreach (var property in value.Class.Properties) {
				object item = property.GetValue(value, null);
				IIxdevexList list = item as IIxdevexList;
				if (list == null) {
					AppendVariant(item);
					continue;
				}
				// A list goes inline as its reference, a count and member references; the members
				// themselves are not written.
				AppendIClassified(list);
				Append(list.Count);
				foreach (IClassified member in list)
					AppendIClassified(member);
			}
		}

		// Reads an object into the anchor, the object of its number, or a new one. An object the
		// database already has takes the values only when refreshing; a provisional anchor takes the
		// number it comes back with when anchorWasProvisional says so.
		public Persistent ReadObject(bool refreshing, Persistent anchor, bool? anchorWasProvisional, Session session = null, bool addMissing = false) {
			return ReadObjectInto(refreshing, anchor, anchorWasProvisional, DatabaseOf(session), addMissing);
		}

		internal Persistent ReadObjectInto(bool refreshing, Persistent anchor, bool? anchorWasProvisional, Database database, bool addMissing) {
			string className = ReadString();
			if (className == null)
				return null;
			int number = ReadInt32();
			// Only without an anchor is the database asked whether the object already exists.
			IClassified existing = anchor == null && number != 0 && database != null ? database.Find(number) : null;
			Persistent target = anchor ?? (Persistent) (existing ?? Resolve(className, number, database, addMissing));
			if (anchor != null && anchorWasProvisional == true)
				Number(anchor, number, database, true);
			// Anchors and new objects always take the values; an object already held takes them
			// only when refreshing.
			bool apply = refreshing || existing == null;
			foreach (var property in target.Class.Properties) {
				if (!typeof(IIxdevexList).IsAssignableFrom(property.PropertyType)) {
					// Read even when not applied, so the stream stays in step for the next
					// property.
					object value = ReadVariant(database, addMissing);
					if (apply)
						property.SetValue(target, value, null);
					continue;
				}
				// The list's class name is not needed, since the target's own list is filled.
				ReadString();
				int listNumber = ReadInt32();
				List<IClassified> members = new List<IClassified>();
				for (int count = ReadInt32(); count > 0; count--)
					members.Add(ReadReference(database, addMissing));
				if (!apply)
					continue;
				IIxdevexList list = (IIxdevexList) property.GetValue(target, null);
				// Filled in place, so the list object the target holds stays the same.
				list.Clear();
				foreach (IClassified member in members)
					list.Add(member);
				Number(list, listNumber, database, addMissing);
			}
			return target;
		}

		// The session's database (null: the current session's); none without a session.
		internal static Database DatabaseOf(Session session) {
			// No current session, or one that is not a DbaSession, gives no database.
			DbaSession dbaSession = (session ?? DbaSession.ActiveDbaSession) as DbaSession;
			return dbaSession == null ? null : dbaSession.Database;
		}

		private IClassified ReadReference(Database database, bool addMissing) {
			string className = ReadString();
			return className == null ? null : Resolve(className, ReadInt32(), database, addMissing);
		}

		private object ReadVariant(Database database, bool addMissing) {
			switch (reader.ReadByte()) {
				case 0: return null;
				case 1: return ReadString();
				case 2: return ReadInt32();
				case 3: return ReadBoolean();
				case 4: return ReadSingle();
				// Tag 5, and any other byte, is read as a reference.
				default: return ReadReference(database, addMissing);
			}
		}

		// The object of that number in the database, else a new one of the class, which is added
		// when asked.
		private static IClassified Resolve(string className, int number, Database database, bool addMissing) {
			// Number 0 or no database always yields a new object.
			IClassified found = number == 0 || database == null ? null : database.Find(number);
			if (found != null)
				return found;
			ObjectClass objectClass = ObjectClass.Find(className);
			// ObjectClass.Find searches only Ixdevex.dll and the current session's model.
			if (objectClass == null)
				throw new ArgumentException("Unknown class: " + className);
			found = objectClass.CreateInstance();
			Number(found, number, database, addMissing);
			return found;
		}

		private static void Number(IClassified item, int number, Database database, bool addMissing) {
			// Registered only when asked, so that later lookups return this instance; otherwise it
			// just takes the number.
			if (number != 0 && database != null && addMissing)
				database.Register(item, number);
			else if (number != 0)
				Database.SetNumber(item, number);
		}
	}

	public class MutationMessage : Message {
		public MutationMessage(MessageType messageType) : base(messageType) {
		}
	}

	public class Reference {
		public Reference(string className, int number) {
			ClassName = className;
			Number = number;
		}

		public string ClassName { get; private set; }
		public int Number { get; private set; }

		public IClassified DeReference(Session session) {
			Database database = Message.DatabaseOf(session);
			// Looks up the number only; the class name is not checked.
			return database == null ? null : database.Find(Number);
		}
	}
}
