/*
 * Stands in on the server for one client window. Every member that talks to the client does the
 * same steps: it packs the window number and its own arguments into a Message whose type names the
 * operation, and sends it through the session's connection. It then passes the reply to
 * CheckForError before reading any result from it. Results come back in the order they were read
 * from the reply, as a string, boolean, classified object, reference or deserialised tree. Each
 * call waits for its reply, because the reply is used on the very next line.
 */
using System;

namespace Ixdevex.Server {
  public class ProxyWindow : IPWindow, IStatusTarget, IStyled {
    /// <summary>
    /// Written first into every outgoing message, ahead of the call's own arguments.
    /// </summary>
    private int windowNumber;
    private Session session;
    /// <summary>
    /// Read from session.Connection once, in the constructor, so every later call uses the
    /// connection the session had at that moment.
    /// </summary>
    private Connection connection;
	private ProxyUserInterface ui;

	internal ProxyWindow(ProxyUserInterface ui, int windowNumber, Session session) {
		this.ui = ui;
        this.windowNumber = windowNumber;
		this.session = session;
		connection = session.Connection;
    }

    public int WindowNumber {
      get { return windowNumber; }
    }
    
    public void Show(IClassified toShow) {
	  Show(toShow, null, null);
    }
    
    public void Show(IClassified toShow, Layout layout) {
	  Show(toShow, layout, null);
	}
    
    public void Show(IClassified toShow, string paneName) {
      Show(toShow, null, paneName);
	}

    /// <summary>
    /// The other three Show overloads end up here, passing null for whichever of layout and
    /// paneName they lack. Both values are handed to Append whatever they are, so the message is
    /// built the same way in every case.
    /// </summary>
    public void Show(IClassified toShow, Layout layout, string paneName) {
	  if (toShow == null)
	    throw new ArgumentNullException("toShow");
      Message message = new Message(MessageType.WindowShow);
      message.Append(windowNumber);
      message.AppendIClassified(toShow);
      message.Append(layout);
      message.Append(paneName);
	  // The reply goes to CheckForError first and then to ExtractVisiblesFrom on the
	  // MutationPropagator of ui.Session. That session must be a DbaSession, or the cast throws
	  // InvalidCastException.
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowShow", response);
	  ((DbaSession) ui.Session).MutationPropagator.ExtractVisiblesFrom(response);
    }
    
    /// <summary>
    /// Sends no name for the new tab and returns the first string read from the reply. The overload
    /// below sends its own newPaneName and reads nothing back.
    /// </summary>
    public string AddTab(string parentPaneName) {
      Message message = new Message(MessageType.WindowAddUnnamedTab);
      message.Append(windowNumber);
      message.Append(parentPaneName);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowAddUnnamedTab", response);
      return response.ReadString();
    }
    
    public void AddTab(string parentPaneName, string newPaneName) {
      Message message = new Message(MessageType.WindowAddTab);
      message.Append(windowNumber);
      message.Append(parentPaneName);
      message.Append(newPaneName);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowAddTab", response);
    }

    /// <summary>
    /// The pane type is sent as its underlying int value. As with AddTab, the unnamed form returns
    /// a string from the reply. The named form sends the replacement and empty pane names itself
    /// and returns nothing.
    /// </summary>
    public string SplitPane(string originalPaneName, PaneType emptyPaneType) {
      Message message = new Message(MessageType.WindowSplitUnnamedPane);
      message.Append(windowNumber);
      message.Append(originalPaneName);
      message.Append((int) emptyPaneType);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSplitUnnamedPane", response);
      return response.ReadString();
    }
    
    public void SplitPane(string originalPaneName, string replacementPaneName,
			  string emptyPaneName, PaneType emptyPaneType) {
      Message message = new Message(MessageType.WindowSplitNamedPane);
      message.Append(windowNumber);
      message.Append(originalPaneName);
      message.Append(replacementPaneName);
      message.Append(emptyPaneName);
      message.Append((int) emptyPaneType);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSplitNamedPane", response);
    }

    public void RemovePane(string paneName) {
      Message message = new Message(MessageType.WindowRemovePane);
      message.Append(windowNumber);
      message.Append(paneName);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowRemovePane", response);
    }

    /// <summary>
    /// Returns the boolean read from the reply. The overload that takes a list also appends the
    /// list as an IClassified after the object, under a different message type.
    /// </summary>
    public bool SetFocus(Persistent toFocus) {
      Message message = new Message(MessageType.WindowSetFocus);
      message.Append(windowNumber);
      message.Append(toFocus);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSetFocus", response);
      return response.ReadBoolean();
    }
    
    public bool SetFocus(Persistent toFocus, IIxdevexList list) {
      Message message = new Message(MessageType.WindowSetListFocus);
      message.Append(windowNumber);
      message.Append(toFocus);
      message.AppendIClassified(list);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSetListFocus", response);
      return response.ReadBoolean();
    }
    
    public void SetFocus(string paneName) {
      Message message = new Message(MessageType.WindowSetPaneFocus);
      message.Append(windowNumber);
      message.Append(paneName);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSetPaneFocus", response);
    }

    public void SelectContainer() {
      Message message = new Message(MessageType.WindowSelectContainer);
      message.Append(windowNumber);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowSelectContainer", response);
    }

    /// <summary>
    /// The getter rebuilds the value from the reply with TreeDeserialiser and casts it, so a reply
    /// holding anything other than a Workspace makes the cast throw. The setter keeps nothing from
    /// the reply beyond the error check.
    /// </summary>
    public Workspace Workspace {
      get {
		  Message message = new Message(MessageType.WindowWorkspaceGet);
		  message.Append(windowNumber);
		  Message response = connection.Send(message);
		  connection.CheckForError("WindowWorkspaceGet", response);
		  return (Workspace) TreeDeserialiser.Deserialise(response);
	  }
      set {
		  Message message = new Message(MessageType.WindowWorkspaceSet);
		  message.Append(windowNumber);
		  message.Append(value);
		  Message response = connection.Send(message);
		  connection.CheckForError("WindowWorkspaceSet", response);
	  }
    }

    public Pane ActivePane {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }
	public void SetStatus(string message, float percentComplete, int count) {
	  throw new NotSupportedException();
	}
	public string GetStatus() {
	  throw new NotSupportedException();
	}
	/// <summary>
	/// The getter reads a reference from the reply and resolves it with DeReference(null) before
	/// casting it to LayoutStyle. The setter appends the style value directly.
	/// </summary>
	public LayoutStyle LayoutStyle {
      get {
		  Message message = new Message(MessageType.WindowLayoutStyleGet);
		  message.Append(windowNumber);
		  Message response = connection.Send(message);
		  connection.CheckForError("WindowLayoutStyleGet", response);
		  return (LayoutStyle) response.ReadIReference().DeReference(null);
	  }
      set {
		  Message message = new Message(MessageType.WindowLayoutStyleSet);
		  message.Append(windowNumber);
		  message.Append(value);
		  Message response = connection.Send(message);
		  connection.CheckForError("WindowLayoutStyleSet", response);
	  }
    }

    public void ApplyLayoutStyle() {
      throw new NotSupportedException();
    }

    public bool UseAppliedStyles {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// The pane comes back as an IClassified read from the reply and is cast to Pane.
    /// </summary>
    public Pane GetPane(string paneName) {
      Message message = new Message(MessageType.WindowGetPane);
      message.Append(windowNumber);
      message.Append(paneName);
	  Message response = connection.Send(message);
	  connection.CheckForError("WindowGetPane", response);
      return (Pane) response.ReadIClassified();
    }

    /// <summary>
    /// Answered from the field set in the constructor, with no message sent.
    /// </summary>
    public UserInterface UserInterface {
      get { return ui; }
    }
    public BackStack BackStack {
      get { throw new NotSupportedException(); }
    }
  } // end ProxyWindow
}
