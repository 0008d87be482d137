// Stand-in for the store's server: command line entry. StoreServer.exe [--port N] [--https-port N]
// [--data DIR] serves the data folder (default: Data beside the exe) on http://localhost:N/, and
// with --https-port on https for any host name too, until Ctrl+C.
using System;
using System.Threading;
using API.Base;

namespace StoreServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(Routes.DefaultPort), httpsPort = 0;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[++i]);
                else if (args[i] == "--https-port")
                    httpsPort = int.Parse(args[++i]);
                else if (args[i] == "--data")
                    data = args[++i];
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new Server(data, port, httpsPort))
            {
                server.Start();
                Console.WriteLine($"Store server stand-in listening on {server.BaseAddress}; Ctrl+C stops it.");
                stop.WaitOne();
            }
        }
    }
}
