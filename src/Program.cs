using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace BranoRa
{
    /// <summary>
    /// Global entry point and last-resort crash handling; every step in the crash path is wrapped
    /// so one failure cannot stop the next.
    /// </summary>
    static class Program
    {

        /// <summary>
        /// Handles crash of application as gracefully as possible
        /// </summary>
        /// <param name="e">Exception that caused the crash</param>
        private static void HandleCrash(Exception e)
        {
            // Log crash
            try
            {
                // Logging comes first and its errors are swallowed, so a broken log still lets the
                // user be told and the diagnostics file be saved.
                LogFile.Add("branora_crash", e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine);
            }
            catch
            {
                // Ignore errors
            }

            // Notify user
            try
            {
                // A failure anywhere in the dialog or save path is swallowed by the outer catch,
                // so the console write and shutdown below still run.
                MessageBox.Show(
                    "BranoRa has encountered an error and must close." + Environment.NewLine +
                    Environment.NewLine +
                    "Please select a filename to save information about this crash and email this file to ELVORA." + Environment.NewLine +
                    Environment.NewLine,
                    "BranoRa has crashed!", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Save useful diagnostics files
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Text file (*.txt)|*.txt";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string file = dlg.FileName;
                    try
                    {
                        // The file is cleared first because everything below appends; an old file
                        // at the chosen path would otherwise keep its contents ahead of this
                        // crash.
                        File.Delete(file);
                    }
                    catch { }
                    try
                    {
                        File.AppendAllText(file, "CRASH!" + Environment.NewLine +
                                                      Environment.NewLine +
                                                      e.Message + Environment.NewLine +
                                                      e.StackTrace + Environment.NewLine +
                                                      Environment.NewLine + Environment.NewLine);

                        // Order in the file: crash message and stack, then diagnostics window
                        // text, then one debug dump per known device.
                        BranoRaDiagnosticsWindow.AppendAllText(file);

                        // Write last response from all known devices
                        foreach (DeviceData dd in DeviceDatabase.Instance.Devices)
                        {
                            // Dump file
                            dd.AppendAllDebugText(file);
                        }
                    }
                    catch (Exception saveException)
                    {
                        // Notify user that saving failed
                        string title = "Save of diagnostics file " + file + "failed!";
                        string description = saveException.Message;
                        // The first argument is shown as the message body and the second as the
                        // caption.
                        MessageBox.Show(title, description, MessageBoxButtons.OK);
                        try
                        {
                            Debug.log(title + Environment.NewLine + description);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Write to standard out for console
            Console.Write(e.Message + Environment.NewLine + e.StackTrace);

            // Close applcation
            try { BranoRaExit.Shutdown(); }
            catch { }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Exceptions thrown on background threads, such as download action threads, never
                // reach the catch below; this handler routes them to HandleCrash as well.
                System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Instantiate global device data structure
                DeviceDatabase.Instantiate();

                // Initialize database of links
                DeviceLinkDatabase.Instantiate();

                // Instantiate global download database
                DownloadDatabase.Instantiate();

                // Instantiate global port ranges to scan database
                DevicePortRangesToScanDatabase.Instantiate();

                // Instantiate global device port scanner
                DevicePortScan.Instantiate();

                // Instantiate global device email alert thread
                EmailAlertThread.Instantiate();

                // The databases above are created before the window so that it can use their
                // singletons from its constructor on.
                Application.Run(new PlotWindow(args));
            }
            catch (Exception e)
            {
                HandleCrash(e);
            }
            Console.Write("Done");
        }

        /// <summary>
        /// Called when application encounters an unhandled exception
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception; a failed cast, or a failure inside
                // HandleCrash itself, falls through to the generic exception below.
                HandleCrash((Exception)e.ExceptionObject);
            }
            catch (Exception)
            {
                // Construct exception string
                string s = "Unhandled exception of unknown type";
                if (e != null)
                {
                    // This appends the event args' ToString, not the exception object itself.
                    s += ": " + e.ToString() + Environment.NewLine;
                }

                // Call handler with generic exception
                HandleCrash(new Exception(s));
            }
        }
    }
}
