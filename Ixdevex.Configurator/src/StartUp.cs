/*
 * Starts the desktop configurator by setting logging and the execution context, opening a database
 * session (optionally named by the first argument), initialising controller and UI, then saving
 * connection parameters. Cancellation exits silently; other startup failures are reported before
 * exiting.
 */
using System;
using System.Diagnostics;

namespace Ixdevex.Configurator
{
  public class StartUp
  {
    [STAThread]
    private static void Main(string[] args)
    {
      Logger.LoggerLevel = TraceLevel.Info;
      var assembly = typeof(Persistent).Assembly;
      ExecutionContext.IxdevexFolder = System.IO.Path.GetDirectoryName(assembly.Location);
      ExecutionContext.Location = ExecutionContext.Locations.genericApplication;

      var ui = new Ixdevex.UI.Desktop.DesktopUserInterface();

      try
      {
        var databaseName = args.Length > 0 ? args[0] : null;
        var session = DbaSession.StartNewSession(ui, assembly, databaseName);
        // A null session ends startup without reporting an error.
        if (session == null) { return; }

        Ixdevex.Controller.InitialiseController.InitController(session);

        Ixdevex.Desktop.InitialiseUserInterface.InitUserInterface(ui, "Ixdevex Configurator");

        // Reached only after session, controller and UI initialisation complete without throwing.
        ConnectParameterSet.CreateFromRegistry(databaseName).SaveToRegistry(true);
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception e)
      {
        ui.ReportError("Could not start Ixdevex Configurator", Utl.ExceptionText(e, true));
        ui.Exit(null);
      }
    }
  }
}
