/*
 * Keeps one object graph per database file, rooted at the Domain, and loads or writes it as a
 * single Message. Open returns one Database per file name, building it on first use; the
 * constructor reads every object back and registers each under its number, or creates and saves a
 * starting domain when the file is absent. Save walks everything reachable from the Domain,
 * numbering new objects as it goes, and rewrites the whole file. ConnectParameterSet turns a
 * database name into that file's path through the current user's registry.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Ixdevex {
	// One file of objects in Message's object format: everything reachable from the Domain, the
	// Domain first. A process holds one open copy of each database.
	internal class Database {
		private static readonly Dictionary<string, Database> open = new Dictionary<string, Database>();
		private readonly Dictionary<int, IClassified> objects = new Dictionary<int, IClassified>();
		private readonly string fileName;
		/// <summary>
		/// Highest number registered; new objects are numbered after it.
		/// </summary>
		private int lastNumber;

		// The database opened first in this process, which the server's client sessions share.
		internal static Database First { get; private set; }
		internal Domain Domain { get; private set; }

		internal static Database Open(ConnectParameterSet parameters) {
			lock (open) {
				Database database;
				// A second Open of the same file name returns the instance already loaded.
				if (!open.TryGetValue(parameters.FileName, out database)) {
					database = new Database(parameters.FileName);
					open[parameters.FileName] = database;
					if (First == null)
						First = database;
				}
				return database;
			}
		}

		private Database(string fileName) {
			this.fileName = fileName;
			if (File.Exists(fileName)) {
				Message message;
				using (Stream stream = File.OpenRead(fileName))
					message = Message.Read(stream);
				// Save writes the Domain first, so the first object read is it. A reference to an
				// object not yet read makes Resolve create and register an empty one under that
				// number; when the object itself comes later, Find returns that instance and
				// refreshing fills it.
				Domain = (Domain) message.ReadObjectInto(true, null, null, this, true);
				while (message.HasAvailable)
					message.ReadObjectInto(true, null, null, this, true);
				return;
			}
			// No file yet: a System environment offering the Ixdevex package, whose model and
			// controller are both Ixdevex.dll, plus default Internet settings, saved at once.
			Module module = new Module { FileName = "Ixdevex.dll" };
			Package ixdevex = new Package { Name = "Ixdevex", FriendlyName = "Ixdevex", Model = module, Controller = module };
			Environment system = new Environment { Name = "System" };
			system.AvailablePackages.Add(ixdevex);
			Domain = new Domain { IxdevexPackage = ixdevex, Internet = new Internet() };
			Domain.Environments.Add(system);
			Save();
		}

		internal IClassified Find(int number) {
			lock (objects) {
				IClassified found;
				return objects.TryGetValue(number, out found) ? found : null;
			}
		}

		internal void Register(IClassified item, int number) {
			lock (objects) {
				SetNumber(item, number);
				objects[number] = item;
				// Keeps lastNumber at the maximum: loading 3, 9, 5 leaves 9, so the next new
				// object gets 10.
				if (number > lastNumber)
					lastNumber = number;
			}
		}

		internal static void SetNumber(IClassified item, int number) {
			// IClassified exposes ObjectNumber with only a getter, so it is set by reflection on
			// the object's own type.
			item.GetType().GetProperty("ObjectNumber").SetValue(item, number, null);
		}

		// New objects get their numbers here, before any is written, so that references to them hold.
		internal void Save() {
			lock (this) {
				List<Persistent> reachable = new List<Persistent>();
				// The Domain goes in first so that it heads the file, as the constructor expects.
				Collect(Domain, new HashSet<IClassified>(), reachable);
				Message message = new Message(MessageType.UpdatePropagations);
				foreach (Persistent item in reachable)
					message.Append(item);
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				using (Stream stream = File.Create(fileName))
					message.Write(stream);
			}
		}

		private void Collect(IClassified item, HashSet<IClassified> seen, List<Persistent> reachable) {
			// seen stops cycles and shared objects from being visited twice.
			if (item == null || !seen.Add(item))
				return;
			if (item.ObjectNumber == 0)
				Register(item, lastNumber + 1);
			IIxdevexList list = item as IIxdevexList;
			if (list != null) {
				foreach (IClassified member in list)
					Collect(member, seen, reachable);
				// Lists are numbered but not written on their own; their owner writes them inline,
				// so only their members are walked.
				return;
			}
			reachable.Add((Persistent) item);
			foreach (var property in item.Class.Properties)
				Collect(property.GetValue(item, null) as IClassified, seen, reachable);
		}
	}

	// Where a database lives: HKCU\Software\Ixdevex names the default database, and a key for each
	// database holds its folder.
	public class ConnectParameterSet {
		private const string KeyName = @"Software\Ixdevex";

		public string Name { get; set; }
		public string Folder { get; set; }

		internal string FileName {
			// Folder C:\Data and Name Main give C:\Data\Main.ixdb.
			get { return Path.Combine(Folder, Name + ".ixdb"); }
		}

		public static ConnectParameterSet CreateFromRegistry(string name) {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName)) {
				// CreateSubKey also creates the key when absent, so even reading leaves it behind.
				// With no name and no DefaultDatabase value the name is Ixdevex.
				name = name ?? (string) key.GetValue("DefaultDatabase", "Ixdevex");
				using (RegistryKey database = key.CreateSubKey(name)) {
					// Used when the database's key has no Folder value: an Ixdevex folder under
					// the user's application data.
					string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Ixdevex");
					return new ConnectParameterSet { Name = name, Folder = (string) database.GetValue("Folder", folder) };
				}
			}
		}

		public void SaveToRegistry(bool asDefault) {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName)) {
				using (RegistryKey database = key.CreateSubKey(Name))
					database.SetValue("Folder", Folder);
				// A database saved without asDefault is found only when asked for by name.
				if (asDefault)
					key.SetValue("DefaultDatabase", Name);
			}
		}
	}
}
