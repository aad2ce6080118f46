/*
 * Tests the desktop configurator's controller against a real WinForms window, so it needs a
 * display. The work runs in a separate AppDomain through Harness.InDomain, and the change is
 * checked afterwards by reading the database file. The other test saves two connect parameter sets
 * to the registry and reads them back, one by name and the default one by null.
 */
using System.Linq;
using System.Windows.Forms;
using Ixdevex.UI.Desktop;
using Xunit;

namespace Ixdevex.Tests {
	// Needs a display (Xvfb).
	public class ConfiguratorTests {
		[Fact]
		public void ControllerShowsTheDomainAndGridChangesAreSaved() {
			Harness.NewDatabase();
			Harness.InDomain(ShowDomainAndChangePort);
			Assert.Equal(18799, Harness.Stored().OfType<Internet>().Single().Port);
		}

		// The Configurator's start path, but for the message loop.
		private static void ShowDomainAndChangePort() {
			DesktopUserInterface ui = new DesktopUserInterface();
			DbaSession session = DbaSession.StartNewSession(ui, typeof(Persistent).Assembly, "Tests");
			Ixdevex.Controller.InitialiseController.InitController(session);
			// The main window's single PropertyGrid should be showing the domain.
			PropertyGrid grid = ((Form) ui.MainWindow).Controls.OfType<PropertyGrid>().Single();
			Assert.Same(The.Domain, grid.SelectedObject);
			GridItem root = grid.SelectedGridItem;
			while (root.Parent != null)
				root = root.Parent;
			GridItem port = root.GridItems["Misc"].GridItems["Internet"].GridItems["Port"];
			// Calls the grid item's SetValue through reflection, setting Port as an edit in the
			// grid would.
			port.GetType().GetMethod("SetValue").Invoke(port, new object[] { 18799, null });
		}

		[Fact]
		public void ConnectParametersRoundTripThroughTheRegistry() {
			new ConnectParameterSet { Name = "Elsewhere", Folder = "/tmp/elsewhere" }.SaveToRegistry(false);
			new ConnectParameterSet { Name = "Tests", Folder = Harness.Folder }.SaveToRegistry(true);
			Assert.Equal("/tmp/elsewhere", ConnectParameterSet.CreateFromRegistry("Elsewhere").Folder);
			// A null name reads back the set that was saved with true.
			ConnectParameterSet defaultDatabase = ConnectParameterSet.CreateFromRegistry(null);
			Assert.Equal("Tests", defaultDatabase.Name);
			Assert.Equal(Harness.Folder, defaultDatabase.Folder);
		}
	}
}
