/*
 * Defines the object model that Message and Database store. Every stored object exposes an
 * ObjectClass and a number; ObjectClass finds classes by name and fixes which properties are
 * stored and in what order; and the Domain tree of environments, packages, modules and internet
 * settings is the data each database holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ixdevex {
	public interface IClassified {
		ObjectClass Class { get; }
		int ObjectNumber { get; }
	}

	public interface IIxdevexList : IClassified, System.Collections.IList {
	}

	// Expandable, so that the desktop's property grid opens the objects a domain holds.
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public abstract class Persistent : IClassified {
		[Browsable(false)]
		public ObjectClass Class { get { return ObjectClass.For(GetType()); } }
		/// <summary>
		/// Zero until Database or Message gives it a number, which IsProvisional reports;
		/// Browsable(false) keeps these out of the desktop grid.
		/// </summary>
		[Browsable(false)]
		public int ObjectNumber { get; internal set; }
		[Browsable(false)]
		public bool IsProvisional { get { return ObjectNumber == 0; } }
	}

	public class ObjectClass : Persistent {
		/// <summary>
		/// One ObjectClass per Type, so For always returns the same instance for a type.
		/// </summary>
		private static readonly Dictionary<Type, ObjectClass> classes = new Dictionary<Type, ObjectClass>();
		private Type type;
		private PropertyInfo[] properties;

		public string Name { get; set; }

		public ClassFlagSet ClassFlagSet {
			get { return new ClassFlagSet(Type.Assembly == typeof(Persistent).Assembly ? ModelFlags.BuiltInClass : 0); }
		}

		internal Type Type {
			// Resolved from Name when the class was made without a type.
			get { return type ?? (type = FindType(Name)); }
		}

		// The values a message or the database holds of an object of this class, in a fixed order:
		// public settable properties, and the lists it holds.
		internal PropertyInfo[] Properties {
			// Sorted by name because this order is the message and file format, so writer and
			// reader must see the same properties. ObjectNumber's setter is internal, so it is
			// left out; Domain's are Environments, Internet, IxdevexPackage.
			get {
				return properties ?? (properties = Type.GetProperties().Where(p => p.GetIndexParameters().Length == 0
					&& (p.GetSetMethod() != null || typeof(IIxdevexList).IsAssignableFrom(p.PropertyType))).OrderBy(p => p.Name).ToArray());
			}
		}

		internal static ObjectClass For(Type type) {
			lock (classes) {
				ObjectClass result;
				if (!classes.TryGetValue(type, out result))
					classes[type] = result = new ObjectClass { type = type, Name = type.Name.Split('`')[0] };
				return result;
			}
		}

		public static ObjectClass Find(string name) {
			Type found = FindType(name);
			return found == null ? null : For(found);
		}

		// Ixdevex.dll's classes first, then the current session's model.
		private static Type FindType(string name) {
			DbaSession session = DbaSession.ActiveDbaSession;
			// First type with that simple name that implements IClassified; with no DbaSession on
			// this thread only Ixdevex.dll is searched.
			return new[] { typeof(Persistent).Assembly, session == null ? null : session.Model }.Where(a => a != null)
				.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name && typeof(IClassified).IsAssignableFrom(t));
		}

		internal IClassified CreateInstance() {
			// true lets a non-public parameterless constructor be used.
			return (IClassified) Activator.CreateInstance(Type, true);
		}
	}

	public struct ClassFlagSet {
		private readonly ModelFlags flags;

		public ClassFlagSet(ModelFlags flags) { this.flags = flags; }

		/// <summary>
		/// AnyClear is true when at least one mask bit is missing. With flags BuiltInClass and mask
		/// BuiltInClass, AllSet is true and AnyClear false; a zero mask gives AllSet true.
		/// </summary>
		public bool AnyClear(ModelFlags mask) { return (flags & mask) != mask; }
		public bool AllSet(ModelFlags mask) { return (flags & mask) == mask; }
	}

	public class IxdevexList<T> : List<T>, IIxdevexList where T : class {
		public ObjectClass Class { get { return ObjectClass.For(GetType()); } }
		public int ObjectNumber { get; internal set; }

		public T this[string name] {
			// First member whose Name property equals name; null when none matches.
			get { return Find(item => name.Equals(typeof(T).GetProperty("Name").GetValue(item, null))); }
		}
	}

	public class Domain : Persistent {
		/// <summary>
		/// The list is made here and never replaced, since reading fills the existing list in
		/// place.
		/// </summary>
		public Domain() { Environments = new IxdevexList<Environment>(); }

		public IxdevexList<Environment> Environments { get; private set; }
		public Package IxdevexPackage { get; set; }
		public Internet Internet { get; set; }
	}

	public class Environment : Persistent {
		public Environment() { AvailablePackages = new IxdevexList<Package>(); }

		public string Name { get; set; }
		public IxdevexList<Package> AvailablePackages { get; private set; }

		public override string ToString() { return Name; }
	}

	public class Package : Persistent {
		public string Name { get; set; }
		public string FriendlyName { get; set; }
		public Module Model { get; set; }
		public Module Controller { get; set; }

		public override string ToString() { return Name; }
	}

	public class Module : Persistent {
		// Relative to the Ixdevex folder.
		public string FileName { get; set; }

		public Assembly Load() {
			// FileName is joined to the Ixdevex folder, so Ixdevex.dll loads from there.
			return Assembly.LoadFrom(Path.Combine(ExecutionContext.IxdevexFolder, FileName));
		}

		public Type FindType(string name) {
			return Load().GetTypes().FirstOrDefault(t => t.Name == name);
		}
	}

	public class Internet : Persistent {
		public Internet() {
			// A new domain's server address defaults to port 8765 on this machine.
			HostName = "localhost";
			Port = 8765;
		}

		public string HostName { get; set; }
		public int Port { get; set; }

		public static Internet LiveInternet {
			get { return The.Domain.Internet; }
		}
	}

	public class EntryPoint : Persistent {
	}
}
