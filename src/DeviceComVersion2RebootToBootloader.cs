using System;
using System.Text;

namespace BranoRa
{
	public class DeviceComVersion2RebootToBootloader : DeviceComVersion2Info
	{
		public DeviceComVersion2RebootToBootloader(DeviceComVersion2 device) :
			base(device)
		{

		}
		/// <summary>
		/// Reads the device info first, then sends 'R', the serial number as 10 zero-padded digits,
		/// and '\n', 12 bytes in all. Serial 4567 gives "R0000004567\n". It then waits until the
		/// device is silent for 3000 ms. Always returns null.
		/// </summary>
		public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceInfo di = null;
			Stream = stream;

			try
			{
				//Determine device type
				DeviceComVersion2DeviceInfo d = new DeviceComVersion2DeviceInfo(this.Device);
				di = (DeviceInfo)d.Download(stream, cache);

				if (!DeviceTypeCompatible.Test(di.DeviceType, DeviceType.TV2a))
					throw new Exception("This device does not the reboot command");
                string sn;
                
				// This delay should not be needed
				//  because the DeviceInfoWasDownloaded are
				//  triggered when the device info was received.
				//  But, it is necessary to give the device time
				//  to come to terms with this revelation.
				int reboot_delay = 3000;
				byte[] data = new byte[12];
				data[0] = Convert.ToByte('R');
               
                try
                {
                    // Non-numeric, negative or too-large serial numbers throw here and are
                    // rethrown with the value.
                    sn = Convert.ToUInt32(di.SerialNumber).ToString().PadLeft(10, '0');
                }
                catch (Exception er)
                {
                    throw new Exception("Error parsing device serial number " + di.SerialNumber.ToString() + System.Environment.NewLine + er.Message);
                }


				UTF8Encoding encoder = new UTF8Encoding();
				byte[] utf8SN = encoder.GetBytes(sn);

				// Validate amount of characters in device serial number.
				if (utf8SN.Length > 10)
					throw new Exception("Device serial number " + di.SerialNumber.ToString() + " doesn't fit into 10 digits.");
				if( utf8SN.Length < 10)
                    throw new Exception("Padding of device serial number " + di.SerialNumber.ToString() + " failed to produce 10 digits");
                for (int i = 0; i < utf8SN.Length; i++)
					data[i + 1] = utf8SN[i];

				data[11] = Convert.ToByte('\n');
				Start(data, 12);

				// Honestly, reboots and bootloads don't sting the same way but 
				//  there are a lot of details in the program that should
				//  be fixed before rushing to change this one delay.
				WaitForTimeout(reboot_delay);
				CheckErrors();

			}
			catch (Exception e)
			{
				// A DeviceComParseException from CheckErrors is swallowed, so the method still
				// returns null. Anything else is logged and rethrown.
				if (e.GetType() != typeof(DeviceComParseException))
				{
					Debug.log( "Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
					throw;
				}
			}
			finally
			{
				try
				{
					// End always runs to unsubscribe. Its own failure is only logged so it cannot
					// replace the original exception.
					End();
				}
				catch (Exception e)
				{
					Debug.log( "Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
				}
			}

			// Return null is unbuffered and the caller has to deal with it...
			return null;
		}
	}
}
