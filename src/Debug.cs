namespace BranoRa
{
  //
  //  A small class for adding diagnostic output to the app without writing to the user's output.
  //
  //  It is a singleton that any class can reach through its static methods, for example:
  //
  //   Debug.log("Database name = '" + database_file_name + "'");
  //
  //  Each line is prefixed with the name of the calling method.
  //
  
  public class Debug
  {
    /// <summary>
    /// Volatile so the double-checked lock in Instance never hands out a reference to a Debug
    /// object that is not fully built.
    /// </summary>
    private static volatile Debug instance;
    private static object syncRoot = new object();

    PlotWindow _main_window;
    
    private static Debug Instance
    {
      get
      {
        // The first check skips the lock once the instance exists; the second, under the lock,
        // stops two threads that both saw null from creating two instances.
        if (instance == null)
        {
          lock (syncRoot)
          {
            if (instance == null)
              instance = new Debug();
          }
        }

        return instance;
      }
    }

    private Debug()
    {
      _main_window = null;
    }
    
    /// <summary>
    /// Until this is called, status() only reaches the diagnostics window and not the main window.
    /// </summary>
    public static void SetHandles(PlotWindow main_window)
    {
      Instance._main_window = main_window;
    }

    public static void status(string text)
    {
      // Frame 1 of the stack trace is the caller of status, so each line is prefixed with that
      // method's name. Output stops while the app is shutting down.
      if (!BranoRaExit.ShuttingDown)
        BranoRaDiagnosticsWindow.debug(new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name + ": " + text);

      // Without the method-name prefix, and shown even during shutdown.
      if (Instance._main_window != null)
        Instance._main_window.debug(text);
    }

    public static void log(string text)
    {
      if (!BranoRaExit.ShuttingDown)
        BranoRaDiagnosticsWindow.debug(new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name + ": " + text);

    }
  }
}
