/*
 * Asks a version-2 device for its debug text with a single 'D' command. The reply lines are joined
 * with newlines into a DeviceDebugInfo, which is marked Known only when some text came back.
 */
using System;

namespace BranoRa
{
    public class DeviceComVersion2DebugInfo : DeviceComVersion2Info
    {
        public DeviceComVersion2DebugInfo(DeviceComVersion2 device)
            : base(device)
        {
        }

        public override DeviceDownloadInfo Download(
            BranoRaStream stream,
            Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceDebugInfo debug_info = null;

            Stream = stream;

            try
            {
                int timeout = 1000;

                debug_info = new DeviceDebugInfo();

                // Sends the two-byte command, then waits with a 1000 ms timeout before reading the
                // collected lines.
                Start(new byte[] { Convert.ToByte('D'), Convert.ToByte('\n') }, 2);
                WaitForTimeout(timeout);
                debug_info.Info = "";

                for (int i = 0; i < Tokens.NumLines(); i++)
                    debug_info.Info += Tokens.GetLine(i) + "\n";

                // Empty text leaves Known at its default value.
                if (debug_info.Info.CompareTo("") != 0)
                    debug_info.Known = true;
            }
            catch (Exception e)
            {
                // Parse errors are swallowed and the possibly partial object is returned. Any
                // other exception is logged and rethrown. End runs in both cases.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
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
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }

            return debug_info;
        }
    }
}
