/*
 * Shared plumbing for the rest of the program: delegates and enums that name message kinds and
 * states, a process-wide execution context, a logger, exception and server-URI formatting, tunable
 * server timeouts and a one-shot wait signal. The logger keeps its lines in a static list and
 * locks that list on every add and flush, so any thread may log while another writes the file.
 * WriteLogToFile builds its file name from ExecutionContext.Location and IxdevexFolder, so those
 * must hold the wanted values before it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Ixdevex {
	public delegate Message Receive(Message message);
	public delegate void Work();

	public enum ConnectionState { Created, Listening, PerformingCleanup, Shutdown }
	public enum ErrorLocation { Server, Client }
	public enum PaneType { Object, List }
	public enum MessageBoxType { Inform, Warn, AskOkCancel, AskRetryCancel }
	[Flags]
	public enum ModelFlags { BuiltInClass = 1 }

	/// <summary>
	/// Members take implicit values in declaration order, so Null is 0, Logged 1 and so on;
	/// inserting a member renumbers every member after it.
	/// </summary>
	public enum MessageType {
		Null, Logged, Error, RunningProcess, StartSession, UpdatePropagations, RecordClientCallback,
		OpenContext, OpenContextExit, ObjectRetrieval, RetrieveAssociation, RetrieveMembers, RetrieveClass,
		RetrievePackage, Exit, CreateWindow, ShowWindow, ShowWindowModal, HideWindow, CloseWindow,
		MainWindowGet, Show, ShowModal, ShowModalButtons, SetFocusTo, SetStatus, GetStatus, RefreshAllPanes,
		MessageBox, AskString, ChooseOne, ChooseSeveral, SelectObjects, GetTextFile, GetFile, Beep,
		WindowShow, WindowAddUnnamedTab, WindowAddTab, WindowSplitUnnamedPane, WindowSplitNamedPane,
		WindowRemovePane, WindowSetFocus, WindowSetListFocus, WindowSetPaneFocus, WindowSelectContainer,
		WindowWorkspaceGet, WindowWorkspaceSet, WindowLayoutStyleGet, WindowLayoutStyleSet, WindowGetPane
	}

	public static class ExecutionContext {
		public enum Locations { genericApplication, Server, Temporary }

		public static Locations Location { get; set; }
		/// <summary>
		/// Defaults to the folder of the assembly that defines ExecutionContext; it has a setter so
		/// the log file can be placed elsewhere.
		/// </summary>
		public static string IxdevexFolder { get; set; } = Path.GetDirectoryName(typeof(ExecutionContext).Assembly.Location);
		public static bool IsUnix {
			// Both the Unix and MacOSX platform ids count as Unix here.
			get { return System.Environment.OSVersion.Platform == PlatformID.Unix || System.Environment.OSVersion.Platform == PlatformID.MacOSX; }
		}
	}

	public static class Logger {
		/// <summary>
		/// Buffers every logged line until WriteLogToFile, and is also the lock object for all
		/// access to the buffer.
		/// </summary>
		private static readonly List<string> lines = new List<string>();

		/// <summary>
		/// TraceLevel orders Off, Error, Warning, Info, Verbose from 0 to 4, and a line is kept
		/// only when its level is at most this value, so at the default Info, LogVerbose lines are
		/// dropped.
		/// </summary>
		public static TraceLevel LoggerLevel { get; set; } = TraceLevel.Info;

		public static void LogError(string format, params object[] args) { Log(TraceLevel.Error, format, args); }
		public static void LogInfo(string format, params object[] args) { Log(TraceLevel.Info, format, args); }
		public static void LogVerbose(string format, params object[] args) { Log(TraceLevel.Verbose, format, args); }

		private static void Log(TraceLevel level, string format, object[] args) {
			if (LoggerLevel < level)
				return;
			// Formats only when arguments were passed, so text holding braces but no arguments is
			// logged as-is instead of making string.Format throw; a result looks like "09:30:00
			// Error: text".
			string line = DateTime.Now.ToString("HH:mm:ss ") + level + ": " + (args.Length == 0 ? format : string.Format(format, args));
			// Adding and echoing under one lock keeps lines in the same order in the buffer and on
			// standard error.
			lock (lines) {
				lines.Add(line);
				Console.Error.WriteLine(line);
			}
		}

		public static void WriteLogToFile() {
			lock (lines) {
				// Appends to a file named after the location, such as Server.log for Location
				// Server; if the write throws, Clear is not reached and the lines stay buffered.
				File.AppendAllLines(Path.Combine(ExecutionContext.IxdevexFolder, ExecutionContext.Location + ".log"), lines);
				lines.Clear();
			}
		}
	}

	public static class Utl {
		public static string ExceptionText(Exception exception, bool withStack) {
			StringBuilder text = new StringBuilder();
			// Walks the inner-exception chain from the outermost exception inward, one "TypeName:
			// message" line each, adding a stack only when asked and when the exception has one.
			for (Exception e = exception; e != null; e = e.InnerException) {
				text.AppendLine(e.GetType().Name + ": " + e.Message);
				if (withStack && e.StackTrace != null)
					text.AppendLine(e.StackTrace);
			}
			return text.ToString();
		}

		public static string ServerUri(string host, Environment environment, Package package) {
			Internet internet = Internet.LiveInternet;
			return "http://" + (host ?? internet.HostName) + ":" + internet.Port + "/" + environment.Name + "/" + package.Name + "/";
		}
	}

	public static class Settings {
		/// <summary>
		/// Mutable statics, so a server's domain can be given shorter timeouts before the server
		/// starts, as the test harness does with 2000, 4000 and 200.
		/// </summary>
		public static int ServerStandardTimeout = 20000;
		public static int ServerSessionActivityTimeout = 600000;
		public static int ServerStopDelay = 1000;
	}

	public class Credentials {
		public string UserName { get; private set; }

		public static Credentials CurrentUserCredentials() {
			// The user name of the account running the process; the private setter leaves this
			// factory as the only place that sets it.
			return new Credentials { UserName = System.Environment.UserName };
		}
	}

	public static class The {
		public static Domain Domain {
			// Reads through the active DbaSession, so a session must have been started in this
			// AppDomain first.
			get { return DbaSession.ActiveDbaSession.Database.Domain; }
		}
	}
}

namespace Ixdevex.Util {
	/// <summary>
	/// Wraps a ManualResetEvent: once signalled it stays set and every Wait returns true at once
	/// until Reset; Wait returns false when its timeout passes first.
	/// </summary>
	public class Sync {
		private readonly ManualResetEvent signal = new ManualResetEvent(false);

		public void Reset() { signal.Reset(); }
		public bool Wait(int timeout = Timeout.Infinite) { return signal.WaitOne(timeout); }
		public void Signal() { signal.Set(); }
	}
}
