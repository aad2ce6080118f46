/*
 * Defines the surface through which a session shows windows and objects and asks its user, with
 * small types passed through it. Each UserInterface member throws NotSupportedException by
 * default, so a subclass overrides only what it can do and any other call fails loudly instead of
 * silently doing nothing. LoggingUserInterface overrides reporting errors, informing, warning and
 * exit, routing them to Logger, while questions such as UserConfirms or AskString still throw.
 * Session is set from inside the assembly, and Connection reads through it, so Session must be
 * assigned before Connection is used.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixdevex {
	public interface IPWindow {
		int WindowNumber { get; }
	}

	public interface IStatusTarget {
	}

	public interface IStyled {
	}

	/// <summary>
	/// Holds the number a modal showing returns; the meaning of each code is left to whoever shows
	/// the modal.
	/// </summary>
	public class ModalResult {
		public ModalResult(int code) { Code = code; }

		public int Code { get; private set; }
	}

	public class ContainerProperties {
		public string Title { get; set; }

		/// <summary>
		/// Writes only the title, so whoever reads the message back reads exactly one string for
		/// these properties.
		/// </summary>
		public void AppendToMessage(Message message) {
			message.Append(Title);
		}
	}

	public class Layout : Persistent {
	}

	public class LayoutStyle : Persistent {
	}

	public class Workspace : Persistent {
	}

	public class Pane : Persistent {
	}

	public class BackStack {
	}

	// What a session shows and asks through; each kind of user interface does what it can.
	public abstract class UserInterface {
		/// <summary>
		/// The internal setter means only code in this assembly attaches a session to the user
		/// interface.
		/// </summary>
		public Session Session { get; internal set; }
		/// <summary>
		/// Goes through Session each time, so it throws a NullReferenceException while Session is
		/// still unset.
		/// </summary>
		public Connection Connection { get { return Session.Connection; } }

		public virtual void Exit(string exitText) { throw new NotSupportedException(); }
		public virtual IPWindow CreateWindow(string workspaceName) { throw new NotSupportedException(); }
		public virtual IPWindow CreateWindow(string workspaceName, string title) { throw new NotSupportedException(); }
		public virtual void ShowWindow(IPWindow window) { throw new NotSupportedException(); }
		public virtual void ShowWindow(IPWindow window, string title) { throw new NotSupportedException(); }
		public virtual ModalResult ShowWindowModal(IPWindow window, string title) { throw new NotSupportedException(); }
		public virtual void HideWindow(IPWindow window) { throw new NotSupportedException(); }
		public virtual void CloseWindow(IPWindow window) { throw new NotSupportedException(); }
		/// <summary>
		/// Even the read-only properties throw by default, so a user interface without windows
		/// fails on first access to them.
		/// </summary>
		public virtual ICollection<IPWindow> Windows { get { throw new NotSupportedException(); } }
		public virtual IPWindow MainWindow { get { throw new NotSupportedException(); } }
		public virtual int WindowNumber(IPWindow window) { throw new NotSupportedException(); }
		public virtual IPWindow GetWindow(int windowNumber) { throw new NotSupportedException(); }
		public virtual void Show(IClassified toShow, Layout layout, string paneName) { throw new NotSupportedException(); }
		public virtual ModalResult ShowModal(IClassified toShow, Layout layout, ContainerProperties properties) { throw new NotSupportedException(); }
		/// <summary>
		/// The button texts are passed as params, so a caller may give any number of them,
		/// including none.
		/// </summary>
		public virtual ModalResult ShowModalButtons(IClassified toShow, Layout layout, ContainerProperties properties, params string[] buttonTexts) { throw new NotSupportedException(); }
		public virtual bool SetFocusTo(Persistent toFocus) { throw new NotSupportedException(); }
		public virtual bool SetFocusTo(Persistent toFocus, IIxdevexList inCollection) { throw new NotSupportedException(); }
		public virtual void SetStatus(string statusMessage, float percentComplete) { throw new NotSupportedException(); }
		public virtual string GetStatus() { throw new NotSupportedException(); }
		public virtual void RefreshAllPanes() { throw new NotSupportedException(); }
		/// <summary>
		/// Message and parameters follow the composite-format convention that LoggingUserInterface
		/// passes on to Logger.
		/// </summary>
		public virtual void Inform(string message, params object[] parameters) { throw new NotSupportedException(); }
		public virtual void Warn(string message, params object[] parameters) { throw new NotSupportedException(); }
		public virtual void ReportError(string simpleMessage, string detailMessage) { throw new NotSupportedException(); }
		public virtual bool UserConfirms(string message, params object[] parameters) { throw new NotSupportedException(); }
		public virtual bool AskRetry(string message, params object[] parameters) { throw new NotSupportedException(); }
		/// <summary>
		/// Takes any delegate and its arguments and returns its result as an object, leaving the
		/// subclass to decide on which thread the call runs.
		/// </summary>
		public virtual object Invoke(Delegate method, params object[] parameters) { throw new NotSupportedException(); }
		public virtual string AskString(string prompt) { throw new NotSupportedException(); }
		public virtual object ChooseOne(string prompt, System.Collections.ICollection collection) { throw new NotSupportedException(); }
		public virtual List<object> ChooseSeveral(string prompt, System.Collections.ICollection collection) { throw new NotSupportedException(); }
		public virtual List<Persistent> SelectObjects(string prompt, ObjectClass requiredClass, IClassified selectionRoot, bool diverseSelection, bool multipleSelection) { throw new NotSupportedException(); }
		public virtual string GetTextFile(string prompt, string fileFilter, Encoding encoding) { throw new NotSupportedException(); }
		public virtual byte[] GetFile(string prompt, string fileFilter) { throw new NotSupportedException(); }
		public virtual void Beep() { throw new NotSupportedException(); }
	}

	// A user interface with nobody in front of it: what it is told goes to the log.
	public class LoggingUserInterface : UserInterface {
		/// <summary>
		/// Logs one Error entry with the detail on the line after the simple message.
		/// </summary>
		public override void ReportError(string simpleMessage, string detailMessage) {
			Logger.LogError("{0}\n{1}", simpleMessage, detailMessage);
		}

		public override void Inform(string message, params object[] parameters) {
			// The message is used as the format string; Logger formats it only when parameters
			// were given, so braces in a bare message are logged untouched.
			Logger.LogInfo(message, parameters);
		}

		public override void Warn(string message, params object[] parameters) {
			// Warnings are logged at Error level, so they are kept even when LoggerLevel is
			// lowered to Error.
			Logger.LogError(message, parameters);
		}

		/// <summary>
		/// Unlike the base, exit does not throw: a null text logs nothing and any other text is
		/// logged at Info.
		/// </summary>
		public override void Exit(string exitText) {
			if (exitText != null)
				Logger.LogInfo(exitText);
		}
	}
}
