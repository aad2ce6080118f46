/*
 * Shows a session in one Windows Forms window whose property grid holds whatever the session
 * shows; every edit in the grid runs the Save operation so the database file is rewritten, and
 * InitUserInterface runs that window as the application's message loop.
 */
using System.Windows.Forms;

namespace Ixdevex.UI.Desktop {
	// Windows Forms: one main window whose property grid shows what the session shows.
	public class DesktopUserInterface : UserInterface {
		private DesktopWindow window;

		public override IPWindow MainWindow {
			// Created on first use; later calls return the same window.
			get { return window ?? (window = new DesktopWindow(this)); }
		}

		/// <summary>
		/// Layout and pane name are ignored; the grid shows one object at a time.
		/// </summary>
		public override void Show(IClassified toShow, Layout layout, string paneName) {
			((DesktopWindow) MainWindow).Grid.SelectedObject = toShow;
		}

		public override void ReportError(string simpleMessage, string detailMessage) {
			MessageBox.Show(simpleMessage + "\n\n" + detailMessage, simpleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public override void Exit(string exitText) {
			if (exitText != null)
				MessageBox.Show(exitText);
			// Closing the window ends Application.Run in InitUserInterface.
			if (window != null)
				window.Close();
		}
	}

	internal class DesktopWindow : Form, IPWindow {
		internal readonly PropertyGrid Grid = new PropertyGrid { Dock = DockStyle.Fill };

		internal DesktopWindow(DesktopUserInterface ui) {
			Width = 480;
			Height = 600;
			Controls.Add(Grid);
			// Each change made in the grid is saved.
			Grid.PropertyValueChanged += delegate {
				ExecutionResult result;
				((DbaSession) ui.Session).StartExecution(Operation.Save, null, null, out result);
				if (result.IsException)
					ui.ReportError(result.SimpleMessage, result.DetailMessage);
			};
		}

		public int WindowNumber { get { return 0; } }
	}
}

namespace Ixdevex.Desktop {
	public static class InitialiseUserInterface {
		// Titles the main window and runs it until it closes.
		public static void InitUserInterface(UserInterface ui, string title) {
			Form window = (Form) ui.MainWindow;
			window.Text = title;
			// Blocks until the window closes.
			Application.Run(window);
		}
	}
}

namespace Ixdevex.Controller {
	// The Ixdevex package's controller.
	public static class InitialiseController {
		public static void InitController(Session session) {
			session.UI.Show(The.Domain, null, null);
		}
	}
}
