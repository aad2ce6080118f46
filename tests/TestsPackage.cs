/*
 * Builds a set of named Operation objects, each pairing a name with a lambda over target, context
 * and argument that returns a string. Most lambdas drive the active DbaSession's user interface
 * (windows, shown objects, message boxes, prompts and panes) and join what those calls return into
 * one space-separated result.
 */
using System;
using System.Collections.Generic;
using Ixdevex.Server;

namespace Ixdevex.Tests {
	// This assembly is package Tests too: the server runs this controller for each new session.
	public static class InitialiseController {
		public static void InitController(Session session) {
			// Called with argument World, this returns Hello World.
			new Operation("Greet", (target, context, argument) => "Hello " + argument);
			// Throws on every call, so it never produces a result.
			new Operation("Fail", (target, context, argument) => { throw new InvalidOperationException("Failed on purpose"); });
			new Operation("Windows", (target, context, argument) => {
				UserInterface ui = DbaSession.ActiveDbaSession.UI;
				IPWindow window = ui.CreateWindow("Work", "Title");
				ui.ShowWindow(window);
				int modal = ui.ShowWindowModal(window, "Modal").Code;
				ui.HideWindow(window);
				IPWindow main = ui.MainWindow;
				ui.CloseWindow(window);
				// Windows.Count is read after CloseWindow, so it counts only the windows still
				// open at that point.
				return window.WindowNumber + " " + modal + " " + main.WindowNumber + " " + ui.Windows.Count;
			});
			new Operation("Showing", (target, context, argument) => {
				DbaSession active = DbaSession.ActiveDbaSession;
				active.UI.Show(The.Domain.Environments[0], null, "Main");
				// The draft is built locally, so the Name in the result is whatever it holds after
				// the modal call returns.
				Environment draft = new Environment { Name = "Draft" };
				int code = active.UI.ShowModal(draft, null, new ContainerProperties { Title = "Edit" }).Code;
				active.UI.SetStatus("Working", 0.5f);
				return draft.Name + " " + code + " " + active.MutationPropagator.Visibles.Count + " " + active.UI.GetStatus();
			});
			new Operation("Boxes", (target, context, argument) => {
				UserInterface ui = DbaSession.ActiveDbaSession.UI;
				ui.Inform("{0} done", "Work");
				ui.Warn("Careful");
				ui.ReportError("Bad", "Detail");
				// The two answers are joined by a space, for example True False.
				return ui.UserConfirms("Sure?") + " " + ui.AskRetry("Again?");
			});
			new Operation("Asking", (target, context, argument) => {
				UserInterface ui = DbaSession.ActiveDbaSession.UI;
				string text = ui.AskString("Name?");
				object one = ui.ChooseOne("One?", new[] { "a", "b" });
				List<object> several = ui.ChooseSeveral("Some?", new[] { "a", "b", "c" });
				return text + " " + one + " " + several.Count + " " + ui.GetFile("File?", "*").Length;
			});
			new Operation("Panes", (target, context, argument) => {
				// The cast lets the code call AddTab, SplitPane and SetFocus, and it throws
				// InvalidCastException if CreateWindow returns another kind of window.
				ProxyWindow window = (ProxyWindow) DbaSession.ActiveDbaSession.UI.CreateWindow("Work");
				window.AddTab("Main", "Second");
				string split = window.SplitPane("Main", PaneType.List);
				window.SplitPane("Main", "Left", "Right", PaneType.Object);
				window.SetFocus("Left");
				// The result is only the string returned by the first split.
				return split;
			});
		}
	}
}
