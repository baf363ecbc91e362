// Stand-in for the TelraLin API server, run from the console:
//   mono TelraLinServer.exe --port 8765 [--data file.json] [--seed seed.json]
using System;
using System.Globalization;
using System.Threading;

namespace TelraLin.Stubs.TelraLinServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string dataFile = null;
            string seedFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536:
                        i++;
                        break;
                    case "--data" when value != null:
                        dataFile = value;
                        i++;
                        break;
                    case "--seed" when value != null:
                        seedFile = value;
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine("Usage: TelraLinServer.exe --port N [--data file.json] [--seed seed.json]");
                        return 2;
                }
            }
            if (port == 0)
            {
                Console.Error.WriteLine("Usage: TelraLinServer.exe --port N [--data file.json] [--seed seed.json]");
                return 2;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new Server(port, dataFile, seedFile) { Log = Console.Out })
            {
                server.Start();
                Console.WriteLine("TelraLin server stand-in: ApiUrl {0}{1}", server.BaseUrl,
                    dataFile != null ? " (data in " + dataFile + ")" : " (data in memory)");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
