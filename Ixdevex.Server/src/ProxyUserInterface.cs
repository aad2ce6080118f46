/*
 * Carries out user interface requests by turning most calls into a typed Message, sending it over
 * Connection and passing the reply to Connection.CheckForError before any result values are read
 * from it. The only state kept here is a dictionary of windows keyed by window number.
 * CreateWindow and MainWindow add to it, CloseWindow removes from it, and WindowNumber checks
 * against it so that a window not registered here is rejected before anything is sent. The modal
 * Show calls also read a provisional persistent object's state back from the reply. Invoke runs
 * locally with no message at all.
 */
namespace Ixdevex.Server {

using System.Collections.Generic;

internal class ProxyUserInterface: UserInterface
{
  /// <summary>
  /// Maps each window number to the exact window object handed out for it. Windows returns the
  /// dictionary's Values view directly, so callers see later additions and removals.
  /// </summary>
  private Dictionary<int, IPWindow> windows;

  internal ProxyUserInterface() {
    windows = new Dictionary<int, IPWindow>();
  }
////////////////////////////////////////////////////////////////////////////////
// connection handling

  public override void Exit(string exitText) {
    // The exit text is sent and the reply is checked; no local window state is cleared here.
    var msg = new Message(MessageType.Exit);
    msg.Append(exitText);
    var response = Connection.Send(msg);
    Connection.CheckForError("Exit", response);
  }

////////////////////////////////////////////////////////////////////////////////
// window handling

  public override IPWindow CreateWindow(string workspaceName) {
    // This overload sends an empty title, whereas the one-argument ShowWindow passes null.
    return CreateWindow(workspaceName, string.Empty);
  }

  public override IPWindow CreateWindow(string workspaceName, string title) {
    var msg = new Message(MessageType.CreateWindow);
    msg.Append(workspaceName);  
    msg.Append(title);  
    var response = Connection.Send(msg);
    Connection.CheckForError("CreateWindow", response);
    // The reply carries the number that the other side assigned to the new window.
    int windowNumber = response.ReadInt32();
    // A new window's number must not be one held here already; one that is means the two sides
    // disagree about which windows exist, and the reply is rejected before it is registered.
    if (windows.ContainsKey(windowNumber))
      throw new System.InvalidOperationException("Invalid window index received");
    // The window keeps a reference to this interface and the current Session.
    var result = new ProxyWindow(this, windowNumber, Session);
    windows[windowNumber] = result;
    return result;
  }

  public override void ShowWindow(IPWindow window) {
    ShowWindow(window, null);
  }

  public override void ShowWindow(IPWindow window, string title) {
    var msg = new Message(MessageType.ShowWindow);
    // WindowNumber throws ArgumentException for a window not registered here, so such a window
    // never reaches the connection.
    msg.Append(WindowNumber(window));
    msg.Append(title);
    var response = Connection.Send(msg);
    Connection.CheckForError("ShowWindow", response);
  }

  public override ModalResult ShowWindowModal(IPWindow window, string title) {
    var msg = new Message(MessageType.ShowWindowModal);
    msg.Append(WindowNumber(window));
    msg.Append(title);
    var response = Connection.Send(msg);
    Connection.CheckForError("ShowWindowModal", response);
    // The reply's integer is wrapped as the ModalResult.
    return new ModalResult(response.ReadInt32());
  }

  public override void HideWindow(IPWindow window) {
    var msg = new Message(MessageType.HideWindow);
    msg.Append(WindowNumber(window));
    var response = Connection.Send(msg);
    Connection.CheckForError("HideWindow", response);
  }

  public override void CloseWindow(IPWindow window) {
    var msg = new Message(MessageType.CloseWindow);
    int windowNumber = WindowNumber(window);
    msg.Append(windowNumber);
    var response = Connection.Send(msg);
    Connection.CheckForError("CloseWindow", response);
    // The entry is dropped only after the reply has passed the error check, so the window stays
    // registered if that check does not return.
    windows.Remove(windowNumber);
  }

  public override ICollection<IPWindow> Windows { get { 
    return windows.Values;
  }}
  
  /// <summary>
  /// Each read costs a round trip. An unknown main window number is registered on first sight, so
  /// later reads return the same object and WindowNumber accepts it.
  /// </summary>
  public override IPWindow MainWindow { get {
    var msg = new Message(MessageType.MainWindowGet);
    var response = Connection.Send(msg);
    Connection.CheckForError("MainWindowGet", response);
    int mainWindowNumber = response.ReadInt32();
    var mainWindow = GetWindow(mainWindowNumber);
    if (mainWindow == null) {
      mainWindow = new ProxyWindow(this, mainWindowNumber, Session);
      windows[mainWindowNumber] = mainWindow;
    }
    return mainWindow;
  }}

  public override int WindowNumber(IPWindow window) {
    int windowNumber = window.WindowNumber;
    IPWindow registered;
    // Both conditions must hold: the number must be registered, and the registered object must be
    // this very instance. Because the comparison is between interface-typed references, it is a
    // reference comparison, so another object carrying the same number is rejected.
    if (!windows.TryGetValue(windowNumber, out registered) || registered != window)
      throw new System.ArgumentException("Window does not belong to user interface");
    return windowNumber;
  }

  public override IPWindow GetWindow(int windowNumber) {
    IPWindow result;
    // An unknown number yields null rather than an exception; MainWindow relies on this to detect
    // a window it has not registered yet.
    return windows.TryGetValue(windowNumber, out result) ? result : null;
  }

////////////////////////////////////////////////////////////////////////////////
//  general user interface

  public override void Show(IClassified toShow, Layout layout, string paneName) {
    if (toShow == null) throw new System.ArgumentNullException("toShow");
    var msg = new Message(MessageType.Show);
    msg.AppendIClassified(toShow);
    msg.AppendIClassified(layout);
    msg.Append(paneName);
    // After the error check, the reply also carries data that the session's MutationPropagator
    // extracts, which requires Session to be a DbaSession for the cast that follows.
    var response = Connection.Send(msg);
    Connection.CheckForError("Show", response);
    ((DbaSession)Session).MutationPropagator.ExtractVisiblesFrom(response);
  }

  public override ModalResult ShowModal(IClassified toShow, Layout layout
  , ContainerProperties properties) {
    if (toShow == null) throw new System.ArgumentNullException("toShow");
    var msg = new Message(MessageType.ShowModal);
    msg.AppendIClassified(toShow);
    msg.AppendIClassified(layout);
    // The container properties write themselves into the message after toShow and layout, matching
    // the order of the request.
    properties.AppendToMessage(msg);
    var response = Connection.Send(msg);
    Connection.CheckForError("ShowModal", response);
    ModalResult result = new ModalResult(response.ReadInt32());
    // The ModalResult integer comes first in the reply. Only when toShow is a provisional
    // Persistent does object state follow, and it is read into toShow as the anchor. For any other
    // object, nothing more is read.
    if (toShow is Persistent && ((Persistent)toShow).IsProvisional)
      response.ReadObject(refreshing: false, anchor: (Persistent)toShow, anchorWasProvisional: null);
    return result;
  }

  public override ModalResult ShowModalButtons(IClassified toShow, Layout layout
  , ContainerProperties properties, params string[] buttonTexts) {
    if (toShow == null) throw new System.ArgumentNullException("toShow");
    var msg = new Message(MessageType.ShowModalButtons);
    msg.AppendIClassified(toShow);
    msg.AppendIClassified(layout);
    properties.AppendToMessage(msg);
    // The count precedes the texts so the receiver knows how many strings follow; calling with no
    // button texts sends zero.
    msg.Append(buttonTexts.Length);
    foreach (string text in buttonTexts)
      msg.Append(text);
    var response = Connection.Send(msg);
    Connection.CheckForError("ShowModalButtons", response);
    ModalResult result = new ModalResult(response.ReadInt32());
    if (toShow is Persistent && ((Persistent)toShow).IsProvisional)
      response.ReadObject(refreshing: false, anchor: (Persistent)toShow, anchorWasProvisional: null);
    return result;
  }

  public override bool SetFocusTo(Persistent toFocus) {
    // A null collection is sent as the second argument.
    return SetFocusTo(toFocus, null);
  }

  public override bool SetFocusTo(Persistent toFocus, IIxdevexList inCollection) {
    if (toFocus == null) throw new System.ArgumentNullException("toFocus");
    var msg = new Message(MessageType.SetFocusTo);
    msg.AppendIClassified(toFocus);
    msg.AppendIClassified(inCollection);
    var response = Connection.Send(msg);
    Connection.CheckForError("SetFocusTo", response);
    return response.ReadBoolean();
  }

  public override void SetStatus(string statusMessage, float percentComplete) {
    var msg = new Message(MessageType.SetStatus);
    msg.Append(statusMessage);
    // percentComplete is sent as given, with no range check here.
    msg.Append(percentComplete);
    var response = Connection.Send(msg);
    Connection.CheckForError("SetStatus", response);
  }

  public override string GetStatus() {
    var msg = new Message(MessageType.GetStatus);
    var response = Connection.Send(msg);
    Connection.CheckForError("GetStatus", response);
    return response.ReadString();
  }

  public override void RefreshAllPanes() {
    var msg = new Message(MessageType.RefreshAllPanes);
    var response = Connection.Send(msg);
    Connection.CheckForError("RefreshAllPanes", response);
  }

////////////////////////////////////////////////////////////////////////////////
//  message boxes

  public override void Inform(string message, params object[] parameters) {
    // message is a composite format string, so literal braces must be doubled or string.Format
    // throws FormatException before anything is sent.
    ShowBox(string.Format(message, parameters), MessageBoxType.Inform);
  }

  public override void Warn(string message, params object[] parameters) {
    ShowBox(string.Format(message, parameters), MessageBoxType.Warn);
  }
  public override void ReportError(string simpleMessage, string detailMessage) {
    var msg = new Message(MessageType.Error);
    msg.Append(simpleMessage);
    msg.Append(detailMessage);
    var response = Connection.Send(msg);
    Connection.CheckForError("ReportError", response);
  }

  public override bool UserConfirms(string message, params object[] parameters) {
    // The box's boolean answer is returned here, while Inform and Warn discard it.
    return ShowBox(string.Format(message, parameters), MessageBoxType.AskOkCancel);  
  }

  public override bool AskRetry(string message, params object[] parameters) {
    return ShowBox(string.Format(message, parameters), MessageBoxType.AskRetryCancel);  
  }

  private bool ShowBox(string messageText, MessageBoxType boxType) {
    var msg = new Message(MessageType.MessageBox);
    msg.Append(messageText);
    // The box type travels as its integer value.
    msg.Append((int)boxType);  
    var response = Connection.Send(msg);
    Connection.CheckForError("ShowMessageBox", response);
    return response.ReadBoolean();    
  }

////////////////////////////////////////////////////////////////////////////////
//  asking for common input

  public override object Invoke(System.Delegate method, params object[] parameters) {
    // The delegate runs directly on the calling thread with no message sent; exceptions it throws
    // come back wrapped in TargetInvocationException by DynamicInvoke.
    return method.DynamicInvoke(parameters);
  }

  public override string AskString(string prompt) {
    var msg = new Message(MessageType.AskString);
    msg.Append(prompt);
    var response = Connection.Send(msg);
    Connection.CheckForError("AskString", response);
    return response.ReadString();
  }

  public override object ChooseOne(string prompt, System.Collections.ICollection collection) {
    if (collection == null) throw new System.ArgumentNullException("collection");
    var msg = new Message(MessageType.ChooseOne);
    msg.Append(prompt);
    // The option count is written first, followed by each option as a variant in the collection's
    // enumeration order.
    msg.Append(collection.Count);
    foreach (object option in collection)
      msg.AppendVariant(option);  
    var response = Connection.Send(msg);
    Connection.CheckForError("ChooseOne", response);
    // The chosen option comes back as a single variant.
    return response.ReadVariant();
  }

  public override List<object> ChooseSeveral(string prompt
  , System.Collections.ICollection collection) {
    if (collection == null) throw new System.ArgumentNullException("collection");
    var msg = new Message(MessageType.ChooseSeveral);
    msg.Append(prompt);
    msg.Append(collection.Count);
    foreach (object option in collection)
      msg.AppendVariant(option);  
    var response = Connection.Send(msg);
    Connection.CheckForError("ChooseSeveral", response);
    int selectionsCount = response.ReadInt32();
    // An empty selection returns null rather than an empty list, so callers must test for null.
    if (selectionsCount == 0)
      return null;
    var result = new List<object>(selectionsCount);
    for (int i=0; i<selectionsCount; i++)
      result.Add(response.ReadVariant());  
    return result;
  }

  public override List<Persistent> SelectObjects(string prompt, ObjectClass requiredClass
  , IClassified selectionRoot, bool diverseSelection, bool multipleSelection) {
    var msg = new Message(MessageType.SelectObjects);
    msg.Append(prompt);
    msg.AppendIClassified(requiredClass);
    msg.AppendIClassified(selectionRoot);  
    msg.Append(diverseSelection);  
    msg.Append(multipleSelection);  
    var response = Connection.Send(msg);
    Connection.CheckForError("SelectObjects", response);
    // As with ChooseSeveral, a count of zero yields null rather than an empty list.
    int selectionsCount = response.ReadInt32(); 
    if (selectionsCount == 0)
      return null;
    var result = new List<Persistent>(selectionsCount);
    for (int i=0; i<selectionsCount; i++)
      result.Add((Persistent)response.ReadIClassified()); 
    return result;
  }

  public override string GetTextFile(string prompt, string fileFilter
  , System.Text.Encoding encoding) {
    var msg = new Message(MessageType.GetTextFile);
    msg.Append(prompt);
    msg.Append(fileFilter);
    // The encoding travels in serialised form after the prompt and filter, and the reply is read
    // back as a string.
    msg.AppendSerialised(encoding);
    var response = Connection.Send(msg);
    Connection.CheckForError("GetTextFile", response);
    return response.ReadString();
  }

  public override byte[] GetFile(string prompt, string fileFilter) {
    var msg = new Message(MessageType.GetFile);
    msg.Append(prompt);
    msg.Append(fileFilter);
    var response = Connection.Send(msg);
    Connection.CheckForError("GetFile", response);
    // The file contents come back as raw bytes, with no encoding applied.
    return response.ReadBytes();
  }

  public override void Beep() {
    // Even a beep waits for its reply and passes it through the error check.
    var msg = new Message(MessageType.Beep);
    var response = Connection.Send(msg);
    Connection.CheckForError("Beep", response);
  }
}  

}
