// Starts the stand-in for the OPS web service and the update server on 127.0.0.1.
using System;
using System.Threading;

namespace PatentWaiter.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8480;
            var server = new OpsServer(port);
            server.Start();
            Console.WriteLine($"OPS stand-in listening on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
