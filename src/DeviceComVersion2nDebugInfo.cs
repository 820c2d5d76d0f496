/*
 * Fetches free-form debug text: it sends the 'D' command, waits through the configured timeout,
 * and joins every received line with a newline into a DeviceDebugInfo. Known is set only when some
 * text arrived. Parse exceptions are swallowed, others are logged and rethrown, and End and the
 * socket close run on every path.
 */
using System;

namespace BranoRa
{
    public class DeviceComVersion2nDebugInfo : DeviceComVersion2nInfo
    {
        public DeviceComVersion2nDebugInfo(DeviceComVersion2n device) : base(device)
        { 
        }

        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceDebugInfo debug_info = null;

            Stream = stream;
            try
            {
                if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();
                // The setting is in seconds and is turned into milliseconds here.
                int timeout = Properties.Settings.Default.DeviceIPTimeout * 1000;
                debug_info = new DeviceDebugInfo();
                byte[] cmnd = new byte[1];
                cmnd[0] = Convert.ToByte('D');
                Start(cmnd, 1);
                // The reply has no expected length, so collection relies on WaitForTimeout before
                // the received lines are read.
                WaitForTimeout(timeout);
                debug_info.Info = "";
                for (int current_line = 0; current_line < Tokens.NumLines(); current_line++) debug_info.Info += Tokens.GetLine(current_line) + "\n";
                // Every line adds "\n", so receiving even one empty line makes Info non-empty and
                // sets Known.
                if (debug_info.Info.CompareTo("") != 0) debug_info.Known = true;
            }
            catch (Exception e)
            {
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                try
                {
                    End();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
                try
                {
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
            }
            return debug_info;
        }
    }
}
