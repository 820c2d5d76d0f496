/*
 * Holds a free-text debug report from the device and a flag telling whether one was received;
 * ToString shows a null report as empty.
 */
using System;

namespace BranoRa
{
    public class DeviceDebugInfo : DeviceDownloadInfo
    {
        public bool Known;

        public string Info;

        public DeviceDebugInfo()
        {
            Known = false;
            Info = null;
        }
        public override string ToString()
        {
            return "Known: " + Known.ToString() + Environment.NewLine
                    + "Info: " + (Info ?? "").Replace("\n", Environment.NewLine);
        }
    }
}
