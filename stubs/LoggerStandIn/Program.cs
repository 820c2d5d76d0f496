// Command line of the logger stand-in (see Logger.cs): plays one logger on a loopback port, or
// calls in to a program that listens for loggers, and takes commands on standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace LoggerStandIn
{
    static class Program
    {
        const string Usage =
@"LoggerStandIn [options]
  --address A        address to listen on (default 127.0.0.1)
  --port N           port to listen on (default 8080)
  --call-in H:P      connect to a program listening for loggers at H:P instead of listening
  --ports LIST       the sensors, one comma-separated entry a port, e.g. TH,TH or TH,  (default TH,TH)
  --hours H          hours of stored samples at the start (default 48)
  --period S         seconds between stored samples (default 60)
  --serial S         the logger's serial number (default 0000004567)
  --battery-low      start with a low battery
Commands on standard input:
  set PORT CHANNEL VALUE   the reading a channel shows now (ports and channels count from 1)
  limits PORT CHANNEL LOW HIGH
  battery low|good
  test                     log a test start and end
  status                   print the logger's state
  quit";

        static int Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int listen_port = 8080;
            string call_in = null;
            string[] ports = { "TH", "TH" };
            double hours = 48;
            int period = 60;
            string serial = null;
            bool battery_low = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--address": address = IPAddress.Parse(args[++i]); break;
                        case "--port": listen_port = int.Parse(args[++i]); break;
                        case "--call-in": call_in = args[++i]; break;
                        case "--ports": ports = args[++i].Split(','); break;
                        case "--hours": hours = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--period": period = int.Parse(args[++i]); break;
                        case "--serial": serial = args[++i]; break;
                        case "--battery-low": battery_low = true; break;
                        case "--help": Console.WriteLine(Usage); return 0;
                        default: throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + Environment.NewLine + Usage);
                return 2;
            }

            Logger logger = Logger.Create(ports, hours, period);
            logger.BatteryLow = battery_low;
            if (serial != null) logger.SerialNumber = serial;

            using (LoggerServer server = new LoggerServer(logger))
            {
                if (call_in != null)
                {
                    string[] host_port = call_in.Split(':');
                    server.CallIn(host_port[0], int.Parse(host_port[1]));
                    Console.WriteLine("Logger " + logger.SerialNumber + " called in to " + call_in);
                }
                else
                {
                    server.Listen(address, listen_port);
                    Console.WriteLine("Logger " + logger.SerialNumber + " listening on " + address + ":" + server.Port);
                }

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    try
                    {
                        lock (logger.Sync)
                        {
                            switch (words[0])
                            {
                                case "set":
                                    logger.Ports[int.Parse(words[1]) - 1].Channels[int.Parse(words[2]) - 1].Current = double.Parse(words[3], CultureInfo.InvariantCulture);
                                    break;
                                case "limits":
                                    LoggerChannel channel = logger.Ports[int.Parse(words[1]) - 1].Channels[int.Parse(words[2]) - 1];
                                    channel.LowLimit = double.Parse(words[3], CultureInfo.InvariantCulture);
                                    channel.HighLimit = double.Parse(words[4], CultureInfo.InvariantCulture);
                                    break;
                                case "battery": logger.BatteryLow = words[1] == "low"; break;
                                case "test": logger.RunTest(); break;
                                case "status": Console.Write(System.Text.Encoding.ASCII.GetString(logger.Answer("D"))); break;
                                case "quit": return 0;
                                default: Console.WriteLine(Usage); break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                // Without standard input (started in the background) it serves until it is stopped.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
